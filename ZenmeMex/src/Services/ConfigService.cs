/*
 * Keeps the application's settings as one JSON file, turning an older single-task file into a
 * one-task list the first time it is loaded and creating a default task when nothing usable is
 * found. Load calls Save on both of those paths, so a usable file exists after the first run,
 * but leaves a file that it could not read as it is.
 * ImportConfig also calls Save, so an imported file replaces the current one. Every method works
 * out the path again through GetConfigFilePath. Failures are swallowed: Save and ExportConfig
 * return false, ImportConfig returns null, and Load falls back to the default.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using ZenmeMex.Models;

namespace ZenmeMex.Services
{
    /// <summary>
    /// Service de gestion des fichiers de configuration JSON sur le disque.
    /// </summary>
    public static class ConfigService
    {
        /// <summary>
        /// Load, Save and OpenConfigFolder all use this name; ExportConfig and ImportConfig take
        /// their own paths instead.
        /// </summary>
        private static readonly string ConfigFileName = "raldevan_config.json";

        /// <summary>
        /// Obtient le chemin complet vers le fichier de configuration.
        /// Priorité : à côté de l'exécutable, sinon AppData en cas d'erreur.
        /// </summary>
        public static string GetConfigFilePath()
        {
            // The AppData branch runs when the executable's folder takes no new file, as a folder
            // under Program Files does for a user who is not an administrator. It creates its
            // ZenmeMex folder first, so a later Save can write there.
            try
            {
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                string probePath = Path.Combine(exeDir, Path.GetRandomFileName());
                File.WriteAllText(probePath, string.Empty);
                File.Delete(probePath);
                return Path.Combine(exeDir, ConfigFileName);
            }
            catch
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string fallbackDir = Path.Combine(localAppData, "ZenmeMex");
                if (!Directory.Exists(fallbackDir))
                {
                    Directory.CreateDirectory(fallbackDir);
                }
                return Path.Combine(fallbackDir, ConfigFileName);
            }
        }

        /// <summary>
        /// Charge la configuration au format JSON.
        /// </summary>
        public static AppConfig Load()
        {
            try
            {
                string configPath = GetConfigFilePath();
                if (File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    
                    // Tenter de désérialiser le nouveau format AppConfig
                    AppConfig appConfig = serializer.Deserialize<AppConfig>(json);
                    // A file that holds a Tasks list counts as the new format, even an empty one
                    // as left by an import. Without that key the same text goes on to the
                    // older-format attempt below.
                    if (appConfig != null && appConfig.Tasks != null && (appConfig.Tasks.Count > 0 || serializer.Deserialize<Dictionary<string, object>>(json).ContainsKey("Tasks")))
                    {
                        return appConfig;
                    }
                    
                    // Sinon, tenter de désérialiser l'ancien BackupConfig et migrer
                    BackupConfig oldConfig = serializer.Deserialize<BackupConfig>(json);
                    if (oldConfig != null)
                    {
                        AppConfig migratedConfig = new AppConfig();
                        BackupTask firstTask = new BackupTask
                        {
                            Name = "Sauvegarde principale",
                            Mode = oldConfig.Mode,
                            SourcePaths = oldConfig.SourcePaths ?? new List<string>(),
                            TargetSubFolder = oldConfig.TargetSubFolder ?? "\\Sauvegardes\\MesDonnees",
                            AuthorizedDrives = oldConfig.AuthorizedDrives ?? new List<TargetDriveInfo>(),
                            SelectedDriveSerial = oldConfig.SelectedDriveSerial,
                            SelectedDriveLetter = oldConfig.SelectedDriveLetter,
                            ExcludedFolders = oldConfig.ExcludedFolders ?? new List<string>(),
                            ExcludedExtensions = oldConfig.ExcludedExtensions ?? new List<string>(),
                            EnableParallelCopy = oldConfig.EnableParallelCopy
                        };
                        
                        // The migrated task becomes the selected one. Saving at once rewrites the
                        // file in the new format, so the next Load returns from the first branch.
                        migratedConfig.Tasks.Add(firstTask);
                        migratedConfig.SelectedTaskId = firstTask.Id;
                        Save(migratedConfig);
                        return migratedConfig;
                    }
                }
            }
            catch { }
            
            // Par défaut, configuration avec une seule tâche de sauvegarde incrémentale
            AppConfig defaultConfig = new AppConfig();
            // Reached when the file is missing, when neither format yields a config, or when
            // reading or parsing throws. The default is saved only where no file is there, so a
            // file that could not be read, such as one another program holds locked, keeps the
            // user's tasks.
            BackupTask defaultTask = new BackupTask
            {
                Name = "Sauvegarde Documents & Données",
                Mode = BackupMode.Incremental
            };
            defaultConfig.Tasks.Add(defaultTask);
            defaultConfig.SelectedTaskId = defaultTask.Id;
            if (!File.Exists(GetConfigFilePath())) Save(defaultConfig);
            return defaultConfig;
        }

        /// <summary>
        /// Sauvegarde la configuration dans un fichier au format JSON.
        /// </summary>
        public static bool Save(AppConfig config)
        {
            // Save returns false on any failure instead of throwing, so callers must check the
            // result to know the file was written.
            try
            {
                string configPath = GetConfigFilePath();
                string directory = Path.GetDirectoryName(configPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(config);
                // Indented by Loc's formatter, which leaves the text inside strings as it is, so a
                // path such as C:\{Projets} keeps its braces.
                json = Loc.FormatJson(json);
                
                File.WriteAllText(configPath, json);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the same JSON layout to a path the caller chooses and leaves the main settings
        /// file untouched. The destination folder is not created, so writing into a missing folder
        /// returns false.
        /// </summary>
        public static bool ExportConfig(string destinationPath, AppConfig config)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(config);
                json = Loc.FormatJson(json);
                File.WriteAllText(destinationPath, json);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Import accepts any non-null task list, including an empty one, and immediately
        /// overwrites the main file. After importing an empty list, the next Load returns it.
        /// </summary>
        public static AppConfig ImportConfig(string sourcePath)
        {
            try
            {
                string json = File.ReadAllText(sourcePath);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                AppConfig config = serializer.Deserialize<AppConfig>(json);
                if (config != null && config.Tasks != null)
                {
                    Save(config);
                    return config;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Ouvre l'Explorateur Windows dans le dossier contenant le fichier de configuration.
        /// </summary>
        public static void OpenConfigFolder()
        {
            try
            {
                string configPath = GetConfigFilePath();
                string folder = Path.GetDirectoryName(configPath);
                
                // Sélectionner le fichier s'il existe, sinon ouvrir le dossier
                if (File.Exists(configPath))
                {
                    // The /select switch opens Explorer with the file highlighted. The quotes keep
                    // paths that contain spaces as one argument.
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{configPath}\"");
                }
                else if (Directory.Exists(folder))
                {
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{folder}\"");
                }
            }
            catch { }
        }
    }
}

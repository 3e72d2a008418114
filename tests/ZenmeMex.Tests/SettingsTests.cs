/*
 * Tests of the settings and texts that the main window starts from: ConfigService's file beside
 * the test assembly (default, migration, save and load, an unreadable file, export and import,
 * the AppData fallback) and Loc's languages.
 * Both keep static state and write beside the assembly, so they share one collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;
using ZenmeMex.Models;
using ZenmeMex.Services;

namespace ZenmeMex.Tests
{
    /// <summary>
    /// Classes in this collection run one after another and not alongside other collections.
    /// </summary>
    [CollectionDefinition("Settings", DisableParallelization = true)]
    public class SettingsCollection { }

    [Collection("Settings")]
    public class ConfigServiceTests : IDisposable
    {
        /// <summary>
        /// Read once per instance. The constructor and `Dispose` delete the file, so each test
        /// starts with no settings file.
        /// </summary>
        private readonly string _configPath = ConfigService.GetConfigFilePath();

        public ConfigServiceTests() { File.Delete(_configPath); }
        public void Dispose() { File.Delete(_configPath); }

        [Fact]
        public void FirstLoadWritesADefaultTaskThatTheNextLoadReturns()
        {
            var first = ConfigService.Load();

            Assert.Single(first.Tasks);
            Assert.Equal(first.Tasks[0].Id, first.SelectedTaskId);
            Assert.True(File.Exists(_configPath));
            // A second Load returning the same Id shows the default task was written, not
            // generated afresh.
            Assert.Equal(first.Tasks[0].Id, ConfigService.Load().Tasks[0].Id);
        }

        [Fact]
        public void OldSingleTaskFileIsMigratedAndRewritten()
        {
            // The old single-task shape is written straight to the settings file, as a file from
            // before tasks existed would be.
            var old = new BackupConfig { Mode = BackupMode.Full, EnableParallelCopy = true, SelectedDriveSerial = "1A2B-3C4D" };
            old.SourcePaths.Add(@"C:\Docs");
            old.ExcludedExtensions.Add("*.tmp");
            File.WriteAllText(_configPath, new JavaScriptSerializer().Serialize(old));

            var migrated = ConfigService.Load();

            var task = Assert.Single(migrated.Tasks);
            Assert.Equal("Sauvegarde principale", task.Name);
            Assert.Equal(BackupMode.Full, task.Mode);
            Assert.True(task.EnableParallelCopy);
            Assert.Equal(new[] { @"C:\Docs" }, task.SourcePaths);
            Assert.Equal(new[] { "*.tmp" }, task.ExcludedExtensions);
            Assert.Equal("1A2B-3C4D", task.SelectedDriveSerial);
            Assert.Equal(task.Id, migrated.SelectedTaskId);
            // The same Id on the next Load shows that the migrated form was written back over the
            // old file.
            Assert.Equal(task.Id, ConfigService.Load().Tasks[0].Id);
        }

        /// <summary>
        /// Selects the second of two tasks, so a fallback to the first task would be caught. The
        /// source path also holds braces.
        /// </summary>
        private static AppConfig SampleConfig()
        {
            var config = new AppConfig { Language = "en" };
            var docs = new BackupTask { Name = "Docs", Mode = BackupMode.Full, TargetSubFolder = @"\Sauvegardes\Docs", SelectedDriveLetter = @"E:\" };
            docs.SourcePaths.Add(@"C:\Users\me\{Projets}");
            docs.ExcludedFolders.Add("node_modules");
            docs.AuthorizedDrives.Add(new TargetDriveInfo("1A2B-3C4D", "USB", @"E:\", "Removable", "NTFS", 29.8, 12.5));
            config.Tasks.Add(docs);
            config.Tasks.Add(new BackupTask { Name = "Photos", IsEnabled = false });
            config.SelectedTaskId = config.Tasks[1].Id;
            return config;
        }

        /// <summary>
        /// ExcludedExtensions and the run fields are not compared, and drives are compared only by
        /// DisplayName.
        /// </summary>
        private static void AssertSameTasks(AppConfig expected, AppConfig actual)
        {
            Assert.Equal(expected.Language, actual.Language);
            Assert.Equal(expected.SelectedTaskId, actual.SelectedTaskId);
            Assert.Equal(expected.Tasks.Count, actual.Tasks.Count);
            for (int i = 0; i < expected.Tasks.Count; i++)
            {
                var e = expected.Tasks[i];
                var a = actual.Tasks[i];
                // Packing the six plain fields into arrays checks them in one assertion.
                Assert.Equal(new object[] { e.Id, e.Name, e.IsEnabled, e.Mode, e.TargetSubFolder, e.SelectedDriveLetter },
                             new object[] { a.Id, a.Name, a.IsEnabled, a.Mode, a.TargetSubFolder, a.SelectedDriveLetter });
                Assert.Equal(e.SourcePaths, a.SourcePaths);
                Assert.Equal(e.ExcludedFolders, a.ExcludedFolders);
                Assert.Equal(e.AuthorizedDrives.ConvertAll(d => d.DisplayName), a.AuthorizedDrives.ConvertAll(d => d.DisplayName));
            }
        }

        [Fact]
        public void SaveThenLoadGivesTheSameTasks()
        {
            var config = SampleConfig();

            Assert.True(ConfigService.Save(config));

            AssertSameTasks(config, ConfigService.Load());

            // While another program holds the file open against reading, Load gives the default
            // task without writing it over the file.
            using (new FileStream(_configPath, FileMode.Open, FileAccess.Read, FileShare.Write))
            {
                Assert.Single(ConfigService.Load().Tasks);
            }
            // The saved tasks come back intact, so the failed Load did not overwrite the file.
            AssertSameTasks(config, ConfigService.Load());
        }

        /// <summary>
        /// Deriving from MarshalByRefObject makes the call run inside the other AppDomain, so
        /// ConfigService there sees that domain's ApplicationBase; only the returned path string
        /// crosses back.
        /// </summary>
        public class ProgramFolderProbe : MarshalByRefObject
        {
            public string SaveAndGetPath() => ConfigService.Save(new AppConfig()) ? ConfigService.GetConfigFilePath() : null;
        }

        [Fact]
        public void ProgramFolderThatTakesNoFileSendsTheSettingsToAppData()
        {
            // On Linux, not even root can create a file in /proc: it stands for a program folder
            // that the user cannot write to.
            var domain = AppDomain.CreateDomain("readonly", null, new AppDomainSetup { ApplicationBase = "/proc/" });
            // The path the settings are expected to fall back to under the user's roaming AppData.
            string fallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenmeMex", "raldevan_config.json");
            try
            {
                // Loads the test assembly by its file into the new domain and returns a proxy to
                // the probe created there.
                var probe = (ProgramFolderProbe)domain.CreateInstanceFromAndUnwrap(typeof(ProgramFolderProbe).Assembly.Location, typeof(ProgramFolderProbe).FullName);
                Assert.Equal(fallbackPath, probe.SaveAndGetPath());
                Assert.True(File.Exists(fallbackPath));
            }
            finally
            {
                // The domain is unloaded first; the fallback file is deleted even if an assertion
                // failed.
                AppDomain.Unload(domain);
                File.Delete(fallbackPath);
            }
        }

        [Fact]
        public void ExportThenImportGivesTheTasksAndReplacesTheSettingsFile()
        {
            var config = SampleConfig();
            string exportPath = Path.Combine(Path.GetTempPath(), "zenmemex_export_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                Assert.True(ConfigService.ExportConfig(exportPath, config));
                // Export writes only the given path; it does not create the settings file.
                Assert.False(File.Exists(_configPath));

                AssertSameTasks(config, ConfigService.ImportConfig(exportPath));
                // Import also saves what it read as the settings file, so a plain Load returns the
                // same tasks.
                AssertSameTasks(config, ConfigService.Load());
            }
            finally { File.Delete(exportPath); }
        }

        [Fact]
        public void BrokenImportFileGivesNullAndLeavesTheSettings()
        {
            string brokenPath = Path.Combine(Path.GetTempPath(), "zenmemex_broken_" + Guid.NewGuid().ToString("N") + ".json");
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(brokenPath, "{ \"Tasks\": [ { \"Name\": ");
            try
            {
                Assert.Null(ConfigService.ImportConfig(brokenPath));
                Assert.False(File.Exists(_configPath));
                // Exporting into a folder that does not exist gives false rather than throwing.
                Assert.False(ConfigService.ExportConfig(Path.Combine(brokenPath + ".missing", "out.json"), SampleConfig()));
            }
            finally { File.Delete(brokenPath); }
        }
    }

    [Collection("Settings")]
    public class LocTests : IDisposable
    {
        /// <summary>
        /// An extra language file in the "lang" folder beside the test assembly.
        /// </summary>
        private readonly string _langFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang", "xx.json");

        public void Dispose()
        {
            // Deletes the extra language and reloads so it disappears, then sets French for the
            // tests that follow.
            File.Delete(_langFile);
            Loc.ReloadLanguages();
            Loc.SetLanguage("fr");
        }

        [Fact]
        public void LookupFallsBackFromTheCurrentLanguageToTheBuiltInTablesToTheKey()
        {
            Loc.SetLanguage("en");
            Assert.Equal("⏹  Stop", Loc.Get("Stop"));
            // A key found in no table comes back as the key itself.
            Assert.Equal("No such key", Loc.Get("No such key"));

            File.WriteAllText(_langFile, "{ \"_LanguageCode\": \"xx\", \"_LanguageName\": \"Test\", \"Stop\": \"Halt\" }");
            Loc.ReloadLanguages();
            // "XX" selects the language whose code is "xx", so codes match without regard to case;
            // CurrentLanguage takes the file's code.
            Loc.SetLanguage("XX");

            Assert.Equal("xx", Loc.CurrentLanguage);
            Assert.Contains(Loc.AvailableLanguages, l => l.Code == "xx" && l.Name == "Test");
            Assert.Equal("Halt", Loc.Get("Stop"));
            // Keys missing from "xx" fall back to the French built-in text. A template with no
            // placeholder ignores the extra argument.
            Assert.Equal("Langue", Loc.Get("Language"));
            Assert.Equal("Dupliquer", Loc.Format("Duplicate", "ignored"));
        }

        [Fact]
        public void UnknownCodeKeepsTheLanguageButStillRaisesTheChange()
        {
            Loc.SetLanguage("en");
            int raised = 0;
            Action handler = () => raised++;
            Loc.LanguageChanged += handler;
            try
            {
                // An unknown code leaves English in place, yet LanguageChanged still fires once.
                Loc.SetLanguage("zz");
            }
            finally { Loc.LanguageChanged -= handler; }

            Assert.Equal("en", Loc.CurrentLanguage);
            Assert.Equal(1, raised);
        }

        [Fact]
        public void FormatKeepsTheTemplateWhenArgumentsAreMissing()
        {
            Loc.SetLanguage("en");
            Assert.Equal("Are you sure you want to delete task 'Docs'?", Loc.Format("ConfirmDelete", "Docs"));
            // With no arguments, the template is returned with "{0}" left unchanged.
            Assert.Equal("Report saved to: {0}", Loc.Format("ReportSavedLocal"));
        }
    }

    /// <summary>
    /// These tests touch no shared state, so they sit outside the Settings collection.
    /// </summary>
    public class TaskModelTests
    {
        [Fact]
        public void SelectedTaskFallsBackToTheFirstTask()
        {
            var config = new AppConfig();
            Assert.Null(config.GetSelectedTask());

            config.Tasks.Add(new BackupTask { Name = "A" });
            config.Tasks.Add(new BackupTask { Name = "B" });
            Assert.Equal("A", config.GetSelectedTask().Name);

            config.SelectedTaskId = config.Tasks[1].Id;
            Assert.Equal("B", config.GetSelectedTask().Name);

            // An Id that matches no task falls back to the first task, as an unset one does.
            config.SelectedTaskId = "gone";
            Assert.Equal("A", config.GetSelectedTask().Name);
        }

        [Fact]
        public void DuplicateIsANewTaskWhileCloneStandsForTheSameOne()
        {
            var task = new BackupTask { Name = "Docs", LastRunDate = DateTime.Now, LastRunStatus = "Réussie" };
            task.SourcePaths.Add(@"C:\Docs");

            // Clone keeps the Id and run history. Duplicate gets a new Id, " (Copie)" added to the
            // name, and the run fields reset.
            var clone = task.Clone();
            var duplicate = task.Duplicate();
            duplicate.SourcePaths.Add(@"C:\Autre");

            Assert.Equal(task.Id, clone.Id);
            Assert.Equal(task.LastRunDate, clone.LastRunDate);
            Assert.NotEqual(task.Id, duplicate.Id);
            Assert.Equal("Docs (Copie)", duplicate.Name);
            Assert.Null(duplicate.LastRunDate);
            Assert.Equal("Jamais exécutée", duplicate.LastRunStatus);
            // The original still has only one path, so Duplicate gave the copy its own SourcePaths
            // list.
            Assert.Equal(new[] { @"C:\Docs" }, task.SourcePaths);
        }
    }
}

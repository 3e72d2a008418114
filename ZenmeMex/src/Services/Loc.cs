/*
 * Supplies every user-visible string of the interface by key. The strings come from JSON language
 * files in a "lang" folder beside the executable, with built-in French and English tables as the
 * last resort. The static constructor loads the files once and picks the system UI language if a
 * file for it was found, and French otherwise. ReloadLanguages rebuilds the shared
 * AvailableLanguages list, first writing fr.json, en.json and a readme when they are absent.
 * SetLanguage switches CurrentLanguage and raises LanguageChanged so screens can refresh. Get
 * resolves a key through the current language, then the built-in tables, then the key itself, and
 * Format adds string.Format on top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZenmeMex.Services
{
    /// <summary>
    /// All state is static and shared by the whole process: one language list, one current code and
    /// one event, changed in place by ReloadLanguages and SetLanguage.
    /// </summary>
    public static class Loc
    {
        // Traductions intégrées (Fallback de sécurité)
        private static readonly Dictionary<string, string> Fr = new Dictionary<string, string>
        {
            { "AppTitle", "ZenmeMex - Gestionnaire de sauvegardes Windows" },
            { "RunSelected", "▶  Lancer la sélection" },
            { "RunAll", "▶▶  Tout lancer" },
            { "Stop", "⏹  Interrompre" },
            { "Language", "Langue" },
            
            { "StatusReady", "Prêt. Sélectionnez une sauvegarde à gauche puis cliquez sur « Lancer la sélection »." },
            { "StatusRunning", "Sauvegarde en cours..." },
            { "StatusStopping", "Interruption demandée... Arrêt des transferts en cours..." },
            { "StatusStopped", "Sauvegarde interrompue par l'utilisateur." },
            { "StatusDone", "Opération terminée." },

            { "CurrentFileNone", "En attente d'exécution..." },
            { "FileLabel", "Fichier : " },
            { "StatsSummaryFormat", "{0:0.0} Mo/s • {1:0.0} Mo transférés • {2} erreur(s)" },

            { "TasksTitle", "Tâches de sauvegarde" },
            { "NewTask", "➕ Nouvelle tâche" },
            { "Edit", "✏ Modifier" },
            { "Duplicate", "Dupliquer" },
            { "Delete", "✕ Supprimer" },
            { "ConfirmDelete", "Êtes-vous certain de vouloir supprimer la tâche « {0} » ?" },
            { "Confirmation", "Confirmation" },
            { "SelectTaskFirst", "Veuillez d'abord sélectionner une tâche dans la liste." },
            { "NoTasksConfigured", "Aucune tâche de sauvegarde n'est configurée." },

            { "TabActivityLog", "  Journal d'activité  " },
            { "TabErrors", "  Erreurs détaillées ({0})  " },
            { "TabTaskDetails", "  Détails de la tâche  " },
            { "TabSummary", "  Bilan & Statistiques  " },

            { "FilterLabel", "Filtrer : " },
            { "FilterAll", "Tous" },
            { "FilterSuccess", "Succès" },
            { "FilterWarning", "Ignorés" },
            { "FilterError", "Erreurs" },
            { "ClearLogs", "Effacer l'affichage" },
            { "ExportLogs", "Exporter le journal (.txt)..." },
            { "CopyErrors", "Copier la liste des erreurs" },
            { "OpenFileLocation", "Ouvrir l'emplacement dans l'Explorateur" },

            { "ErrorsBanner", "Cet écran répertorie les fichiers n'ayant pas pu être sauvegardés, avec la raison claire formulée en français." },
            { "NoErrorsToCopy", "Aucune erreur à copier." },
            { "ErrorsCopiedToast", "La liste des erreurs a été copiée dans le presse-papiers." },
            { "LogsExportedToast", "Journal exporté avec succès." },

            { "EditTaskTitle", "Modifier les paramètres de la sauvegarde" },
            { "GeneralTab", "  Général  " },
            { "SourcesTab", "  Sources à sauvegarder  " },
            { "DestinationTab", "  Destination (Clé USB / Disque)  " },
            { "ExclusionsTab", "  Fichiers à ignorer (Exclusions)  " },

            { "TaskNameLabel", "Nom de la sauvegarde :" },
            { "StrategyLabel", "Type de sauvegarde :" },
            { "ModeIncremental", "Incrémentielle (Recommandé)" },
            { "ModeIncrementalHint", "Ne copie que les fichiers créés ou modifiés depuis la dernière fois. Les fichiers identiques sont ignorés instantanément." },
            { "ModeFull", "Totale (Complète)" },
            { "ModeFullHint", "Recopie systématiquement l'intégralité des fichiers à chaque exécution." },
            { "ParallelLabel", "Activer la copie parallèle (réservé aux disques SSD rapides)" },
            { "ParallelHint", "Désactivé par défaut. Fortement conseillé pour les clés USB et disques durs mécaniques afin d'éviter les surchauffes et les ralentissements." },

            { "SourcesHint", "Dossiers et fichiers à inclure dans cette sauvegarde :" },
            { "AddFolder", "📁 + Ajouter un dossier..." },
            { "AddFile", "📄 + Ajouter un fichier..." },
            { "RemoveItem", "✕ Supprimer" },

            { "DestFolderLabel", "Dossier de destination :" },
            { "DestFolderHint", "Cliquez sur le bouton ci-dessous pour désigner le dossier sur votre clé USB ou disque externe. ZenmeMex identifie et mémorise automatiquement votre matériel en 1 seul clic." },
            { "BrowseDestBtn", "📁  Parcourir et choisir le dossier de destination..." },
            { "NoDestSelected", "Dossier : (Aucun dossier sélectionné)" },
            { "PleaseClickBrowse", "Support : veuillez cliquer sur « Parcourir »" },
            { "MultiDrivesTitle", "Supports de sauvegarde autorisés (Rotation de supports) :" },
            { "MultiDrivesHint", "Chaque support est reconnu par son numéro de série matériel. Vous pouvez associer autant de clés USB ou disques externes que souhaité (rotation quotidienne, hebdomadaire, etc.)." },
            { "AddSecondKeyBtn", "➕ Associer un support supplémentaire (clé USB / disque)..." },
            { "RemoveDriveBtn", "✕ Retirer le support sélectionné" },
            { "MultipleDrivesHeader", "Sélection des supports de destination" },
            { "MultipleDrivesMsg", "Plusieurs supports autorisés pour la tâche « {0} » sont branchés ({1} détectés).\nCochez le ou les support(s) vers le(s)quel(s) vous souhaitez sauvegarder :" },
            { "MultipleDrivesLegend", "Si vous cochez plusieurs supports, la sauvegarde s'effectuera successivement sur chacun d'eux." },
            { "BtnSelectAll", "Tout cocher" },
            { "BtnDeselectAll", "Tout décocher" },
            { "BtnStartMultiBackup", "Lancer la sauvegarde ({0})" },
            { "TagPrimaryDrive", "Support configuré" },

            { "PresetsTitle", "Filtres recommandés (activables en 1 clic) :" },
            { "PresetRecycle", "Corbeille Windows et fichiers système ($RECYCLE.BIN, System Volume Information)" },
            { "PresetAppData", "Dossier AppData complet (Caches, profils locaux d'applications)" },
            { "PresetUserRegistry", "Fichiers de registre Windows verrouillés (NTUSER.DAT*, UsrClass.dat*)" },
            { "PresetTemp", "Fichiers temporaires standards (*.tmp, *.bak)" },
            { "PresetOffice", "Fichiers de verrouillage temporaires Word / Excel (~$*.docx, ~$*.xlsx, ~*.*)" },
            { "PresetThumbs", "Caches miniatures et bureau Windows (thumbs.db, desktop.ini)" },
            { "PresetDev", "Dossiers de développement volumineux (.git, node_modules)" },

            { "CustomExclTitle", "Exclusions personnalisées :" },
            { "BrowseExcludeFolder", "📁 + Parcourir un dossier à exclure..." },
            { "BrowseExcludeFile", "📄 + Parcourir un fichier spécifique à exclure..." },
            { "AddPatternBtn", "+ Ajouter motif / extension" },
            { "RemoveExclBtn", "✕ Retirer l'élément sélectionné" },

            { "EditItemTitle", "Modifier l'élément" },
            { "EditItemLabel", "Chemin complet ou motif à modifier :" },
            { "Save", "Enregistrer" },
            { "FolderBadge", "Dossier" },
            { "FileBadge", "Fichier" },
            { "PatternBadge", "Motif" },
            { "SelectElementToEdit", "Veuillez d'abord sélectionner un élément à modifier." },
            { "SelectElementToDelete", "Veuillez d'abord sélectionner un élément à retirer." },

            { "OpenLangFolder", "📁 Ouvrir le dossier des langues (lang)..." },
            { "OpenReportsFolder", "📁 Ouvrir le dossier des rapports" },
            { "OpenLastReport", "📄 Ouvrir le rapport (.txt)" },
            { "CopySummary", "📋 Copier le bilan" },
            { "SummaryCopied", "Le bilan a été copié dans le presse-papiers." },
            { "ReportSavedLocal", "Rapport sauvegardé sous : {0}" },
            { "ReportSavedDest", "Rapport copié sur le support : {0}" },
            { "ExportConfig", "Exporter les tâches..." },
            { "ImportConfig", "Importer des tâches..." },
            { "OpenConfigFolder", "📁 Ouvrir le dossier des paramètres" },
            { "ConfigFileError", "Le fichier de configuration n'a pas pu être lu ou écrit." },
            { "RunStatusSuccess", "Réussie" },
            { "RunStatusErrors", "Terminée avec {0} erreur(s)" },
            { "RunStatusStopped", "Interrompue" },
            { "SummaryFormat", "Tâche : {0}\nDestination : {1}\nType : {2}\nDébut : {3}\nDurée : {4}\n\nFichiers copiés : {5}\nFichiers inchangés : {6}\nÉléments exclus : {7}\nErreurs : {8}\nVolume transféré : {9}" },
            { "SummaryErrorsTitle", "Erreurs :" },
            { "TaskDetailsFormat", "Nom : {0}\nType : {1}\n\nSources :\n{2}\n\nSous-dossier de destination : {3}\n\nSupports autorisés :\n{4}\n\nExclusions :\n{5}\n\nDernière exécution : {6}\nDernier statut : {7}" },

            { "Cancel", "Annuler" },
            { "SaveChanges", "Enregistrer les modifications" },

            { "DriveDriftTitle", "AVERTISSEMENT : CHANGEMENT DE LECTEUR WINDOWS" },
            { "DriveDriftMsg", "Windows a modifié la lettre d'accès de votre support de sauvegarde." },
            { "DriveLabelCol", "Nom du support :" },
            { "DriveSerialCol", "N° de série matériel :" },
            { "DriveOldLetterCol", "Emplacement configuré :" },
            { "DriveNewLetterCol", "Nouvel emplacement :" },
            { "DriveDriftConfirmQuestion", "Voulez-vous exécuter la sauvegarde sur le lecteur {0} et actualiser la configuration ?" },
            { "ConfirmOnLetter", "Confirmer sur {0}" },
            { "CancelBackup", "Annuler la sauvegarde" },

            { "ColTime", "Heure" },
            { "ColLevel", "Niveau" },
            { "ColDetail", "Détail de l'opération" },
            { "ColLocation", "Emplacement" },
            { "ColFile", "Fichier" },
            { "ColErrorReason", "Cause de l'erreur" },
            { "ColSourcePath", "Chemin source complet" },

            { "SelectTaskToView", "Sélectionnez une tâche à gauche pour afficher ses détails." },
            { "NoBackupRunYet", "Aucune sauvegarde n'a encore été exécutée dans cette session.\n\nSélectionnez une tâche et cliquez sur « Lancer la sélection » pour commencer." }
        };

        /// <summary>
        /// English built-in table, used to seed en.json and, when CurrentLanguage is "en", checked
        /// before the French table in Get's fallback chain. A key found in neither table comes back
        /// from Get as the key text itself.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "AppTitle", "ZenmeMex - Windows Backup Manager" },
            { "RunSelected", "▶  Run Selected" },
            { "RunAll", "▶▶  Run All" },
            { "Stop", "⏹  Stop" },
            { "Language", "Language" },
            
            { "StatusReady", "Ready. Select a backup task on the left and click 'Run Selected'." },
            { "StatusRunning", "Backup in progress..." },
            { "StatusStopping", "Stopping requested... Finishing active transfers..." },
            { "StatusStopped", "Backup stopped by user." },
            { "StatusDone", "Operation finished." },

            { "CurrentFileNone", "Waiting to run..." },
            { "FileLabel", "File: " },
            { "StatsSummaryFormat", "{0:0.0} MB/s • {1:0.0} MB transferred • {2} error(s)" },

            { "TasksTitle", "Backup Tasks" },
            { "NewTask", "➕ New Task" },
            { "Edit", "✏ Edit" },
            { "Duplicate", "Duplicate" },
            { "Delete", "✕ Delete" },
            { "ConfirmDelete", "Are you sure you want to delete task '{0}'?" },
            { "Confirmation", "Confirmation" },
            { "SelectTaskFirst", "Please select a task from the list first." },
            { "NoTasksConfigured", "No backup tasks configured." },

            { "TabActivityLog", "  Activity Log  " },
            { "TabErrors", "  Detailed Errors ({0})  " },
            { "TabTaskDetails", "  Task Details  " },
            { "TabSummary", "  Summary & Stats  " },

            { "FilterLabel", "Filter: " },
            { "FilterAll", "All" },
            { "FilterSuccess", "Success" },
            { "FilterWarning", "Skipped" },
            { "FilterError", "Errors" },
            { "ClearLogs", "Clear Display" },
            { "ExportLogs", "Export Log (.txt)..." },
            { "CopyErrors", "Copy Errors List" },
            { "OpenFileLocation", "Open File Location in Explorer" },

            { "ErrorsBanner", "This view lists all files that could not be copied, with clear explanations." },
            { "NoErrorsToCopy", "No errors to copy." },
            { "ErrorsCopiedToast", "Errors list copied to clipboard." },
            { "LogsExportedToast", "Log exported successfully." },

            { "EditTaskTitle", "Edit Backup Task Settings" },
            { "GeneralTab", "  General  " },
            { "SourcesTab", "  Backup Sources  " },
            { "DestinationTab", "  Destination (USB Drive / Disk)  " },
            { "ExclusionsTab", "  Exclusions (Files to Ignore)  " },

            { "TaskNameLabel", "Backup name:" },
            { "StrategyLabel", "Backup type:" },
            { "ModeIncremental", "Incremental (Recommended)" },
            { "ModeIncrementalHint", "Only copies files created or modified since last backup. Identical files are skipped in 0ms." },
            { "ModeFull", "Full (Complete)" },
            { "ModeFullHint", "Systematically re-copies all files every time." },
            { "ParallelLabel", "Enable parallel copying (Fast SSD only)" },
            { "ParallelHint", "Disabled by default. Strongly recommended for USB flash drives and HDDs to avoid overheating and speed drops." },

            { "SourcesHint", "Folders and files to include in this backup:" },
            { "AddFolder", "📁 + Add Folder..." },
            { "AddFile", "📄 + Add File..." },
            { "RemoveItem", "✕ Remove" },

            { "DestFolderLabel", "Destination folder:" },
            { "DestFolderHint", "Click the button below to pick the folder on your USB drive or external disk. ZenmeMex detects and remembers your hardware automatically in 1 click." },
            { "BrowseDestBtn", "📁  Browse and choose destination folder..." },
            { "NoDestSelected", "Folder: (No folder selected)" },
            { "PleaseClickBrowse", "Drive: please click 'Browse'" },
            { "MultiDrivesTitle", "Authorized backup drives (Drive Rotation):" },
            { "MultiDrivesHint", "Each drive is identified by its unique hardware serial number. You can link as many USB keys or external drives as you wish (daily rotation, weekly rotation, etc.)." },
            { "AddSecondKeyBtn", "➕ Link an additional drive (USB key / hard drive)..." },
            { "RemoveDriveBtn", "✕ Remove selected drive" },
            { "MultipleDrivesHeader", "Select Destination Drives" },
            { "MultipleDrivesMsg", "Multiple authorized drives for task '{0}' are connected ({1} detected).\nCheck the drive(s) you wish to back up to:" },
            { "MultipleDrivesLegend", "If you check multiple drives, the backup will run sequentially on each one." },
            { "BtnSelectAll", "Check all" },
            { "BtnDeselectAll", "Uncheck all" },
            { "BtnStartMultiBackup", "Start backup ({0})" },
            { "TagPrimaryDrive", "Configured drive" },

            { "PresetsTitle", "Recommended 1-click exclusions:" },
            { "PresetRecycle", "Windows Recycle Bin & system info ($RECYCLE.BIN, System Volume Information)" },
            { "PresetAppData", "Entire AppData folder (Caches, local application profiles)" },
            { "PresetUserRegistry", "Locked Windows registry hives (NTUSER.DAT*, UsrClass.dat*)" },
            { "PresetTemp", "Standard temporary files (*.tmp, *.bak)" },
            { "PresetOffice", "Microsoft Office temporary lock files (~$*.docx, ~$*.xlsx, ~*.*)" },
            { "PresetThumbs", "Windows thumbnail and desktop caches (thumbs.db, desktop.ini)" },
            { "PresetDev", "Large development directories (.git, node_modules)" },

            { "CustomExclTitle", "Custom exclusions:" },
            { "BrowseExcludeFolder", "📁 + Browse folder to exclude..." },
            { "BrowseExcludeFile", "📄 + Browse specific file to exclude..." },
            { "AddPatternBtn", "+ Add Pattern / Extension" },
            { "RemoveExclBtn", "✕ Remove selected rule" },

            { "EditItemTitle", "Edit Item" },
            { "EditItemLabel", "Full path or pattern to edit:" },
            { "Save", "Save" },
            { "FolderBadge", "Folder" },
            { "FileBadge", "File" },
            { "PatternBadge", "Pattern" },
            { "SelectElementToEdit", "Please select an item to edit first." },
            { "SelectElementToDelete", "Please select an item to remove first." },

            { "OpenLangFolder", "📁 Open languages folder (lang)..." },
            { "OpenReportsFolder", "📁 Open Reports Folder" },
            { "OpenLastReport", "📄 Open Report (.txt)" },
            { "CopySummary", "📋 Copy Summary" },
            { "SummaryCopied", "Summary copied to clipboard." },
            { "ReportSavedLocal", "Report saved to: {0}" },
            { "ReportSavedDest", "Report saved to destination: {0}" },
            { "ExportConfig", "Export tasks..." },
            { "ImportConfig", "Import tasks..." },
            { "OpenConfigFolder", "📁 Open settings folder" },
            { "ConfigFileError", "The configuration file could not be read or written." },
            { "RunStatusSuccess", "Succeeded" },
            { "RunStatusErrors", "Finished with {0} error(s)" },
            { "RunStatusStopped", "Stopped" },
            { "SummaryFormat", "Task: {0}\nDestination: {1}\nType: {2}\nStarted: {3}\nDuration: {4}\n\nFiles copied: {5}\nFiles unchanged: {6}\nItems excluded: {7}\nErrors: {8}\nVolume transferred: {9}" },
            { "SummaryErrorsTitle", "Errors:" },
            { "TaskDetailsFormat", "Name: {0}\nType: {1}\n\nSources:\n{2}\n\nDestination subfolder: {3}\n\nAuthorized drives:\n{4}\n\nExclusions:\n{5}\n\nLast run: {6}\nLast status: {7}" },

            { "Cancel", "Cancel" },
            { "SaveChanges", "Save Changes" },

            { "DriveDriftTitle", "WARNING: WINDOWS DRIVE LETTER CHANGED" },
            { "DriveDriftMsg", "Windows has changed the drive letter of your backup device." },
            { "DriveLabelCol", "Device name:" },
            { "DriveSerialCol", "Hardware serial number:" },
            { "DriveOldLetterCol", "Configured location:" },
            { "DriveNewLetterCol", "New location detected:" },
            { "DriveDriftConfirmQuestion", "Do you want to run the backup on drive {0} and update configuration?" },
            { "ConfirmOnLetter", "Confirm on {0}" },
            { "CancelBackup", "Cancel Backup" },

            { "ColTime", "Time" },
            { "ColLevel", "Level" },
            { "ColDetail", "Operation Detail" },
            { "ColLocation", "Location" },
            { "ColFile", "File" },
            { "ColErrorReason", "Error Reason" },
            { "ColSourcePath", "Full Source Path" },

            { "SelectTaskToView", "Select a task on the left to view its details." },
            { "NoBackupRunYet", "No backup has been run yet in this session.\n\nSelect a task and click 'Run Selected' to begin." }
        };

        /// <summary>
        /// Always lowercase, set only by the static constructor and SetLanguage. ReloadLanguages
        /// does not touch it, so after a reload it can name a code no longer in AvailableLanguages;
        /// GetCurrentLanguageInfo and Get both cope with that.
        /// </summary>
        public static string CurrentLanguage { get; private set; }
        /// <summary>
        /// Created once and then only cleared and refilled, so any caller holding this reference
        /// sees reloaded contents. Codes are not deduplicated: if two files declare the same code,
        /// Find and Exists use whichever was added first, which follows the file enumeration order.
        /// </summary>
        public static List<LanguageInfo> AvailableLanguages { get; private set; }

        /// <summary>
        /// Raised on every SetLanguage call, even when the code was unknown and CurrentLanguage
        /// stayed the same; ReloadLanguages never raises it.
        /// </summary>
        public static event Action LanguageChanged;

        /// <summary>
        /// Runs once, on the first use of any member; the order matters because the list must exist
        /// before ReloadLanguages clears it, and detection needs the loaded list.
        /// </summary>
        static Loc()
        {
            // ReloadLanguages calls Clear on this list outside its try block, so without this line
            // the type initializer would fail and every later use of Loc would throw.
            AvailableLanguages = new List<LanguageInfo>();
            ReloadLanguages();
            
            // Auto-détection de la langue système au premier démarrage
            string sysLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // Example: a UI culture of "de-DE" gives "de"; German is chosen only if lang/de.json,
            // or any file whose _LanguageCode is "de", loaded successfully, otherwise French.
            CurrentLanguage = AvailableLanguages.Exists(l => l.Code == sysLang) ? sysLang : "fr";
        }

        /// <summary>
        /// Rebuilds the language list from disk: ensures the folder and default files exist, parses
        /// every *.json file, then adds built-in French and English if no loaded file supplied
        /// them. After it returns, "fr" and "en" are always in the list.
        /// </summary>
        public static void ReloadLanguages()
        {
            AvailableLanguages.Clear();
            // BaseDirectory is the application's own folder, so languages travel with the program
            // and not with the user profile.
            string langPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");
            
            // Any failure here, such as an unwritable install folder, abandons file creation and
            // the scan alike; nothing is reported, and the built-in fallback after this block
            // still runs.
            try
            {
                if (!Directory.Exists(langPath)) Directory.CreateDirectory(langPath);
                
                // 1. Auto-générer les fichiers fallback si aucun n'est présent
                string frPath = Path.Combine(langPath, "fr.json");
                // Written only when missing, so edits a user made to fr.json are never
                // overwritten. Keys present in Fr but absent from an existing file are still
                // served by Get's fallback.
                if (!File.Exists(frPath))
                {
                    // A copy, so the metadata keys added next never enter the built-in table that
                    // Get falls back on.
                    var frDict = new Dictionary<string, string>(Fr);
                    // These underscore keys are read back by the scan below to set the code,
                    // display name and flag; they also stay in Strings like any other entry.
                    frDict["_LanguageCode"] = "fr";
                    frDict["_LanguageName"] = "Français";
                    frDict["_Flag"] = "🇫🇷";
                    // JavaScriptSerializer emits a single line; FormatJson indents it so
                    // translators can edit one entry per line. Encoding.UTF8 writes a byte-order
                    // mark, which ReadAllText recognises on load.
                    File.WriteAllText(frPath, FormatJson(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(frDict)), System.Text.Encoding.UTF8);
                }

                string enPath = Path.Combine(langPath, "en.json");
                // Same generation as for French, with English metadata, again only when the file
                // is absent.
                if (!File.Exists(enPath))
                {
                    var enDict = new Dictionary<string, string>(En);
                    enDict["_LanguageCode"] = "en";
                    enDict["_LanguageName"] = "English";
                    enDict["_Flag"] = "🇬🇧";
                    File.WriteAllText(enPath, FormatJson(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(enDict)), System.Text.Encoding.UTF8);
                }

                // 2. Écrire le manuel d'instructions (lang/README_LANGUAGES.txt) s'il n'existe pas
                string readmePath = Path.Combine(langPath, "README_LANGUAGES.txt");
                // Created only once, so a user's changes to the readme are kept.
                if (!File.Exists(readmePath))
                {
                    // The instructions are always in French, whatever the current language.
                    string instructions = 
                        "====================================================\r\n" +
                        "     AJOUTER UNE NOUVELLE LANGUE DANS ZENMEMEX     \r\n" +
                        "====================================================\r\n\r\n" +
                        "Pour ajouter une nouvelle langue (ex: Espagnol, Allemand, Italien...) :\r\n\r\n" +
                        "1. Dupliquez fr.json ou en.json dans ce dossier (ex: 'es.json' pour l'espagnol).\r\n" +
                        "2. Ouvrez le fichier avec le Bloc-notes (Notepad).\r\n" +
                        "3. Modifiez en début de fichier :\r\n" +
                        "   - \"_LanguageCode\" : \"es\"\r\n" +
                        "   - \"_LanguageName\" : \"Español\"\r\n" +
                        "   - \"_Flag\" : \"🇪🇸\"\r\n" +
                        "4. Traduisez les textes souhaités.\r\n" +
                        "5. Lancez ZenmeMex : la langue apparaitra automatiquement dans le sélecteur !\r\n";
                    File.WriteAllText(readmePath, instructions, System.Text.Encoding.UTF8);
                }

                // 3. Scanner et charger tous les fichiers JSON de langue
                string[] files = Directory.GetFiles(langPath, "*.json");
                // One serializer instance is reused for every file in the scan.
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

                // Each file has its own try, so one malformed file is skipped without losing the
                // others.
                foreach (string file in files)
                {
                    try
                    {
                        string json = File.ReadAllText(file, System.Text.Encoding.UTF8);
                        // Text that does not parse into a flat string-to-string map throws and the
                        // file is skipped.
                        var dict = serializer.Deserialize<Dictionary<string, string>>(json);
                        // A file whose whole content is the JSON literal null deserializes to null
                        // and is ignored.
                        if (dict != null)
                        {
                            // Defaults come from the file name: "es.json" with no metadata gives
                            // code "es", name "ES" and a globe flag.
                            string code = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                            string name = code.ToUpperInvariant();
                            string flag = "🌐";

                            // _LanguageCode overrides the file name and is lowercased to match the
                            // lowercase comparisons in Get and SetLanguage. A null value here
                            // throws, and the catch below skips the whole file.
                            if (dict.ContainsKey("_LanguageCode")) code = dict["_LanguageCode"].ToLowerInvariant();
                            if (dict.ContainsKey("_LanguageName")) name = dict["_LanguageName"];
                            if (dict.ContainsKey("_Flag")) flag = dict["_Flag"];

                            var info = new LanguageInfo
                            {
                                Code = code,
                                Name = name,
                                Flag = flag,
                                Strings = dict
                            };
                            // Added without checking for an existing code, so a duplicate never
                            // replaces an earlier entry.
                            AvailableLanguages.Add(info);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Fallback de sécurité sur intégré C# si les fichiers sont absents ou illisibles
            if (!AvailableLanguages.Exists(l => l.Code == "fr"))
            {
                // Guarantees French is selectable even when the folder is unwritable or every file
                // failed to load; it uses a copy of the built-in table.
                AvailableLanguages.Add(new LanguageInfo { Code = "fr", Name = "Français", Flag = "🇫🇷", Strings = new Dictionary<string, string>(Fr) });
            }
            if (!AvailableLanguages.Exists(l => l.Code == "en"))
            {
                // Same guarantee for English.
                AvailableLanguages.Add(new LanguageInfo { Code = "en", Name = "English", Flag = "🇬🇧", Strings = new Dictionary<string, string>(En) });
            }
        }

        /// <summary>
        /// A code with no loaded entry yields a placeholder whose Name is the raw code and whose
        /// Strings is null. The placeholder is not added to AvailableLanguages.
        /// </summary>
        public static LanguageInfo GetCurrentLanguageInfo()
        {
            var info = AvailableLanguages.Find(l => l.Code == CurrentLanguage);
            if (info == null)
            {
                info = new LanguageInfo { Code = CurrentLanguage, Flag = "🌐", Name = CurrentLanguage };
            }
            return info;
        }

        /// <summary>
        /// Accepts any case; null or empty means French. An unknown code leaves CurrentLanguage
        /// unchanged, but LanguageChanged is still raised.
        /// </summary>
        public static void SetLanguage(string langCode)
        {
            // Example: null becomes "fr", and "EN" becomes "en" on the next line.
            if (string.IsNullOrEmpty(langCode)) langCode = "fr";
            langCode = langCode.ToLowerInvariant();
            
            // Since ReloadLanguages always leaves "fr" and "en" in the list, they are found here
            // as well.
            var availableInfo = AvailableLanguages.Find(l => l.Code == langCode);
            if (availableInfo != null)
            {
                CurrentLanguage = langCode;
            }
            else
            {
                // Fallback standard
                if (langCode == "fr" || langCode == "en")
                {
                    CurrentLanguage = langCode;
                }
            }

            // Subscribers run synchronously on the caller's thread before SetLanguage returns.
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Lookup order: the current language's loaded strings, then built-in English if the
        /// current language is "en", then built-in French, then built-in English, then the key
        /// itself. Example: with "es" current and es.json lacking "Stop", French "⏹  Interrompre"
        /// is returned. A key that exists with a JSON null value returns null. The underscore
        /// metadata keys are reachable like any other key.
        /// </summary>
        public static string Get(string key)
        {
            var info = AvailableLanguages.Find(l => l.Code == CurrentLanguage);
            if (info != null && info.Strings != null && info.Strings.ContainsKey(key))
            {
                return info.Strings[key];
            }

            // Gives English users an English fallback before the French one when their loaded
            // en.json lacks a key.
            if (CurrentLanguage == "en" && En.ContainsKey(key))
            {
                return En[key];
            }
            if (Fr.ContainsKey(key))
            {
                return Fr[key];
            }
            if (En.ContainsKey(key))
            {
                return En[key];
            }
            // Returning the key keeps missing translations visible as raw key names rather than
            // throwing.
            return key;
        }

        /// <summary>
        /// If a translation's placeholders do not fit the arguments, for example "{1}" in
        /// ConfirmDelete which gets only one argument, the FormatException is caught and the
        /// unformatted template is returned instead.
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            string text = Get(key);
            try
            {
                return string.Format(text, args);
            }
            catch { return text; }
        }

        /// <summary>
        /// Re-indents compact JSON at two spaces per level: one entry per line, " : " between key
        /// and value, and whitespace outside strings dropped. Characters inside strings are copied
        /// unchanged. Example: {"a":"b","c":"d"} becomes "{", then "  "a" : "b",", then "  "c" :
        /// "d"", then "}" on four lines.
        /// </summary>
        internal static string FormatJson(string json)
        {
            var sb = new System.Text.StringBuilder();
            // Tracks whether the scan is inside a quoted string, so braces, commas and colons in
            // values such as "{0}" or "Fichier : " are not treated as structure.
            bool inString = false;
            int indent = 0;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];

                if (c == '"')
                {
                    // Détecter les guillemets échappés
                    bool escaped = false;
                    // Counts the backslashes just before the quote: an odd count means the quote
                    // is escaped. Example: \" stays inside the string, while \\" ends it because
                    // the two backslashes escape each other.
                    for (int j = i - 1; j >= 0 && json[j] == '\\'; j--) escaped = !escaped;
                    if (!escaped) inString = !inString;
                    sb.Append(c);
                }
                else if (!inString)
                {
                    // An opening bracket starts a new line one level deeper.
                    if (c == '{' || c == '[')
                    {
                        sb.Append(c);
                        sb.AppendLine();
                        indent++;
                        sb.Append(new string(' ', indent * 2));
                    }
                    else if (c == '}' || c == ']')
                    {
                        // A closing bracket goes on its own line one level back out, aligned with
                        // its opening line.
                        sb.AppendLine();
                        indent--;
                        sb.Append(new string(' ', indent * 2));
                        sb.Append(c);
                    }
                    else if (c == ',')
                    {
                        // Each comma ends an entry, so the next key starts on a fresh line at the
                        // current depth.
                        sb.Append(c);
                        sb.AppendLine();
                        sb.Append(new string(' ', indent * 2));
                    }
                    else if (c == ':')
                    {
                        // Only colons outside strings get padding; colons inside values are
                        // handled by the inString branch.
                        sb.Append(" : ");
                    }
                    else if (!char.IsWhiteSpace(c))
                    {
                        // Any whitespace outside strings is dropped, so all layout comes from this
                        // method alone.
                        sb.Append(c);
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}

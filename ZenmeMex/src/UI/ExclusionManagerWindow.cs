/*
 * Wraps one exclusion value for display in a list box and prefixes it with a localized badge.
 * ToString returns that text, so the list shows it without a template.
 * ExclusionManagerWindow, built in code, is the task editor: four tabs (general settings, sources,
 * destination drives, exclusions) that edit one BackupTask in place. The caller hands it a copy or
 * a new task; SaveChanges closes it with a true result, Cancel discards by closing with false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ZenmeMex.Models;
using ZenmeMex.Services;

namespace ZenmeMex.UI
{
    /// <summary>
    /// UI wrapper to clearly separate folder, file and pattern types in ListBox
    /// </summary>
    public class ExclusionEntry
    {
        /// <summary>
        /// True for values from ExcludedFolders and false for values from ExcludedExtensions; the
        /// remove and edit commands use it to pick which of the two lists to change.
        /// </summary>
        public bool IsFolder { get; set; }
        public string RawValue { get; set; }

        public string DisplayText
        {
            get
            {
                // A non-folder value containing * or ? gets the pattern badge, and any other value
                // gets the file badge. RawValue must not be null here.
                string typeStr = IsFolder ? Loc.Get("FolderBadge") : (RawValue.Contains("*") || RawValue.Contains("?") ? Loc.Get("PatternBadge") : Loc.Get("FileBadge"));
                // A file rule "*.tmp" shows as the pattern badge in brackets followed by *.tmp,
                // and a folder "AppData" as the folder badge followed by AppData.
                return $"[{typeStr}] {RawValue}";
            }
        }

        /// <summary>
        /// The list box gets ExclusionEntry objects without an item template, so this text is what
        /// each row shows.
        /// </summary>
        public override string ToString()
        {
            return DisplayText;
        }
    }

    /// <summary>
    /// The source, drive and exclusion commands change the task's lists at once, while the name,
    /// mode and parallel option wait for SaveChanges; a cancel therefore still leaves list edits in
    /// the object, which is why the main window hands it a clone.
    /// </summary>
    public class ExclusionManagerWindow : Window
    {
        /// <summary>
        /// The one-click filters: each Loc key with the folder rules and the file rules that its
        /// text names. A preset is ticked when the task holds all of its rules.
        /// </summary>
        private static readonly (string Key, string[] Folders, string[] Files)[] Presets =
        {
            ("PresetRecycle", new[] { "$RECYCLE.BIN", "System Volume Information" }, new string[0]),
            ("PresetAppData", new[] { "AppData" }, new string[0]),
            ("PresetUserRegistry", new string[0], new[] { "NTUSER.DAT*", "UsrClass.dat*" }),
            ("PresetTemp", new string[0], new[] { "*.tmp", "*.bak" }),
            ("PresetOffice", new string[0], new[] { "~$*.docx", "~$*.xlsx", "~*.*" }),
            ("PresetThumbs", new string[0], new[] { "thumbs.db", "desktop.ini" }),
            ("PresetDev", new[] { ".git", "node_modules" }, new string[0])
        };

        /// <summary>
        /// The task edited in place; no copy is made here.
        /// </summary>
        private readonly BackupTask _task;
        private TextBox _txtName;
        private RadioButton _rbIncremental;
        private CheckBox _chkParallel;
        private ListBox _lstSources;
        private TextBlock _lblDestFolder, _lblDestDrive;
        private ListBox _lstDrives;
        private readonly List<CheckBox> _presetBoxes = new List<CheckBox>();
        private ListBox _lstExclusions;
        private TextBox _txtPattern;
        /// <summary>
        /// True while RefreshExclusions sets the preset checkboxes, so their Checked and Unchecked
        /// handlers don't change rules during that sync.
        /// </summary>
        private bool _refreshing;

        public ExclusionManagerWindow(BackupTask task)
        {
            _task = task;
            Title = Loc.Get("EditTaskTitle");
            Width = 760; Height = 600;
            MinWidth = 640; MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(248, 249, 250));
            FontFamily = new FontFamily("Segoe UI");

            var root = new DockPanel();
            var footer = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(240, 242, 245)),
                BorderBrush = Styles.Neutral200,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(20, 10, 20, 10)
            };
            // The save button itself is not kept, so its reference is discarded.
            footer.Child = Styles.CreateDialogActions(this, Loc.Get("SaveChanges"), (s, e) => SaveChanges(), out _);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var tabs = new TabControl { Margin = new Thickness(12) };
            tabs.Items.Add(new TabItem { Header = Loc.Get("GeneralTab"), Content = BuildGeneralTab() });
            tabs.Items.Add(new TabItem { Header = Loc.Get("SourcesTab"), Content = BuildSourcesTab() });
            tabs.Items.Add(new TabItem { Header = Loc.Get("DestinationTab"), Content = BuildDestinationTab() });
            // Only the exclusions tab scrolls, since its stacked presets, list and rows can be
            // taller than the window.
            tabs.Items.Add(new TabItem { Header = Loc.Get("ExclusionsTab"), Content = new ScrollViewer { Content = BuildExclusionsTab(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            root.Children.Add(tabs);
            Content = root;

            // The three refreshes fill controls that the Build methods above create, so they must
            // come after the tabs are built.
            RefreshSources();
            RefreshDestination();
            RefreshExclusions();
        }

        /// <summary>
        /// A bold heading by default, or with bold false a smaller grey hint with a smaller top
        /// margin.
        /// </summary>
        private static TextBlock Label(string key, bool bold = true)
        {
            return new TextBlock
            {
                Text = Loc.Get(key),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = bold ? Styles.Neutral800 : Brushes.DimGray,
                FontSize = bold ? 12 : 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, bold ? 10 : 2, 0, 4)
            };
        }

        /// <summary>
        /// Wraps a parameterless action so the callers don't deal with click event arguments.
        /// </summary>
        private static Button CreateButton(string key, Action click)
        {
            var button = Styles.CreateSecondaryButton(Loc.Get(key));
            button.Height = 30;
            button.Margin = new Thickness(0, 6, 8, 0);
            button.Click += (s, e) => click();
            return button;
        }

        private static WrapPanel Row(params UIElement[] children)
        {
            var row = new WrapPanel();
            foreach (var child in children) row.Children.Add(child);
            return row;
        }

        /// <summary>
        /// Shown as information, under the window's own title.
        /// </summary>
        private void Warn(string key)
        {
            MessageBox.Show(this, Loc.Get(key), Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---- General ----

        private UIElement BuildGeneralTab()
        {
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(Label("TaskNameLabel"));
            _txtName = new TextBox { Text = _task.Name, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(_txtName);

            panel.Children.Add(Label("StrategyLabel"));
            // Only the incremental button is kept; the full button's state is deduced from it in
            // SaveChanges.
            _rbIncremental = new RadioButton { Content = Loc.Get("ModeIncremental"), GroupName = "Mode", IsChecked = _task.Mode == BackupMode.Incremental };
            panel.Children.Add(_rbIncremental);
            panel.Children.Add(Label("ModeIncrementalHint", false));
            panel.Children.Add(new RadioButton { Content = Loc.Get("ModeFull"), GroupName = "Mode", IsChecked = _task.Mode == BackupMode.Full, Margin = new Thickness(0, 6, 0, 0) });
            panel.Children.Add(Label("ModeFullHint", false));

            _chkParallel = new CheckBox { Content = Loc.Get("ParallelLabel"), IsChecked = _task.EnableParallelCopy, Margin = new Thickness(0, 16, 0, 0) };
            panel.Children.Add(_chkParallel);
            panel.Children.Add(Label("ParallelHint", false));
            return panel;
        }

        private void SaveChanges()
        {
            // A blank name keeps the old one, and "  Docs  " is stored as "Docs".
            if (!string.IsNullOrWhiteSpace(_txtName.Text)) _task.Name = _txtName.Text.Trim();
            // Anything but a checked incremental button saves Full.
            _task.Mode = _rbIncremental.IsChecked == true ? BackupMode.Incremental : BackupMode.Full;
            _task.EnableParallelCopy = _chkParallel.IsChecked == true;
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        // ---- Sources ----

        private UIElement BuildSourcesTab()
        {
            var panel = new DockPanel { Margin = new Thickness(16) };
            var hint = Label("SourcesHint");
            DockPanel.SetDock(hint, Dock.Top);
            panel.Children.Add(hint);
            var buttons = Row(
                CreateButton("AddFolder", () => AddSource(PickFolder())),
                CreateButton("AddFile", () => AddSource(PickFile())),
                CreateButton("Edit", () =>
                {
                    // The list is filled in SourcePaths order by RefreshSources, so the selected
                    // index is also the index in SourcePaths.
                    int index = _lstSources.SelectedIndex;
                    if (index < 0) { Warn("SelectElementToEdit"); return; }
                    string edited = EditItemWindow.Ask(this, _task.SourcePaths[index]);
                    // A cancelled or emptied edit returns null and leaves the path as it was.
                    if (edited != null) _task.SourcePaths[index] = edited;
                    RefreshSources();
                }),
                CreateButton("RemoveItem", () =>
                {
                    if (_lstSources.SelectedIndex < 0) { Warn("SelectElementToDelete"); return; }
                    // Same index mapping as in the edit command above.
                    _task.SourcePaths.RemoveAt(_lstSources.SelectedIndex);
                    RefreshSources();
                }));
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            _lstSources = new ListBox { BorderBrush = Styles.Neutral200 };
            panel.Children.Add(_lstSources);
            return panel;
        }

        private void AddSource(string path)
        {
            // A cancelled picker gives null, and a path already present in any letter case is
            // ignored, so "c:\docs" is not added next to "C:\Docs".
            if (path == null || _task.SourcePaths.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
            _task.SourcePaths.Add(path);
            RefreshSources();
        }

        private void RefreshSources()
        {
            // Rebuilt from scratch, so the list always mirrors SourcePaths and its indexes.
            _lstSources.Items.Clear();
            foreach (string path in _task.SourcePaths) _lstSources.Items.Add(path);
        }

        // ---- Destination ----

        private UIElement BuildDestinationTab()
        {
            var panel = new DockPanel { Margin = new Thickness(16) };
            var top = new StackPanel();
            top.Children.Add(Label("DestFolderLabel"));
            top.Children.Add(Label("DestFolderHint", false));
            top.Children.Add(Row(CreateButton("BrowseDestBtn", BrowseDestination)));
            _lblDestFolder = new TextBlock { Foreground = Styles.Neutral800, Margin = new Thickness(0, 10, 0, 2), TextWrapping = TextWrapping.Wrap };
            _lblDestDrive = new TextBlock { Foreground = Styles.Neutral700, TextWrapping = TextWrapping.Wrap };
            top.Children.Add(_lblDestFolder);
            top.Children.Add(_lblDestDrive);
            top.Children.Add(Label("MultiDrivesTitle"));
            top.Children.Add(Label("MultiDrivesHint", false));
            DockPanel.SetDock(top, Dock.Top);
            panel.Children.Add(top);

            // Adds another authorized drive without changing the selected drive or the subfolder.
            var buttons = Row(
                CreateButton("AddSecondKeyBtn", () => AddAuthorizedDrive(PickFolder())),
                CreateButton("RemoveDriveBtn", () =>
                {
                    if (_lstDrives.SelectedIndex < 0) { Warn("SelectElementToDelete"); return; }
                    // The drive list mirrors AuthorizedDrives in order, so the selected index
                    // removes the matching drive.
                    _task.AuthorizedDrives.RemoveAt(_lstDrives.SelectedIndex);
                    RefreshDestination();
                }));
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            _lstDrives = new ListBox { BorderBrush = Styles.Neutral200, MinHeight = 80 };
            panel.Children.Add(_lstDrives);
            return panel;
        }

        /// <summary>
        /// The picked folder's drive becomes the task's selected drive, and the folder less its
        /// root its subfolder: "E:\Sauvegardes\Docs" gives "\Sauvegardes\Docs".
        /// </summary>
        private void BrowseDestination()
        {
            // A cancelled picker gives null, which AddAuthorizedDrive turns into a null drive and
            // an early return.
            string folder = PickFolder();
            var drive = AddAuthorizedDrive(folder);
            if (drive == null) return;
            _task.SelectedDriveSerial = drive.VolumeSerialNumber;
            _task.SelectedDriveLetter = drive.LastKnownDriveLetter;
            // For "E:\Sauvegardes\Docs" the root "E:\" is 3 characters, the rest
            // "Sauvegardes\Docs" gets one leading backslash, and picking the root itself gives
            // just "\".
            _task.TargetSubFolder = "\\" + folder.Substring(Path.GetPathRoot(folder).Length).TrimStart('\\');
            RefreshDestination();
        }

        /// <summary>
        /// Identifies the drive of a picked folder by its serial and adds it to the authorized
        /// drives when that serial isn't there yet.
        /// </summary>
        private TargetDriveInfo AddAuthorizedDrive(string folder)
        {
            // Returns null, with nothing changed, when no folder was picked or the drive details
            // can't be read.
            if (folder == null) return null;
            var drive = DiskService.GetDriveDetails(Path.GetPathRoot(folder));
            if (drive == null) return null;
            // Serials compare ignoring case, so the same volume is never listed twice.
            if (!_task.AuthorizedDrives.Exists(d => d.VolumeSerialNumber.Equals(drive.VolumeSerialNumber, StringComparison.OrdinalIgnoreCase)))
            {
                _task.AuthorizedDrives.Add(drive);
            }
            RefreshDestination();
            // The freshly read details are returned even when the drive was already authorized, so
            // BrowseDestination stores the drive's current letter.
            return drive;
        }

        private void RefreshDestination()
        {
            // With no selected letter the two labels ask the user to browse.
            if (string.IsNullOrEmpty(_task.SelectedDriveLetter))
            {
                _lblDestFolder.Text = Loc.Get("NoDestSelected");
                _lblDestDrive.Text = Loc.Get("PleaseClickBrowse");
            }
            else
            {
                _lblDestFolder.Text = Loc.Get("DestFolderLabel") + " " + DiskService.BuildDestinationRoot(_task.SelectedDriveLetter, _task.TargetSubFolder);
                // When the selected serial is not among the authorized drives, for instance after
                // it was removed from the list, the label falls back to the raw serial.
                var selected = _task.AuthorizedDrives.Find(d => d.VolumeSerialNumber.Equals(_task.SelectedDriveSerial ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                _lblDestDrive.Text = selected != null ? selected.DisplayName : _task.SelectedDriveSerial;
            }
            _lstDrives.Items.Clear();
            foreach (var drive in _task.AuthorizedDrives) _lstDrives.Items.Add(drive.DisplayName);
        }

        // ---- Exclusions ----

        private UIElement BuildExclusionsTab()
        {
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(Label("PresetsTitle"));
            // Each closure captures its own preset, since a foreach variable is new on each pass.
            foreach (var preset in Presets)
            {
                var box = new CheckBox { Content = Loc.Get(preset.Key), Margin = new Thickness(0, 3, 0, 3) };
                box.Checked += (s, e) => ApplyPreset(preset.Folders, preset.Files, true);
                box.Unchecked += (s, e) => ApplyPreset(preset.Folders, preset.Files, false);
                // Added in Presets order, so RefreshExclusions can pair box i with preset i.
                _presetBoxes.Add(box);
                panel.Children.Add(box);
            }

            panel.Children.Add(Label("CustomExclTitle"));
            _lstExclusions = new ListBox { BorderBrush = Styles.Neutral200, Height = 160 };
            panel.Children.Add(_lstExclusions);
            _txtPattern = new TextBox { Width = 220, Height = 28, Margin = new Thickness(0, 6, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(Row(
                CreateButton("BrowseExcludeFolder", () => AddRule(_task.ExcludedFolders, PickFolder())),
                CreateButton("BrowseExcludeFile", () => AddRule(_task.ExcludedExtensions, PickFile()))));
            panel.Children.Add(Row(
                _txtPattern,
                CreateButton("AddPatternBtn", () =>
                {
                    // Blank text gives null, which AddRule ignores; the box is cleared either way.
                    AddRule(_task.ExcludedExtensions, string.IsNullOrWhiteSpace(_txtPattern.Text) ? null : _txtPattern.Text.Trim());
                    _txtPattern.Clear();
                }),
                CreateButton("Edit", EditExclusion),
                CreateButton("RemoveExclBtn", () =>
                {
                    // Removes the exact stored string, which is what RawValue holds, from the list
                    // that IsFolder points to.
                    if (!(_lstExclusions.SelectedItem is ExclusionEntry entry)) { Warn("SelectElementToDelete"); return; }
                    (entry.IsFolder ? _task.ExcludedFolders : _task.ExcludedExtensions).Remove(entry.RawValue);
                    RefreshExclusions();
                })));
            return panel;
        }

        private void AddRule(List<string> rules, string value)
        {
            // A value already present in any letter case is ignored, so "*.TMP" is not added next
            // to "*.tmp".
            if (value == null || rules.Contains(value, StringComparer.OrdinalIgnoreCase)) return;
            rules.Add(value);
            RefreshExclusions();
        }

        private void EditExclusion()
        {
            // The selected entry's RawValue came from the task's list, so IndexOf below finds it.
            if (!(_lstExclusions.SelectedItem is ExclusionEntry entry)) { Warn("SelectElementToEdit"); return; }
            string edited = EditItemWindow.Ask(this, entry.RawValue);
            if (edited == null) return;
            var rules = entry.IsFolder ? _task.ExcludedFolders : _task.ExcludedExtensions;
            rules[rules.IndexOf(entry.RawValue)] = edited;
            RefreshExclusions();
        }

        private void ApplyPreset(string[] folders, string[] files, bool add)
        {
            // Without this guard the box sync in RefreshExclusions would add or strip rules: after
            // the user deletes one rule of a preset, unticking its box would otherwise remove the
            // preset's other rules too.
            if (_refreshing) return;
            // Pairs each target list with the preset values that belong in it.
            foreach (var (rules, values) in new[] { (_task.ExcludedFolders, folders), (_task.ExcludedExtensions, files) })
            {
                foreach (string value in values)
                {
                    // Ticking adds only the values that are missing.
                    if (add && !rules.Contains(value, StringComparer.OrdinalIgnoreCase)) rules.Add(value);
                    // Unticking removes every case variant, so unticking the temp preset removes
                    // "*.TMP" as well as "*.tmp", even when the user added it by hand.
                    if (!add) rules.RemoveAll(r => r.Equals(value, StringComparison.OrdinalIgnoreCase));
                }
            }
            RefreshExclusions();
        }

        private void RefreshExclusions()
        {
            _refreshing = true;
            for (int i = 0; i < Presets.Length; i++)
            {
                // A box is ticked only when the task holds every rule of its preset: with two of
                // the three office rules the box stays unticked, and ticking it adds the third.
                _presetBoxes[i].IsChecked = Presets[i].Folders.All(f => _task.ExcludedFolders.Contains(f, StringComparer.OrdinalIgnoreCase))
                    && Presets[i].Files.All(f => _task.ExcludedExtensions.Contains(f, StringComparer.OrdinalIgnoreCase));
            }
            _lstExclusions.Items.Clear();
            // Folder rules are listed first, then file rules, each tagged so that remove and edit
            // know their list.
            foreach (string folder in _task.ExcludedFolders) _lstExclusions.Items.Add(new ExclusionEntry { IsFolder = true, RawValue = folder });
            foreach (string rule in _task.ExcludedExtensions) _lstExclusions.Items.Add(new ExclusionEntry { IsFolder = false, RawValue = rule });
            _refreshing = false;
        }

        // ---- Pickers ----

        private static string PickFolder()
        {
            // The Windows Forms dialog is disposed after use; null means the user cancelled.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        private string PickFile()
        {
            // Owned by this window; ShowDialog returns a nullable bool, and anything but true
            // gives null.
            var dialog = new OpenFileDialog();
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }
    }
}

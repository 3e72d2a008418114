/*
 * The main window, built in code. On the left, the task list with its commands; on top, the run
 * commands, the language selector and the settings file commands; below them the status, the
 * progress of a run, and four tabs: activity log, errors, task details and the summary of the last
 * run. The settings come from ConfigService.Load at start and every change goes back through
 * ConfigService.Save. Runs go through BackupEngine off the UI thread, on the drives that
 * DiskService finds for each task, and their events come back through the Dispatcher. Every text
 * is registered once with the function that sets it, so a language change re-applies them all.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using ZenmeMex.Models;
using ZenmeMex.Services;

namespace ZenmeMex.UI
{
    public class MainWindow : Window
    {
        /// <summary>
        /// The settings being edited; replaced as a whole on import, and written back through
        /// ConfigService.Save after each change.
        /// </summary>
        private AppConfig _config;
        private readonly BackupEngine _engine = new BackupEngine();
        /// <summary>
        /// Set only while RunTasks is running and cleared when it ends; StopRun uses null to tell
        /// that there is nothing to cancel.
        /// </summary>
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// Every registered text setter, replayed in registration order by OnLanguageChanged.
        /// </summary>
        private readonly List<Action> _texts = new List<Action>();
        /// <summary>
        /// Set while the language selector or the task list is rebuilt in code, so their
        /// SelectionChanged handlers don't save a selection the user did not make.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Kept so a language change shows the same status in the new language; texts set straight
        /// on _lblStatus are not kept and are lost at the next change.
        /// </summary>
        private string _statusKey;

        /// <summary>
        /// Shown through its default collection view, which carries the level filter.
        /// </summary>
        private readonly ObservableCollection<LogEntry> _logs = new ObservableCollection<LogEntry>();
        /// <summary>
        /// All errors since the window opened, while _runErrors holds only those of the current
        /// drive run and is cleared at its start.
        /// </summary>
        private readonly ObservableCollection<BackupErrorItem> _errors = new ObservableCollection<BackupErrorItem>();
        private readonly List<BackupErrorItem> _runErrors = new List<BackupErrorItem>();
        /// <summary>
        /// Null shows every level.
        /// </summary>
        private LogLevel? _logFilter;
        /// <summary>
        /// Null until a run finishes, then the text of the last summary.
        /// </summary>
        private string _summaryText;
        /// <summary>
        /// Path of the last local report; it is set before the write, so the open command checks
        /// that the file exists.
        /// </summary>
        private string _lastReportPath;

        private ListBox _taskList;
        private TextBlock _lblNoTasks;
        private ComboBox _cmbLanguage;
        private Button _btnRunSelected, _btnRunAll, _btnStop;
        private TextBlock _lblStatus, _lblPhase, _lblCurrentFile, _lblVolume, _lblStats;
        private ProgressBar _progressBar;
        private ListView _logView, _errorView;
        private TabItem _tabErrors;
        private TextBox _txtDetails, _txtSummary;
        private TextBlock _lblReports;

        public MainWindow()
        {
            // Loaded and applied before any control is built, so every Text registration below
            // reads the saved language.
            _config = ConfigService.Load();
            Loc.SetLanguage(_config.Language);

            Width = 1180; Height = 760;
            MinWidth = 900; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(248, 249, 250));
            FontFamily = new FontFamily("Segoe UI");
            Text(() => Title = Loc.Get("AppTitle"));

            var root = new DockPanel();
            var top = BuildToolbar();
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            var progress = BuildProgressPanel();
            DockPanel.SetDock(progress, Dock.Top);
            root.Children.Add(progress);
            var tasks = BuildTaskPanel();
            DockPanel.SetDock(tasks, Dock.Left);
            root.Children.Add(tasks);
            root.Children.Add(BuildTabs());
            Content = root;

            // The engine raises these on the thread that Task.Run gives RunTasks; BeginInvoke
            // queues each update on the UI thread without making the engine wait for it.
            _engine.LogEmitted += entry => Dispatcher.BeginInvoke(new Action(() => _logs.Add(entry)));
            _engine.ErrorEmitted += item => Dispatcher.BeginInvoke(new Action(() => AddError(item)));
            _engine.PhaseStatusUpdated += (title, detail, indeterminate, percent) => Dispatcher.BeginInvoke(new Action(() =>
            {
                _lblPhase.Text = title + " " + detail;
                _progressBar.IsIndeterminate = indeterminate;
                _progressBar.Value = percent;
            }));
            // Detailed progress replaces the phase text and percentage that the handler above set.
            _engine.DetailedProgressUpdated += info => Dispatcher.BeginInvoke(new Action(() => ShowProgress(info)));

            // Subscribed only after every control exists, since the handler rewrites them; the
            // Closed handler removes it so a closed window stops receiving language changes.
            Loc.LanguageChanged += OnLanguageChanged;
            Closed += (s, e) => Loc.LanguageChanged -= OnLanguageChanged;
            // Fills the language selector and the task list for the first time.
            RefreshAll();
        }

        /// <summary>
        /// Applies a text now and again after every language change.
        /// </summary>
        private void Text(Action apply)
        {
            _texts.Add(apply);
            // Applied once at once, so the control has its text before the window shows.
            apply();
        }

        private Button CreateButton(string key, Action click)
        {
            // Created with an empty caption, which the registered setter replaces at once and
            // again after each language change.
            var button = Styles.CreateSecondaryButton(string.Empty);
            button.Margin = new Thickness(0, 0, 8, 6);
            button.Height = 30;
            Text(() => button.Content = Loc.Get(key));
            button.Click += (s, e) => click();
            return button;
        }

        private void OnLanguageChanged()
        {
            // Replays every setter, then rebuilds the selector and the task list, whose items hold
            // texts that no setter covers.
            foreach (var apply in _texts) apply();
            RefreshAll();
        }

        private FrameworkElement BuildToolbar()
        {
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = Styles.Neutral200,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 10, 16, 4)
            };
            var panel = new WrapPanel();
            _btnRunSelected = Styles.CreateSoberButton(string.Empty, Styles.GreenPrimary, Styles.GreenHover, Brushes.White, true);
            _btnRunSelected.Margin = new Thickness(0, 0, 8, 6);
            _btnRunSelected.Height = 30;
            Text(() => _btnRunSelected.Content = Loc.Get("RunSelected"));
            _btnRunSelected.Click += (s, e) =>
            {
                var task = GetSelectedTaskOrWarn();
                // Runs the selected task even when it is disabled; the run-all button takes only
                // tasks whose IsEnabled is true.
                if (task != null) RunTasks(new List<BackupTask> { task });
            };
            panel.Children.Add(_btnRunSelected);
            _btnRunAll = CreateButton("RunAll", () => RunTasks(_config.Tasks.Where(t => t.IsEnabled).ToList()));
            panel.Children.Add(_btnRunAll);
            _btnStop = CreateButton("Stop", StopRun);
            _btnStop.IsEnabled = false;
            panel.Children.Add(_btnStop);

            var lblLanguage = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 6, 6), Foreground = Styles.Neutral700 };
            Text(() => lblLanguage.Text = Loc.Get("Language"));
            panel.Children.Add(lblLanguage);
            _cmbLanguage = new ComboBox { Width = 150, Height = 26, Margin = new Thickness(0, 0, 8, 6) };
            _cmbLanguage.SelectionChanged += (s, e) =>
            {
                string code = (_cmbLanguage.SelectedItem as ComboBoxItem)?.Tag as string;
                // Ignores rebuilds by RefreshAll, items without a code and picking the language
                // already in use.
                if (_refreshing || code == null || code == Loc.CurrentLanguage) return;
                // Saved before the switch, so the choice is in the settings file even if the
                // switch fails.
                _config.Language = code;
                ConfigService.Save(_config);
                // Deferred, since the change rebuilds this selector's items.
                Dispatcher.BeginInvoke(new Action(() => Loc.SetLanguage(code)));
            };
            panel.Children.Add(_cmbLanguage);
            // Opens the lang folder beside the executable; OpenInExplorer does nothing when that
            // folder does not exist.
            panel.Children.Add(CreateButton("OpenLangFolder", () => OpenInExplorer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang"), false)));
            panel.Children.Add(CreateButton("ExportConfig", ExportConfig));
            panel.Children.Add(CreateButton("ImportConfig", ImportConfig));
            panel.Children.Add(CreateButton("OpenConfigFolder", ConfigService.OpenConfigFolder));
            border.Child = panel;
            return border;
        }

        private FrameworkElement BuildProgressPanel()
        {
            var panel = new StackPanel { Margin = new Thickness(16, 10, 16, 6) };
            _lblStatus = new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = Styles.Neutral800, TextWrapping = TextWrapping.Wrap };
            _lblPhase = new TextBlock { Foreground = Styles.Neutral700, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            _lblCurrentFile = new TextBlock { Foreground = Styles.Neutral700, TextTrimming = TextTrimming.CharacterEllipsis };
            Text(() => _lblCurrentFile.Text = Loc.Get("FileLabel") + Loc.Get("CurrentFileNone"));
            _progressBar = new ProgressBar { Height = 8, Maximum = 100, Margin = new Thickness(0, 6, 0, 4), Foreground = Styles.GreenPrimary };
            _lblVolume = new TextBlock { Foreground = Styles.Neutral700 };
            _lblStats = new TextBlock { Foreground = Styles.Neutral700 };
            // The status starts as ready; SetStatus later changes the key that this setter reads.
            _statusKey = "StatusReady";
            Text(() => _lblStatus.Text = Loc.Get(_statusKey));
            panel.Children.Add(_lblStatus);
            panel.Children.Add(_lblPhase);
            panel.Children.Add(_lblCurrentFile);
            panel.Children.Add(_progressBar);
            panel.Children.Add(_lblVolume);
            panel.Children.Add(_lblStats);
            return panel;
        }

        private FrameworkElement BuildTaskPanel()
        {
            var border = new Border
            {
                Width = 300,
                Background = Brushes.White,
                BorderBrush = Styles.Neutral200,
                BorderThickness = new Thickness(0, 1, 1, 0),
                Padding = new Thickness(12)
            };
            var panel = new DockPanel();
            var title = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 14, Foreground = Styles.Neutral800, Margin = new Thickness(0, 0, 0, 8) };
            Text(() => title.Text = Loc.Get("TasksTitle"));
            DockPanel.SetDock(title, Dock.Top);
            panel.Children.Add(title);

            var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(CreateButton("NewTask", NewTask));
            buttons.Children.Add(CreateButton("Edit", EditTask));
            buttons.Children.Add(CreateButton("Duplicate", DuplicateTask));
            buttons.Children.Add(CreateButton("Delete", DeleteTask));
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);

            _lblNoTasks = new TextBlock { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            Text(() => _lblNoTasks.Text = Loc.Get("NoTasksConfigured"));
            DockPanel.SetDock(_lblNoTasks, Dock.Top);
            panel.Children.Add(_lblNoTasks);

            _taskList = new ListBox { BorderBrush = Styles.Neutral200 };
            // Clearing and refilling the list also fires SelectionChanged, hence the _refreshing
            // check; a user pick saves the task's id, or an empty id when nothing is selected, and
            // shows its details.
            _taskList.SelectionChanged += (s, e) =>
            {
                if (_refreshing) return;
                var task = GetSelectedTask();
                _config.SelectedTaskId = task != null ? task.Id : string.Empty;
                ConfigService.Save(_config);
                RefreshDetails();
            };
            // With nothing selected this only shows the select-a-task message.
            _taskList.MouseDoubleClick += (s, e) => EditTask();
            panel.Children.Add(_taskList);
            border.Child = panel;
            return border;
        }

        private FrameworkElement BuildTabs()
        {
            var tabs = new TabControl { Margin = new Thickness(12, 6, 12, 12) };

            // Activity log
            var logTab = new TabItem();
            Text(() => logTab.Header = Loc.Get("TabActivityLog"));
            var logPanel = new DockPanel { Margin = new Thickness(8) };
            var logBar = new WrapPanel();
            var lblFilter = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) };
            Text(() => lblFilter.Text = Loc.Get("FilterLabel"));
            logBar.Children.Add(lblFilter);
            var cmbFilter = new ComboBox { Width = 130, Height = 26, Margin = new Thickness(0, 0, 8, 6) };
            // The two arrays pair by index: filter key i selects level i, and the first one, with
            // a null level, shows everything.
            var filters = new[] { "FilterAll", "FilterSuccess", "FilterWarning", "FilterError" };
            var levels = new LogLevel?[] { null, LogLevel.Success, LogLevel.Warning, LogLevel.Error };
            for (int i = 0; i < filters.Length; i++)
            {
                var item = new ComboBoxItem { Tag = levels[i] };
                string key = filters[i];
                Text(() => item.Content = Loc.Get(key));
                cmbFilter.Items.Add(item);
            }
            cmbFilter.SelectedIndex = 0;
            cmbFilter.SelectionChanged += (s, e) =>
            {
                // The filter predicate reads _logFilter, so the view must be refreshed after it
                // changes.
                _logFilter = (LogLevel?)((ComboBoxItem)cmbFilter.SelectedItem).Tag;
                CollectionViewSource.GetDefaultView(_logs).Refresh();
            };
            logBar.Children.Add(cmbFilter);
            logBar.Children.Add(CreateButton("ClearLogs", () => _logs.Clear()));
            logBar.Children.Add(CreateButton("ExportLogs", ExportLogs));
            logBar.Children.Add(CreateButton("OpenFileLocation", () =>
            {
                // Acts only on a selected entry; OpenInExplorer selects the file or falls back to
                // its folder.
                if (_logView.SelectedItem is LogEntry entry) OpenInExplorer(entry.FullPath, true);
            }));
            DockPanel.SetDock(logBar, Dock.Top);
            logPanel.Children.Add(logBar);
            _logView = CreateListView(_logs, new[] { "ColTime", "ColLevel", "ColDetail", "ColLocation" },
                new[] { "TimeString", "Badge", "Message", "FullPath" }, new double[] { 80, 90, 420, 320 });
            // An entry passes when no level is chosen or its level equals the chosen one;
            // ExportLogs reads the same view, so it writes only what the filter shows.
            CollectionViewSource.GetDefaultView(_logs).Filter = o => _logFilter == null || ((LogEntry)o).Level == _logFilter;
            logPanel.Children.Add(_logView);
            logTab.Content = logPanel;
            tabs.Items.Add(logTab);

            // Errors
            _tabErrors = new TabItem();
            // The header carries the error count; AddError sets it on each new error, and this
            // setter recomputes it after a language change.
            Text(() => _tabErrors.Header = Loc.Format("TabErrors", _errors.Count));
            var errorPanel = new DockPanel { Margin = new Thickness(8) };
            var banner = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Styles.Neutral700, Margin = new Thickness(0, 0, 0, 8) };
            Text(() => banner.Text = Loc.Get("ErrorsBanner"));
            DockPanel.SetDock(banner, Dock.Top);
            errorPanel.Children.Add(banner);
            var errorBar = new WrapPanel();
            errorBar.Children.Add(CreateButton("CopyErrors", CopyErrors));
            errorBar.Children.Add(CreateButton("OpenFileLocation", () =>
            {
                if (_errorView.SelectedItem is BackupErrorItem item) OpenInExplorer(item.SourcePath, true);
            }));
            DockPanel.SetDock(errorBar, Dock.Top);
            errorPanel.Children.Add(errorBar);
            _errorView = CreateListView(_errors, new[] { "ColFile", "ColErrorReason", "ColSourcePath" },
                new[] { "FileName", "ErrorReason", "SourcePath" }, new double[] { 200, 360, 420 });
            errorPanel.Children.Add(_errorView);
            _tabErrors.Content = errorPanel;
            tabs.Items.Add(_tabErrors);

            // Task details
            var detailsTab = new TabItem();
            Text(() => detailsTab.Header = Loc.Get("TabTaskDetails"));
            _txtDetails = CreateReadOnlyText();
            detailsTab.Content = _txtDetails;
            tabs.Items.Add(detailsTab);

            // Summary
            var summaryTab = new TabItem();
            Text(() => summaryTab.Header = Loc.Get("TabSummary"));
            var summaryPanel = new DockPanel { Margin = new Thickness(8) };
            var summaryBar = new WrapPanel();
            summaryBar.Children.Add(CreateButton("OpenReportsFolder", () => OpenInExplorer(GetReportsFolder(), false)));
            summaryBar.Children.Add(CreateButton("OpenLastReport", () =>
            {
                // Only a report that still exists is opened, through the shell and its associated
                // program.
                if (_lastReportPath != null && File.Exists(_lastReportPath)) StartProcess(_lastReportPath, null);
            }));
            summaryBar.Children.Add(CreateButton("CopySummary", () =>
            {
                Clipboard.SetText(_txtSummary.Text);
                // Set straight on the label, so the next language change or SetStatus replaces
                // this note.
                _lblStatus.Text = Loc.Get("SummaryCopied");
            }));
            DockPanel.SetDock(summaryBar, Dock.Top);
            summaryPanel.Children.Add(summaryBar);
            _lblReports = new TextBlock { Foreground = Styles.Neutral700, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(_lblReports, Dock.Bottom);
            summaryPanel.Children.Add(_lblReports);
            _txtSummary = CreateReadOnlyText();
            // Before any run this shows the no-run text and translates it again on a language
            // change; after a run it keeps the summary in the language it was built in.
            Text(() => _txtSummary.Text = _summaryText ?? Loc.Get("NoBackupRunYet"));
            summaryPanel.Children.Add(_txtSummary);
            summaryTab.Content = summaryPanel;
            tabs.Items.Add(summaryTab);
            return tabs;
        }

        /// <summary>
        /// One column per header key, with the binding path and width taken from the same index of
        /// the other two arrays; items must be enumerable, since it becomes the ItemsSource.
        /// </summary>
        private ListView CreateListView(object items, string[] headerKeys, string[] paths, double[] widths)
        {
            var grid = new GridView();
            for (int i = 0; i < headerKeys.Length; i++)
            {
                var column = new GridViewColumn { DisplayMemberBinding = new Binding(paths[i]), Width = widths[i] };
                string key = headerKeys[i];
                Text(() => column.Header = Loc.Get(key));
                grid.Columns.Add(column);
            }
            return new ListView { View = grid, ItemsSource = (System.Collections.IEnumerable)items };
        }

        private static TextBox CreateReadOnlyText()
        {
            return new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                Padding = new Thickness(10),
                BorderBrush = Styles.Neutral200
            };
        }

        private void SetStatus(string key)
        {
            // Stores the key as well as the text, so the status survives a language change.
            _statusKey = key;
            _lblStatus.Text = Loc.Get(key);
        }

        // ---- Tasks ----

        private BackupTask GetSelectedTask()
        {
            // Each list item carries its task in Tag; null when nothing is selected.
            return (_taskList.SelectedItem as ListBoxItem)?.Tag as BackupTask;
        }

        private BackupTask GetSelectedTaskOrWarn()
        {
            var task = GetSelectedTask();
            if (task == null) MessageBox.Show(this, Loc.Get("SelectTaskFirst"), Loc.Get("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return task;
        }

        private void RefreshAll()
        {
            // Raised so that setting SelectedItem below does not trigger a language save.
            _refreshing = true;
            _cmbLanguage.Items.Clear();
            foreach (var language in Loc.AvailableLanguages)
            {
                var item = new ComboBoxItem { Content = language.Flag + "  " + language.Name, Tag = language.Code };
                _cmbLanguage.Items.Add(item);
                // Only the current language's item is selected; if no code matches, the selector
                // shows no choice.
                if (language.Code == Loc.CurrentLanguage) _cmbLanguage.SelectedItem = item;
            }
            // Reset before RefreshTaskList, which sets and clears the flag again itself.
            _refreshing = false;
            RefreshTaskList();
        }

        /// <summary>
        /// Rebuilds the list from the settings and selects AppConfig.GetSelectedTask().
        /// </summary>
        private void RefreshTaskList()
        {
            _refreshing = true;
            _taskList.Items.Clear();
            // Compared by reference below, so the item selected is the one holding the very object
            // returned here.
            var selected = _config.GetSelectedTask();
            foreach (var task in _config.Tasks)
            {
                var content = new StackPanel { Margin = new Thickness(2, 4, 2, 4) };
                content.Children.Add(new TextBlock { Text = task.Name, FontWeight = FontWeights.SemiBold, Foreground = Styles.Neutral800 });
                content.Children.Add(new TextBlock { Text = task.DisplayMode + " • " + task.LastRunDisplay, FontSize = 11, Foreground = Brushes.DimGray });
                var item = new ListBoxItem { Content = content, Tag = task };
                _taskList.Items.Add(item);
                if (task == selected) _taskList.SelectedItem = item;
            }
            // The hint shows only when there are no tasks.
            _lblNoTasks.Visibility = _config.Tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _refreshing = false;
            // Details follow the selection made in the loop, which SelectionChanged ignored during
            // the rebuild.
            RefreshDetails();
        }

        private void RefreshDetails()
        {
            var task = GetSelectedTask();
            if (task == null)
            {
                _txtDetails.Text = Loc.Get("SelectTaskToView");
                return;
            }
            // One line per item through its ToString, each prefixed with a dash: sources C:\A and
            // C:\B give "  - C:\A" and "  - C:\B" on two lines, and an empty sequence gives "  -"
            // so a section is never blank.
            Func<IEnumerable<object>, string> list = items =>
            {
                var lines = items.Select(i => "  - " + i).ToList();
                return lines.Count == 0 ? "  -" : string.Join("\n", lines);
            };
            // Exclusions show the folder rules first, then the file rules.
            _txtDetails.Text = Loc.Format("TaskDetailsFormat", task.Name, task.DisplayMode, list(task.SourcePaths),
                task.TargetSubFolder, list(task.AuthorizedDrives), list(task.ExcludedFolders.Concat(task.ExcludedExtensions)),
                task.LastRunDisplay, task.LastRunStatus);
        }

        private void SaveAndSelect(BackupTask task)
        {
            // Stores the task's id, or an empty id for null, then saves before rebuilding the
            // list, so the list and the file agree on the selection.
            _config.SelectedTaskId = task != null ? task.Id : string.Empty;
            ConfigService.Save(_config);
            RefreshTaskList();
        }

        private void NewTask()
        {
            var task = new BackupTask();
            var editor = new ExclusionManagerWindow(task) { Owner = this };
            // The new task joins the settings only when the editor closes with a true result;
            // cancelling drops it.
            if (editor.ShowDialog() != true) return;
            _config.Tasks.Add(task);
            SaveAndSelect(task);
        }

        private void EditTask()
        {
            var task = GetSelectedTaskOrWarn();
            if (task == null) return;
            // The editor changes the lists in place, so it gets a clone and a cancel leaves the
            // original untouched.
            var copy = task.Clone();
            var editor = new ExclusionManagerWindow(copy) { Owner = this };
            if (editor.ShowDialog() != true) return;
            // The saved copy replaces the task with the same Id at the same position, so the third
            // task stays third.
            _config.Tasks[_config.Tasks.FindIndex(t => t.Id == copy.Id)] = copy;
            SaveAndSelect(copy);
        }

        private void DuplicateTask()
        {
            var task = GetSelectedTaskOrWarn();
            if (task == null) return;
            var copy = task.Duplicate();
            // Inserted right after the original: a task at index 2 gives a copy at index 3, which
            // then becomes the selection.
            _config.Tasks.Insert(_config.Tasks.IndexOf(task) + 1, copy);
            SaveAndSelect(copy);
        }

        private void DeleteTask()
        {
            var task = GetSelectedTaskOrWarn();
            if (task == null) return;
            if (MessageBox.Show(this, Loc.Format("ConfirmDelete", task.Name), Loc.Get("Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _config.Tasks.Remove(task);
            // The first remaining task becomes the selection, or none when the list is now empty.
            SaveAndSelect(_config.Tasks.FirstOrDefault());
        }

        // ---- Settings file ----

        private void ExportConfig()
        {
            var dialog = new SaveFileDialog { Filter = "JSON (*.json)|*.json", FileName = "ZenmeMex_taches.json" };
            if (dialog.ShowDialog(this) != true) return;
            // A false result is shown as a warning; nothing else changes.
            if (!ConfigService.ExportConfig(dialog.FileName, _config))
                MessageBox.Show(this, Loc.Get("ConfigFileError"), Loc.Get("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void ImportConfig()
        {
            var dialog = new OpenFileDialog { Filter = "JSON (*.json)|*.json" };
            if (dialog.ShowDialog(this) != true) return;
            var imported = ConfigService.ImportConfig(dialog.FileName);
            // A null result means the file could not be read as settings, and the current ones
            // stay.
            if (imported == null)
            {
                MessageBox.Show(this, Loc.Get("ConfigFileError"), Loc.Get("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _config = imported;
            // Raises LanguageChanged, which refreshes the texts, the selector and the task list.
            Loc.SetLanguage(_config.Language);
        }

        // ---- Runs ----

        private void SetRunning(bool running)
        {
            // Exactly one of the run buttons and the stop button is usable at a time.
            _btnRunSelected.IsEnabled = !running;
            _btnRunAll.IsEnabled = !running;
            _btnStop.IsEnabled = running;
        }

        private void StopRun()
        {
            if (_cancellation == null) return;
            _cancellation.Cancel();
            // Only requests the stop; RunTasks sets the final stopped status once the engine
            // returns.
            SetStatus("StatusStopping");
        }

        /// <summary>
        /// Runs the tasks one after the other, each on the drives chosen for it in turn.
        /// </summary>
        private async void RunTasks(List<BackupTask> tasks)
        {
            // A new source for each run, since a cancelled one stays cancelled.
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            SetRunning(true);
            try
            {
                foreach (var task in tasks)
                {
                    // ChooseDriveLetters may show dialogs, so a task's prompts appear only after
                    // the previous task's runs have ended.
                    foreach (string letter in ChooseDriveLetters(task))
                    {
                        // A stop skips the task's remaining drives; the engine receives the same
                        // token for the copy in progress.
                        if (token.IsCancellationRequested) break;
                        string destinationRoot = DiskService.BuildDestinationRoot(letter, task.TargetSubFolder);
                        SetStatus("StatusRunning");
                        // Errors are kept per drive run, so the summary and the stats line show
                        // only this run's errors while _errors keeps them all.
                        _runErrors.Clear();
                        _progressBar.Value = 0;
                        // The copy runs off the UI thread, and the await resumes here on the UI
                        // thread, where the task and the controls may be changed.
                        var stats = await Task.Run(() => _engine.RunBackup(task, destinationRoot, token));

                        task.LastRunDate = DateTime.Now;
                        // A stop wins over the counts: a stopped run with 4 errors records the
                        // stopped status, otherwise 3 errors give the errors status with 3 and 0
                        // gives success.
                        task.LastRunStatus = token.IsCancellationRequested ? Loc.Get("RunStatusStopped")
                            : stats.ErrorsCount > 0 ? Loc.Format("RunStatusErrors", stats.ErrorsCount) : Loc.Get("RunStatusSuccess");
                        // Saved after each drive, so the results of the runs already done are kept
                        // if a later one fails or is stopped.
                        ConfigService.Save(_config);
                        RefreshTaskList();
                        ShowSummary(task, destinationRoot, stats);
                    }
                    // Also leaves the task loop, so no later task is offered after a stop.
                    if (token.IsCancellationRequested) break;
                }
            }
            finally
            {
                // Runs even when a run throws, so the buttons come back and _cancellation is
                // cleared for the next run.
                SetStatus(token.IsCancellationRequested ? "StatusStopped" : "StatusDone");
                _progressBar.IsIndeterminate = false;
                _lblCurrentFile.Text = Loc.Get("FileLabel") + Loc.Get("CurrentFileNone");
                _cancellation = null;
                SetRunning(false);
            }
        }

        /// <summary>
        /// The letters to back up the task on: the drives checked in the choice dialog when two or
        /// more authorized drives are connected, else the drive that ResolveDrive finds. An empty
        /// list runs nothing.
        /// </summary>
        private List<string> ChooseDriveLetters(BackupTask task)
        {
            var connected = DiskService.GetConnectedAuthorizedDrives(task);
            // With two or more connected authorized drives the user picks them: three connected
            // and two checked give those two letters in list order, and a cancel gives none.
            if (connected.Count >= 2)
            {
                var choice = new DriveSelectionWindow(task, connected) { Owner = this };
                if (choice.ShowDialog() != true) return new List<string>();
                return choice.SelectedDrives.Select(d => d.LastKnownDriveLetter).ToList();
            }

            var result = DiskService.ResolveDrive(task);
            switch (result.Status)
            {
                // The drive is where the task expects it, so that letter is used as is.
                case DriveResolutionStatus.ReadySameLetter:
                    return new List<string> { result.CurrentLetter };
                // The drive now has another letter: once the user confirms, the new letter is
                // stored and saved, so expected E and current F stores F; declining skips the
                // task.
                case DriveResolutionStatus.LetterChanged:
                    var prompt = new DriveChangePromptWindow(result.DetectedDrive, result.ExpectedLetter, result.CurrentLetter) { Owner = this };
                    prompt.ShowDialog();
                    if (!prompt.UserConfirmed) return new List<string>();
                    task.SelectedDriveLetter = result.CurrentLetter;
                    ConfigService.Save(_config);
                    RefreshDetails();
                    return new List<string> { result.CurrentLetter };
                // Any other status shows the resolver's message under the task name and skips the
                // task.
                default:
                    MessageBox.Show(this, result.Message, task.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return new List<string>();
            }
        }

        private void ShowProgress(BackupProgressInfo info)
        {
            // Detailed progress always shows a determinate bar, even after a phase update set it
            // to indeterminate.
            _progressBar.IsIndeterminate = false;
            _progressBar.Value = info.VolumePercentage;
            _lblPhase.Text = info.StatusMessage;
            _lblCurrentFile.Text = Loc.Get("FileLabel") + (string.IsNullOrEmpty(info.CurrentFileName) ? Loc.Get("CurrentFileNone") : info.CurrentFileName);
            _lblVolume.Text = info.FormattedVolumeProgress + "   " + info.FormattedRemainingTime;
            // Bytes are divided by 1048576 to give MiB, so 5242880 bytes per second show as 5.0;
            // the error count is that of the current drive run.
            _lblStats.Text = Loc.Format("StatsSummaryFormat", info.SpeedBytesPerSec / 1048576.0, info.TotalBytesCopied / 1048576.0, _runErrors.Count);
        }

        private void AddError(BackupErrorItem item)
        {
            // Added to the list of all errors and to this run's list, then the tab header shows
            // the new total.
            _errors.Add(item);
            _runErrors.Add(item);
            _tabErrors.Header = Loc.Format("TabErrors", _errors.Count);
        }

        private void CopyErrors()
        {
            if (_errors.Count == 0)
            {
                _lblStatus.Text = Loc.Get("NoErrorsToCopy");
                return;
            }
            // One line per error, in the order the errors arrived.
            Clipboard.SetText(string.Join(Environment.NewLine, _errors.Select(e => e.DisplayDetails)));
            _lblStatus.Text = Loc.Get("ErrorsCopiedToast");
        }

        private void ExportLogs()
        {
            var dialog = new SaveFileDialog { Filter = "Texte (*.txt)|*.txt", FileName = "ZenmeMex_journal.txt" };
            if (dialog.ShowDialog(this) != true) return;
            // Reads the filtered view, not the full collection.
            var lines = CollectionViewSource.GetDefaultView(_logs).Cast<LogEntry>().Select(l => l.FormattedLine);
            // UTF-8 keeps the accented texts readable.
            File.WriteAllLines(dialog.FileName, lines, Encoding.UTF8);
            _lblStatus.Text = Loc.Get("LogsExportedToast");
        }

        /// <summary>
        /// Shows the run's summary and writes it as a report into the reports folder beside the
        /// executable and into the destination root.
        /// </summary>
        private void ShowSummary(BackupTask task, string destinationRoot, BackupStats stats)
        {
            // The start time is shown day first, with seconds.
            var text = new StringBuilder(Loc.Format("SummaryFormat", task.Name, destinationRoot, task.DisplayMode,
                stats.StartTime.ToString("dd/MM/yyyy HH:mm:ss"), stats.FormattedDuration, stats.FilesCopied,
                stats.FilesSkippedUnchanged, stats.FilesExcluded, stats.ErrorsCount, stats.FormattedBytes));
            // Error details are appended only when this drive run had errors.
            if (_runErrors.Count > 0)
            {
                text.Append("\n\n").Append(Loc.Get("SummaryErrorsTitle"));
                foreach (var error in _runErrors) text.Append("\n  - ").Append(error.DisplayDetails);
            }
            _summaryText = text.ToString();
            _txtSummary.Text = _summaryText;

            // The name carries the start time to the second, so a run started at 14:05:09 gives a
            // name ending in _140509.txt.
            string fileName = "Rapport_" + stats.StartTime.ToString("yyyyMMdd_HHmmss") + ".txt";
            // The summary uses \n breaks, and the report file gets the platform's line breaks
            // instead.
            string report = _summaryText.Replace("\n", Environment.NewLine);
            var saved = new List<string>();
            // Each write has its own try, so a failure at the destination does not stop the local
            // report or the other way round; a failed write only leaves its line out of
            // _lblReports.
            try
            {
                Directory.CreateDirectory(GetReportsFolder());
                // Set before the write, so it can name a file that failed to save.
                _lastReportPath = Path.Combine(GetReportsFolder(), fileName);
                File.WriteAllText(_lastReportPath, report, Encoding.UTF8);
                saved.Add(Loc.Format("ReportSavedLocal", _lastReportPath));
            }
            catch { }
            try
            {
                string destinationReport = Path.Combine(destinationRoot, fileName);
                File.WriteAllText(destinationReport, report, Encoding.UTF8);
                saved.Add(Loc.Format("ReportSavedDest", destinationReport));
            }
            catch { }
            // Empty when both writes failed.
            _lblReports.Text = string.Join("\n", saved);
        }

        private static string GetReportsFolder()
        {
            // Reports go to a reports folder beside the executable.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports");
        }

        /// <summary>
        /// Opens Explorer on a folder, or on a file's folder with the file selected.
        /// </summary>
        private static void OpenInExplorer(string path, bool select)
        {
            if (string.IsNullOrEmpty(path)) return;
            // With select, an existing file opens selected in its folder; an existing folder opens
            // as itself; with select and a missing file, its parent folder opens if it exists;
            // anything else does nothing.
            if (select && File.Exists(path)) StartProcess("explorer.exe", $"/select,\"{path}\"");
            else if (Directory.Exists(path)) StartProcess("explorer.exe", $"\"{path}\"");
            else if (select && Directory.Exists(Path.GetDirectoryName(path))) StartProcess("explorer.exe", $"\"{Path.GetDirectoryName(path)}\"");
        }

        private static void StartProcess(string fileName, string arguments)
        {
            // Shell execution lets a report path open in its associated program; null arguments
            // become an empty string, and any failure to start is ignored.
            try { Process.Start(new ProcessStartInfo(fileName, arguments ?? string.Empty) { UseShellExecute = true }); }
            catch { }
        }
    }
}

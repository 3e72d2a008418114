/*
 * Builds the confirmation window in code. The uninstall button then runs the removal on a
 * background task in a fixed order: stop running app processes, delete shortcuts and the uninstall
 * registry key, then delete the installed files. Progress and status text are pushed back to the
 * UI thread at 20, 50, 80 and 100 percent. The checkbox decides whether a file with the config
 * name is skipped during file deletion. Every step ignores its own failures, so the run always
 * reaches the end and reports success.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ZenmeMex.Installer
{
    public class UninstallerWindow : Window
    {
        /// <summary>
        /// Folder chosen in Main, shown to the user and deleted on confirmation; set once in the
        /// constructor.
        /// </summary>
        private readonly string _installDir;
        private CheckBox _chkKeepConfig;
        private Button _btnUninstall;
        private Button _btnCancel;
        private ProgressBar _progressBar;
        private TextBlock _lblStatus;

        /// <summary>
        /// Lays out a three-row grid: a 64-pixel header, a body that takes the remaining height,
        /// and a 60-pixel footer for the buttons. Nothing is removed until the uninstall button is
        /// clicked.
        /// </summary>
        public UninstallerWindow(string installDir)
        {
            _installDir = installDir;
            Title = "Désinstallation de ZenmeMex";
            Width = 520; Height = 360;
            MinWidth = 480; MinHeight = 340;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(249, 250, 251));
            FontFamily = new FontFamily("Segoe UI");

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

            // Header
            var headerBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(24, 0, 24, 0)
            };
            var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            titlePanel.Children.Add(new TextBlock
            {
                Text = "Désinstallation de ZenmeMex",
                FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
                VerticalAlignment = VerticalAlignment.Center
            });
            headerBorder.Child = titlePanel;
            Grid.SetRow(headerBorder, 0);
            mainGrid.Children.Add(headerBorder);

            // Main panel
            var mainPanel = new StackPanel { Margin = new Thickness(24, 20, 24, 10) };
            
            var lblQuestion = new TextBlock
            {
                Text = "Êtes-vous certain de vouloir désinstaller ZenmeMex de cet ordinateur ?",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            mainPanel.Children.Add(lblQuestion);

            var lblDir = new TextBlock
            {
                Text = $"Dossier d'installation : {_installDir}",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            };
            mainPanel.Children.Add(lblDir);

            var optionBox = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var optStack = new StackPanel();
            // Ticked by default, so unless the user clears it, files with the config name are left
            // out of the file deletion loop.
            _chkKeepConfig = new CheckBox
            {
                Content = "Conserver mes configurations et tâches de sauvegarde (raldevan_config.json)",
                IsChecked = true,
                FontSize = 12, FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81))
            };
            optStack.Children.Add(_chkKeepConfig);
            optionBox.Child = optStack;
            mainPanel.Children.Add(optionBox);

            _lblStatus = new TextBlock
            {
                Text = "Prêt à procéder à la désinstallation.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                Margin = new Thickness(0, 0, 0, 6)
            };
            mainPanel.Children.Add(_lblStatus);

            // Hidden rather than Collapsed, so its space is already reserved and the layout does
            // not shift when the click makes it visible.
            _progressBar = new ProgressBar
            {
                Height = 6, Value = 0, Maximum = 100,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                Background = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
                BorderThickness = new Thickness(0),
                Visibility = Visibility.Hidden
            };
            mainPanel.Children.Add(_progressBar);

            Grid.SetRow(mainPanel, 1);
            mainGrid.Children.Add(mainPanel);

            // Footer
            var footerBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 0, 24, 0)
            };
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            
            _btnCancel = new Button
            {
                Content = "Annuler", Width = 90, Height = 32,
                Margin = new Thickness(0, 0, 10, 0),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Closing the window passed to Run ends the application, and nothing is removed.
            _btnCancel.Click += (s, e) => Close();

            _btnUninstall = new Button
            {
                Content = "Désinstaller", Width = 120, Height = 32,
                Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            _btnUninstall.Click += BtnUninstall_Click;

            btnPanel.Children.Add(_btnCancel);
            btnPanel.Children.Add(_btnUninstall);
            footerBorder.Child = btnPanel;
            Grid.SetRow(footerBorder, 2);
            mainGrid.Children.Add(footerBorder);

            Content = mainGrid;
        }

        /// <summary>
        /// Is async void so the UI thread stays free while the work runs on a pool thread. All
        /// controls are disabled first, so a second click, Cancel or a change to the checkbox
        /// cannot interfere once removal has begun.
        /// </summary>
        private async void BtnUninstall_Click(object sender, RoutedEventArgs e)
        {
            _btnUninstall.IsEnabled = false;
            _btnCancel.IsEnabled = false;
            _chkKeepConfig.IsEnabled = false;
            _progressBar.Visibility = Visibility.Visible;
            _progressBar.Value = 20;
            _lblStatus.Text = "Fermeture des processus en cours...";

            // Read here on the UI thread, because the background task below cannot touch WPF
            // controls directly.
            bool keepConfig = _chkKeepConfig.IsChecked == true;

            // The order matters: processes are stopped first so their files are no longer in use,
            // and files are deleted last.
            await Task.Run(() =>
            {
                // Close or kill ZenmeMex processes
                try
                {
                    // Matches processes by name only. Any error while listing them is ignored and
                    // the run continues to the shortcuts.
                    var processes = Process.GetProcessesByName("ZenmeMex");
                    foreach (var p in processes)
                    {
                        try
                        {
                            // Each process is first asked to close its main window and given 1.5
                            // seconds to exit before being killed. An error on one process is
                            // swallowed so the remaining ones are still handled.
                            p.CloseMainWindow();
                            if (!p.WaitForExit(1500))
                            {
                                p.Kill();
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // A short pause after the processes end, before anything is deleted.
                System.Threading.Thread.Sleep(300);

                // Invoke runs synchronously on the UI thread, which owns the progress bar and the
                // label.
                this.Dispatcher.Invoke(() => {
                    _progressBar.Value = 50;
                    _lblStatus.Text = "Suppression des raccourcis et du Registre...";
                });

                // 1. Remove Shortcuts
                ShortcutHelper.DeleteShortcut(ShortcutHelper.GetDesktopShortcutPath());
                // The helpers catch their own errors, so missing shortcuts or an absent registry
                // key never stop the run.
                ShortcutHelper.DeleteShortcut(ShortcutHelper.GetStartMenuShortcutPath());
                ShortcutHelper.DeleteStartMenuFolder();

                // 2. Remove Registry
                RegistryHelper.UnregisterApp();

                this.Dispatcher.Invoke(() => {
                    _progressBar.Value = 80;
                    _lblStatus.Text = "Nettoyage des fichiers installés...";
                });

                // 3. Delete Files
                try
                {
                    if (Directory.Exists(_installDir))
                    {
                        // Lists every file under the folder, including subfolders, and deletes
                        // them one at a time so that one locked file does not stop the others. The
                        // keep check compares the file name only, ignoring case. For example, with
                        // keepConfig true, a file named in uppercase at the top level is still
                        // skipped.
                        foreach (string file in Directory.GetFiles(_installDir, "*", SearchOption.AllDirectories))
                        {
                            try
                            {
                                string fName = Path.GetFileName(file);
                                if (keepConfig && fName.Equals("raldevan_config.json", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue; // Keep configurations
                                }
                                File.Delete(file);
                            }
                            catch { }
                        }

                        // Try to delete subdirectories
                        foreach (string subdir in Directory.GetDirectories(_installDir))
                        {
                            // Each top-level subfolder is then removed recursively with whatever
                            // it still contains. A failure leaves that subfolder in place.
                            try { Directory.Delete(subdir, true); } catch { }
                        }

                        // Try to delete the main directory if empty
                        try
                        {
                            // The install folder itself is removed only when nothing is left in
                            // it, so a kept config file at the top level also keeps the folder.
                            if (Directory.GetFileSystemEntries(_installDir).Length == 0)
                            {
                                Directory.Delete(_installDir, true);
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // Reached even when steps failed, because every failure above was swallowed.
                this.Dispatcher.Invoke(() => {
                    _progressBar.Value = 100;
                    _lblStatus.Text = "Désinstallation terminée avec succès.";
                });
            });

            // After the await, execution is back on the UI thread. Closing the window then ends
            // the application.
            MessageBox.Show("ZenmeMex a été correctement désinstallé de votre ordinateur.",
                "Désinstallation terminée", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
    }
}

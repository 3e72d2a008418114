/*
 * Built in code: asks on which of a task's connected authorized drives to run the backup, when
 * there are two or more. One checkbox per drive, all checked at first, with a tag beside the drive
 * whose serial is the task's selected one. The start button counts the checked drives and is
 * disabled at zero; it closes the dialog with a true result and SelectedDrives holds the checked
 * drives in list order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZenmeMex.Models;
using ZenmeMex.Services;

namespace ZenmeMex.UI
{
    /// <summary>
    /// A modal dialog whose result matters only after ShowDialog returns true; the caller then
    /// reads SelectedDrives, as ChooseDriveLetters in the main window does.
    /// </summary>
    public class DriveSelectionWindow : Window
    {
        private readonly List<CheckBox> _checkBoxes = new List<CheckBox>();
        private readonly Button _btnStart;

        public List<TargetDriveInfo> SelectedDrives
        {
            // Built fresh on each read from the checkboxes, each of which carries its drive in
            // Tag, so the order is that of the list passed in: with drives A, B and C and B
            // unchecked it returns A then C.
            get { return _checkBoxes.Where(c => c.IsChecked == true).Select(c => (TargetDriveInfo)c.Tag).ToList(); }
        }

        public DriveSelectionWindow(BackupTask task, List<TargetDriveInfo> drives)
        {
            Title = Loc.Get("MultipleDrivesHeader");
            Width = 600;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(248, 249, 250));
            FontFamily = new FontFamily("Segoe UI");

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = Loc.Get("MultipleDrivesHeader"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = Styles.Neutral800,
                Margin = new Thickness(0, 0, 0, 8)
            });
            panel.Children.Add(new TextBlock
            {
                Text = Loc.Format("MultipleDrivesMsg", task.Name, drives.Count),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Styles.Neutral700,
                Margin = new Thickness(0, 0, 0, 10)
            });

            var list = new Border
            {
                Background = Brushes.White,
                BorderBrush = Styles.Neutral200,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 8)
            };
            var listPanel = new StackPanel();
            foreach (var drive in drives)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
                // Every drive starts checked, so pressing start at once backs up on all the
                // connected drives.
                var check = new CheckBox { Content = drive.DisplayName, IsChecked = true, Tag = drive, VerticalAlignment = VerticalAlignment.Center };
                // Attached after IsChecked is set in the initializer, so building the rows fires
                // no handler while _btnStart is still unassigned; the select-all and deselect-all
                // buttons also reach UpdateStartButton through these two events.
                check.Checked += (s, e) => UpdateStartButton();
                check.Unchecked += (s, e) => UpdateStartButton();
                _checkBoxes.Add(check);
                row.Children.Add(check);
                // Serials compare ignoring letter case, and only a row whose serial equals the
                // task's selected serial gets the primary tag.
                if (drive.VolumeSerialNumber.Equals(task.SelectedDriveSerial ?? string.Empty, System.StringComparison.OrdinalIgnoreCase))
                {
                    row.Children.Add(new TextBlock { Text = "  [" + Loc.Get("TagPrimaryDrive") + "]", Foreground = Styles.GreenPrimary, FontWeight = FontWeights.SemiBold });
                }
                listPanel.Children.Add(row);
            }
            list.Child = listPanel;
            panel.Children.Add(list);

            var selectPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var btnAll = Styles.CreateSecondaryButton(Loc.Get("BtnSelectAll"));
            btnAll.Margin = new Thickness(0, 0, 8, 0);
            btnAll.Click += (s, e) => _checkBoxes.ForEach(c => c.IsChecked = true);
            var btnNone = Styles.CreateSecondaryButton(Loc.Get("BtnDeselectAll"));
            btnNone.Click += (s, e) => _checkBoxes.ForEach(c => c.IsChecked = false);
            selectPanel.Children.Add(btnAll);
            selectPanel.Children.Add(btnNone);
            panel.Children.Add(selectPanel);

            panel.Children.Add(new TextBlock
            {
                Text = Loc.Get("MultipleDrivesLegend"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 10, 0, 14)
            });

            // The start button is created with an empty label because UpdateStartButton fills it
            // with the checked count; the out parameter is what lets that method reach the button
            // later.
            panel.Children.Add(Styles.CreateDialogActions(this, string.Empty, (s, e) => DialogResult = true, out _btnStart));

            // Must follow the line above, which assigns _btnStart; with three drives this sets the
            // label for a count of 3 and enables the button.
            UpdateStartButton();
            Content = panel;
        }

        private void UpdateStartButton()
        {
            // Recounted on every toggle: three drives with two unchecked give 1 and an enabled
            // button, all unchecked give 0 and a disabled one, so start can't close the dialog
            // with an empty choice.
            int count = _checkBoxes.Count(c => c.IsChecked == true);
            _btnStart.Content = Loc.Format("BtnStartMultiBackup", count);
            _btnStart.IsEnabled = count > 0;
        }
    }
}

/*
 * Builds, entirely in code, a fixed-size dialog that shows a detected drive's label, serial number
 * and old and new letters, then asks whether to continue on the new letter. The constructor lays
 * out a three-row grid with a header, a details panel and a footer holding two buttons.
 * CreateDetailRow supplies each aligned label and value line of the details box. The result is
 * exposed through UserConfirmed, which only the confirm button sets to true before closing the
 * window. The value is final only once the window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZenmeMex.Models;
using ZenmeMex.Services;

namespace ZenmeMex.UI
{
    public class DriveChangePromptWindow : Window
    {
        /// <summary>
        /// Closing through the title bar or with the cancel button leaves this false, so anything
        /// other than an explicit confirmation counts as a refusal.
        /// </summary>
        public bool UserConfirmed { get; private set; }

        public DriveChangePromptWindow(TargetDriveInfo detectedDrive, string expectedLetter, string newLetter)
        {
            UserConfirmed = false;
            Title = Loc.Get("AppTitle");
            Width = 560;
            Height = 360;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(248, 249, 250));
            FontFamily = new FontFamily("Segoe UI");

            var rootGrid = new Grid();
            // The header and footer rows are fixed at 60 pixels. The star row takes whatever
            // height the fixed 360-pixel window leaves, so the details must fit in that space
            // because the window cannot be resized.
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

            var titleBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(240, 244, 250)),
                BorderBrush = Styles.Neutral200,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 12, 20, 12)
            };
            var lblTitle = new TextBlock
            {
                Text = Loc.Get("DriveDriftTitle"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Foreground = Styles.Neutral800,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleBorder.Child = lblTitle;
            Grid.SetRow(titleBorder, 0);
            rootGrid.Children.Add(titleBorder);

            var details = new StackPanel { Margin = new Thickness(24, 18, 24, 10) };

            var mainMsg = new TextBlock
            {
                Text = Loc.Get("DriveDriftMsg"),
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Foreground = Styles.Neutral800,
                Margin = new Thickness(0, 0, 0, 12)
            };
            details.Children.Add(mainMsg);

            var identityBox = new Border
            {
                Background = Brushes.White,
                BorderBrush = Styles.Neutral200,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(14)
            };
            var identityPanel = new StackPanel();
            // A null or empty volume label falls back to a fixed placeholder, so the label row is
            // never blank.
            var detectedLabel = string.IsNullOrEmpty(detectedDrive.VolumeLabel) ? "(Sans nom)" : detectedDrive.VolumeLabel;
            identityPanel.Children.Add(CreateDetailRow(Loc.Get("DriveLabelCol"), detectedLabel));
            identityPanel.Children.Add(CreateDetailRow(Loc.Get("DriveSerialCol"), detectedDrive.VolumeSerialNumber));
            // The old letter is dimmed and the new letter is bold and green, so the letter the
            // backup will use stands out.
            identityPanel.Children.Add(CreateDetailRow(Loc.Get("DriveOldLetterCol"), expectedLetter, Brushes.DimGray));
            identityPanel.Children.Add(CreateDetailRow(Loc.Get("DriveNewLetterCol"), newLetter, Styles.GreenPrimary, true));
            identityBox.Child = identityPanel;
            details.Children.Add(identityBox);

            var questionText = new TextBlock
            {
                Text = Loc.Format("DriveDriftConfirmQuestion", newLetter),
                FontSize = 12,
                Foreground = Styles.Neutral700,
                Margin = new Thickness(0, 14, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            details.Children.Add(questionText);
            Grid.SetRow(details, 1);
            rootGrid.Children.Add(details);

            var footerBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(240, 242, 245)),
                BorderBrush = Styles.Neutral200,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(20, 10, 20, 10)
            };
            var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

            // Cancel is added to the right-aligned panel before confirm, which places confirm at
            // the far right.
            var cancelButton = Styles.CreateSecondaryButton(Loc.Get("CancelBackup"));
            cancelButton.Width = 150;
            cancelButton.Height = 32;
            cancelButton.Margin = new Thickness(0, 0, 10, 0);
            cancelButton.Click += (s, e) =>
            {
                // The flag is reset explicitly so a cancel always reports false, whatever state
                // the window was in.
                UserConfirmed = false;
                this.Close();
            };

            // The button text also includes the new letter, so the user sees which letter they are
            // accepting.
            var confirmButton = Styles.CreateSoberButton(Loc.Format("ConfirmOnLetter", newLetter), Styles.GreenPrimary, Styles.GreenHover, Brushes.White, true);
            confirmButton.Width = 170;
            confirmButton.Height = 32;
            confirmButton.Click += (s, e) =>
            {
                // The flag is set before Close so the result is already in place when the window's
                // closing is observed.
                UserConfirmed = true;
                this.Close();
            };

            actionsPanel.Children.Add(cancelButton);
            actionsPanel.Children.Add(confirmButton);
            footerBorder.Child = actionsPanel;
            Grid.SetRow(footerBorder, 2);
            rootGrid.Children.Add(footerBorder);

            Content = rootGrid;
        }

        /// <summary>
        /// Each row uses a fixed 160-pixel title column, which keeps the values aligned from row to
        /// row. A null valueBrush falls back to near-black text, and isBold is set only for the
        /// new-letter row.
        /// </summary>
        private UIElement CreateDetailRow(string title, string value, Brush valueBrush = null, bool isBold = false)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lblTitle = new TextBlock
            {
                Text = title,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100))
            };

            var lblVal = new TextBlock
            {
                Text = value,
                FontSize = 12,
                Foreground = valueBrush ?? new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                FontWeight = isBold ? FontWeights.Bold : FontWeights.Normal
            };

            Grid.SetColumn(lblTitle, 0);
            Grid.SetColumn(lblVal, 1);
            grid.Children.Add(lblTitle);
            grid.Children.Add(lblVal);

            return grid;
        }
    }
}

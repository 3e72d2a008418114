/*
 * Built in code: a small dialog that edits one text, a source path or an exclusion rule. Ask shows
 * it and returns the edited text, or null when the user cancels or leaves it empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZenmeMex.Services;

namespace ZenmeMex.UI
{
    public class EditItemWindow : Window
    {
        private readonly TextBox _txtValue;

        private EditItemWindow(string value)
        {
            Title = Loc.Get("EditItemTitle");
            Width = 520;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(248, 249, 250));
            FontFamily = new FontFamily("Segoe UI");

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = Loc.Get("EditItemLabel"), Foreground = Styles.Neutral700, Margin = new Thickness(0, 0, 0, 6) });
            _txtValue = new TextBox { Text = value, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(_txtValue);

            var actions = Styles.CreateDialogActions(this, Loc.Get("Save"), (s, e) => DialogResult = true, out _);
            actions.Margin = new Thickness(0, 16, 0, 0);
            panel.Children.Add(actions);
            Content = panel;
            Loaded += (s, e) => { _txtValue.Focus(); _txtValue.SelectAll(); };
        }

        public static string Ask(Window owner, string value)
        {
            var dialog = new EditItemWindow(value) { Owner = owner };
            if (dialog.ShowDialog() != true) return null;
            string edited = dialog._txtValue.Text.Trim();
            return edited.Length == 0 ? null : edited;
        }
    }
}

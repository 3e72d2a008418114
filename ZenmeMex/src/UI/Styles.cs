/*
 * Shared colours and button factories for the windows built in code. The brushes are frozen, so
 * every window can share them. A sober button is flat: its background changes to the hover colour
 * while the pointer is over it and back when the pointer leaves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenmeMex.Services;

namespace ZenmeMex.UI
{
    public static class Styles
    {
        public static readonly Brush Neutral200 = Frozen(229, 231, 235);
        public static readonly Brush Neutral700 = Frozen(55, 65, 81);
        public static readonly Brush Neutral800 = Frozen(31, 41, 55);
        public static readonly Brush GreenPrimary = Frozen(22, 163, 74);
        public static readonly Brush GreenHover = Frozen(21, 128, 61);
        private static readonly Brush Neutral100 = Frozen(243, 244, 246);
        private static readonly Brush Neutral300 = Frozen(209, 213, 219);

        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A white button with a grey border and dark text, for the secondary action of a dialog.
        /// </summary>
        public static Button CreateSecondaryButton(string text)
        {
            var button = CreateSoberButton(text, Brushes.White, Neutral100, Neutral700, false);
            button.BorderBrush = Neutral300;
            button.BorderThickness = new Thickness(1);
            return button;
        }

        /// <summary>
        /// The right-aligned footer of the task editor and the small dialogs: Cancel closes the
        /// dialog with a false result, and the green primary button beside it runs its action.
        /// </summary>
        public static StackPanel CreateDialogActions(Window dialog, string primaryText, RoutedEventHandler primary, out Button primaryButton)
        {
            var cancel = CreateSecondaryButton(Loc.Get("Cancel"));
            cancel.Height = 32;
            cancel.Margin = new Thickness(0, 0, 10, 0);
            cancel.Click += (s, e) => dialog.DialogResult = false;
            primaryButton = CreateSoberButton(primaryText, GreenPrimary, GreenHover, Brushes.White, true);
            primaryButton.Height = 32;
            primaryButton.Click += primary;
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(cancel);
            actions.Children.Add(primaryButton);
            return actions;
        }

        /// <summary>
        /// The template is a single border whose background the mouse handlers swap, because the
        /// default WPF button chrome would paint its own hover colour over the one given here.
        /// </summary>
        public static Button CreateSoberButton(string text, Brush background, Brush hover, Brush foreground, bool bold)
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.PaddingProperty, new Thickness(12, 4, 12, 4));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            // A disabled button is dimmed, since the template has no chrome of its own to grey out.
            template.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.5) } });
            var button = new Button
            {
                Content = text,
                Background = background,
                Foreground = foreground,
                BorderThickness = new Thickness(0),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Cursor = Cursors.Hand,
                Template = template
            };
            button.MouseEnter += (s, e) => button.Background = hover;
            button.MouseLeave += (s, e) => button.Background = background;
            return button;
        }
    }
}

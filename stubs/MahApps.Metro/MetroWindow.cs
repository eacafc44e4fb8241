// Stand-in for the MahApps.Metro library: a window that shows its WindowCommands above its content
// and can dim that content with an overlay.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        private const string OverlayName = "PART_Overlay";

        public static readonly DependencyProperty WindowCommandsProperty =
            DependencyProperty.Register("WindowCommands", typeof(WindowCommands), typeof(MetroWindow));

        public WindowCommands WindowCommands
        {
            get { return (WindowCommands)GetValue(WindowCommandsProperty); }
            set { SetValue(WindowCommandsProperty, value); }
        }

        public MetroWindow()
        {
            FrameworkElementFactory commands = new FrameworkElementFactory(typeof(ContentPresenter));
            commands.SetValue(DockPanel.DockProperty, Dock.Top);
            commands.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            commands.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(WindowCommandsProperty));

            FrameworkElementFactory overlay = new FrameworkElementFactory(typeof(Border), OverlayName);
            overlay.SetValue(Border.BackgroundProperty, Brushes.Black);
            overlay.SetValue(OpacityProperty, 0.5);
            overlay.SetValue(VisibilityProperty, Visibility.Collapsed);

            FrameworkElementFactory body = new FrameworkElementFactory(typeof(Grid));
            body.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            body.AppendChild(overlay);

            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(commands);
            panel.AppendChild(body);

            FrameworkElementFactory decorator = new FrameworkElementFactory(typeof(AdornerDecorator));
            decorator.AppendChild(panel);

            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            root.AppendChild(decorator);

            Template = new ControlTemplate(typeof(MetroWindow)) { VisualTree = root };
        }

        public Task ShowOverlayAsync()
        {
            return SetOverlayVisibility(Visibility.Visible);
        }

        public Task HideOverlayAsync()
        {
            return SetOverlayVisibility(Visibility.Collapsed);
        }

        /// <summary>
        /// Sets the overlay's visibility at once and returns a task that has already finished,
        /// unlike MahApps.Metro, where showing and hiding the overlay fades it with an animation
        /// that the returned task waits for.
        /// </summary>
        private Task SetOverlayVisibility(Visibility visibility)
        {
            UIElement overlay = GetTemplateChild(OverlayName) as UIElement;

            if (overlay != null)
            {
                overlay.Visibility = visibility;
            }

            return Task.FromResult(true);
        }
    }
}

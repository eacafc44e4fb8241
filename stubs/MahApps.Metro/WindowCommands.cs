// Stand-in for the MahApps.Metro library: the row of buttons that a MetroWindow shows above its content.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class WindowCommands : ItemsControl
    {
        public WindowCommands()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            ItemsPanel = new ItemsPanelTemplate(panel);
        }
    }
}

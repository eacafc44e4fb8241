/*
 * Makes sure only one instance of the application runs before normal WPF startup continues; a
 * second launch shuts itself down.
 */
using System.Windows;

namespace MineTor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            SingleInstance.ForceSingleInstance("f1073d34-a0cb-45ab-b0a7-898500d11ae1");

            base.OnStartup(e);
        }
    }
}

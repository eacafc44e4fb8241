// Stand-in for the MahApps.Metro library: an on/off switch with a header, shown as a check box.
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class ToggleSwitch : CheckBox
    {
        public object Header
        {
            get { return Content; }
            set { Content = value; }
        }
    }
}

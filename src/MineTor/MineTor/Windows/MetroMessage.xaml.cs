/*
 * Modal message box for MahApps Metro windows. Each Show overload builds the dialog from a text, a
 * caption and a button set, shows the parent's overlay, blocks in ShowDialog, hides the overlay,
 * and returns the result stored by the clicked button. The read-only properties expose the
 * constructor arguments and which buttons apply to the chosen MessageBoxButton value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace MineTor
{
    public partial class MetroMessage
    {
        private readonly MessageBoxButton m_button;

        /// <summary>
        /// Set only by Button_Click. It stays None when the dialog is closed another way.
        /// </summary>
        private MessageBoxResult m_result;

        private string m_caption;

        private string m_messageBoxText;

        public string Caption
        {
            get { return m_caption; }
        }

        public string MessageBoxText
        {
            get { return m_messageBoxText; }
        }

        /// <summary>
        /// No and Yes are visible together, and only for the YesNo and YesNoCancel sets.
        /// </summary>
        public bool IsNoButtonVisible
        {
            get
            {
                if (m_button == MessageBoxButton.YesNo || m_button == MessageBoxButton.YesNoCancel)
                    return true;

                return false;
            }
        }

        public bool IsYesButtonVisible
        {
            get
            {
                if (m_button == MessageBoxButton.YesNo || m_button == MessageBoxButton.YesNoCancel)
                    return true;

                return false;
            }
        }

        public bool IsCancelButtonVisible
        {
            get
            {
                if (m_button == MessageBoxButton.OKCancel || m_button == MessageBoxButton.YesNoCancel)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// OK is visible only for the OK and OKCancel sets, so it never appears alongside Yes and
        /// No.
        /// </summary>
        public bool IsOkButtonVisible
        {
            get
            {
                if (m_button == MessageBoxButton.OK || m_button == MessageBoxButton.OKCancel)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Private, so instances are created only through the Show overloads.
        /// </summary>
        private MetroMessage(string messageBoxText, string caption, MessageBoxButton buttons)
        {
            this.m_messageBoxText = messageBoxText;
            this.m_caption = caption;
            this.m_button = buttons;

            InitializeComponent();
        }

        /// <summary>
        /// The one- and two-argument overloads always use a single OK button, and the first also
        /// uses an empty caption.
        /// </summary>
        public static MessageBoxResult Show(MetroWindow parent, string messageBoxText)
        {
            var dlg = new MetroMessage(messageBoxText, string.Empty, MessageBoxButton.OK) { Owner = parent };

            parent.ShowOverlayAsync();
            dlg.ShowDialog();
            parent.HideOverlayAsync();

            return dlg.m_result;
        }

        public static MessageBoxResult Show(MetroWindow parent, string messageBoxText, string caption)
        {
            var dlg = new MetroMessage(messageBoxText, caption, MessageBoxButton.OK) { Owner = parent };

            parent.ShowOverlayAsync();
            dlg.ShowDialog();
            parent.HideOverlayAsync();

            return dlg.m_result;
        }

        public static MessageBoxResult Show(MetroWindow parent, string messageBoxText, string caption, MessageBoxButton button)
        {
            var dlg = new MetroMessage(messageBoxText, caption, button) { Owner = parent };

            parent.ShowOverlayAsync();
            dlg.ShowDialog();
            parent.HideOverlayAsync();

            return dlg.m_result;
        }

        /// <summary>
        /// The clicked button's Tag is parsed as a MessageBoxResult name: a Tag of "Yes" yields
        /// Yes. A missing or unknown Tag makes TryParse leave the default, None.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Enum.TryParse((sender as System.Windows.Controls.Button).Tag as string, out this.m_result);

            // Close the message box
            this.Close();
        }
    }
}

/*
 * A WPF window that refuses to close until IsClosable is set to true. It shows a resource image in
 * a hosted Windows Forms picture box and passes activation on to its owner window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace FentaTia
{
    public partial class Progress : Window
    {
        public Progress()
        {
            InitializeComponent();
            IsClosable = false;
        }

        public bool IsClosable { get; set; }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // This cancels every close request, whether from the user or from code, so callers
            // must set IsClosable before calling Close.
            e.Cancel = !IsClosable;
        }

        private void WindowsFormsHost_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Integration.WindowsFormsHost windowsFormsHost = sender as System.Windows.Forms.Integration.WindowsFormsHost;
            System.Windows.Forms.PictureBox pictureBox = windowsFormsHost.Child as System.Windows.Forms.PictureBox;
            // The image is assigned only once the host has loaded its child control.
            pictureBox.Image = Properties.Resources.ajax_loader;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            if (this.Owner != null)
            {
                // Whenever this window is activated, focus is handed back to the owner.
                Owner.Activate();
            }
        }



    }
}

/*
 * Shows a firmware-update prompt naming the version passed in, and reports acceptance through
 * DialogResult when OK is clicked.
 */
using System;
using System.Windows;

using MahApps.Metro.Controls;

namespace BeyonSenseViewer
{
    /// <summary>
    /// DialogOK.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class DialogOK : MetroWindow
    {
        public DialogOK(string fwver)
        {
            InitializeComponent();
            tb_message.Text = String.Format("The firmware of BeyonSense ({0}) must be updated before the camera can be used. Press OK to update it now.", fwver);
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            // When the window was opened with ShowDialog, this closes it and that call returns
            // true.
            DialogResult = true;
        }
    }
}

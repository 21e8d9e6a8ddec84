// Stand-in for MahApps.Metro, which is not served here: plain WPF controls under its names,
// holding only the members that BeyonSense Viewer uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public bool ShowTitleBar
        {
            get { return WindowStyle != WindowStyle.None; }
            // False sets WindowStyle.None, which removes the whole border; MahApps hides only the
            // title bar.
            set { WindowStyle = value ? WindowStyle.SingleBorderWindow : WindowStyle.None; }
        }
    }

    public class ToggleSwitch : CheckBox
    {
        public event RoutedEventHandler Toggled;

        public object Header
        {
            // Header here shares Content; MahApps keeps them separate.
            get { return Content; }
            set { Content = value; }
        }

        public bool IsOn
        {
            get { return IsChecked == true; }
            set { IsChecked = value; }
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            Toggled?.Invoke(this, new RoutedEventArgs());
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            Toggled?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class ProgressRing : ProgressBar
    {
        public ProgressRing()
        {
            IsIndeterminate = true;
        }
    }

    public class MetroProgressBar : ProgressBar
    {
    }
}

/*
 * WPF start page that offers two routes: going straight to the data copy page, or checking
 * connectivity with a ping, loading the model's ISO options off the UI thread, and then opening
 * the system settings page. It shares the Model singleton as its binding source. The click
 * handlers rely on the Loaded handler having already set nav and model.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using static ESPU.Utilities;
using DiscUtils.Iso9660;
using ELLocalization;
using System.Net.NetworkInformation;

namespace ESPU
{
    /// <summary>
    /// P1_StartPage.xaml 的交互逻辑
    /// </summary>
    public partial class P1_StartPage : Page
    {
        public P1_StartPage()
        {
            // The dictionary must be loaded before the window title is read from it below.
            locals = (MyLocalization)this.FindResource("LDict");

            InitializeComponent();

            // Page1_Loaded fills nav and model, which every button handler uses.
            this.Loaded += Page1_Loaded;

            WindowTitle = locals.Dict["Window_Title"];
        }

        Model model;
        MyLocalization locals;
        NavigationService nav;

        void Page1_Loaded(object sender, RoutedEventArgs e)
        {
            nav = NavigationService.GetNavigationService(this);
            model = Model.GetInstance();
            this.DataContext = model;
            // Status is reset to NotReady every time Loaded fires, including when the page is
            // shown again.
            model.Status = Statuses.NotReady;
            Application.Current.MainWindow.ResizeMode = ResizeMode.NoResize;
            Application.Current.MainWindow.FlowDirection = locals.FlowDir;
        }

        /// <summary>
        /// This route skips the connectivity check and ISO option loading.
        /// </summary>
        private void Browse_Button_Click(object sender, RoutedEventArgs e)
        {
            nav.Navigate(new Uri("P4_DataCopyPage.xaml", UriKind.RelativeOrAbsolute));
        }

        private void Download_Button_Click(object sender, RoutedEventArgs e)
        {
            // The ping runs synchronously, so the UI is blocked until it returns.
            if (!CheckConnection())
                MessageBox.Show(locals.Dict["NeedInternetConnectionMessage"], "", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                GotoP2();
        }

        private async void GotoP2()
        {
            var w = System.Windows.Application.Current.MainWindow as MainWindow;
            // The mask covers the window while options load, and focus moves to pb so input
            // doesn't reach the page behind it.
            w.mask.Visibility = Visibility.Visible;
            w.pb.Focus();

            bool optionsLoaded = true;
            // The ISOOptions getter runs on a worker thread so the page stays responsive while the
            // mask is shown. If it throws or gives no options, the error is shown, optionsLoaded is
            // cleared and navigation is skipped.
            await Task.Run(() =>
            {
                try
                {
                    // A null result is turned into an exception so that it takes the same error
                    // path as a throwing getter.
                    if (model.ISOOptions == null) throw new Exception();
                }
                catch (Exception)
                {
                    MessageBox.Show(locals.Dict["ISOOptionsloadingError"], "", MessageBoxButton.OK, MessageBoxImage.Error);
                    optionsLoaded = false;
                }
            });

            // The mask is hidden on both success and failure.
            w.mask.Visibility = Visibility.Collapsed;
            if (optionsLoaded)
                nav.Navigate(new Uri("P2_SystemSettingsPage.xaml", UriKind.RelativeOrAbsolute));

        }

        private bool CheckConnection()
        {
            System.Windows.Application.Current.MainWindow.Cursor = Cursors.Wait;
            IPStatus status = IPStatus.TimedOut;
            try
            {
                PingReply reply;
                using (Ping ping = new Ping())
                {
                    reply = ping.Send("connectivity-check.example");
                }
                status = reply.Status;
                // Any non-Success reply, or any exception from Send, ends in false.
                if (status == IPStatus.Success) return true;
            }
            catch
            {
            }
            finally
            {
                // Runs on every exit, including the early return true, so the wait cursor is
                // always cleared.
                System.Windows.Application.Current.MainWindow.Cursor = Cursors.Arrow;
            }
            return false;
        }

    }
}

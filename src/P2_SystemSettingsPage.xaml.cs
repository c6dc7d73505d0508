using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Win32;
using ELLocalization;

namespace ESPU
{
    /// <summary>
    /// Chooses one of the vendor's images and the setup language, and downloads the image.
    /// </summary>
    public partial class P2_SystemSettingsPage : Page
    {
        public P2_SystemSettingsPage()
        {
            locals = (MyLocalization)this.FindResource("LDict");

            InitializeComponent();

            this.Loaded += Page2_Loaded;

            WindowTitle = locals.Dict["Window_Title"];
        }

        Model model;
        MyLocalization locals;
        NavigationService nav;

        void Page2_Loaded(object sender, RoutedEventArgs e)
        {
            nav = NavigationService.GetNavigationService(this);
            model = Model.GetInstance();
            this.DataContext = model;
            // FillSysLangFromXML adds without clearing, so a second visit would list each language twice.
            model.SetupUILanguages.Clear();
            model.FillSysLangFromXML();
        }

        private async void Next_Button_Click(object sender, RoutedEventArgs e)
        {
            if (model.Arch == null) return;
            SaveFileDialog dialog = new SaveFileDialog { FileName = model.Arch + ".iso", Filter = "*.iso|*.iso" };
            if (dialog.ShowDialog() != true) return;

            var w = Application.Current.MainWindow as MainWindow;
            w.mask.Visibility = Visibility.Visible;
            w.pb.Focus();
            try
            {
                using (WebClient web = new WebClient())
                {
                    await web.DownloadFileTaskAsync(new Uri(model.ISOOptions[model.Arch]), dialog.FileName);
                }
                model.IsoPath = dialog.FileName;
                nav.Navigate(new Uri("P4_DataCopyPage.xaml", UriKind.RelativeOrAbsolute));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, locals.Dict["ErrorMessageTitleText"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                w.mask.Visibility = Visibility.Collapsed;
            }
        }
    }
}

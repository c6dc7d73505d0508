/*
 * Handles the main window's help command and frame navigation. The help command copies the current
 * language's embedded HTML help page into an application data folder. It opens that copy with the
 * executable named in the registry's http open command, or through the shell if that fails, and
 * shows an error box otherwise. After each navigation, the container's automation name is set to
 * the loaded page's wintext text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows.Automation;
using System.Resources;
using System.Diagnostics.Eventing.Reader;
using static ESPU.App;
using Image = System.Windows.Controls.Image;

namespace ESPU
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void HelpCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                string HelpTempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ESPU", "Help");
                if (!Directory.Exists(HelpTempPath)) Directory.CreateDirectory(HelpTempPath);
                // The language name picks both the embedded resource and the copy's file name, and
                // File.Create overwrites an existing copy on every run.
                string HelpTempFilename = "Help." + App.Locals.CurrentLanguage.Name + ".html";
                string HelpToCopy = Path.Combine(HelpTempPath, HelpTempFilename);
                using (Stream HelpFile = Application.GetResourceStream(new Uri("pack://application:,,,/ESPU;component/Help/Help." + App.Locals.CurrentLanguage.Name + ".html")).Stream)
                {
                    using (FileStream TempHelpFile = File.Create(HelpToCopy))
                    {
                        //将流的位置设为0，否则将从错误位置复制
                        HelpFile.Seek(0, SeekOrigin.Begin);

                        //复制到临时文件夹
                        HelpFile.CopyTo(TempHelpFile);

                        //分别检索浏览器位置：打开Help文件（object浏览器目录，内嵌exe参数空格键文件目录, null 为失败）
                        try
                        {
                        
                        string BrowserInMain = (string)Registry.GetValue(@"HKEY_CLASSES_ROOT\http\shell\open\command", null, "");
                        // Splitting on quotes puts the first quoted part at index 1. For
                        // "\"C:\\b.exe\" -- \"%1\"" that part is C:\\b.exe. An unquoted value
                        // throws here and falls through to the shell open.
                        BrowserInMain = BrowserInMain.Split(new char[] { '\"' })[1];
                        Process.Start(BrowserInMain, "\"file://" + HelpToCopy + "\"");
                        }
                    catch (Exception) {  try
                        {
                        Process.Start("\"" + HelpToCopy + "\"");//若上失败，打开Help文件1（文件目录空格键文件目录）
                        }
                        catch (Exception)
                        {        
                                // Rethrowing hands the failure to the outer catch, which shows the
                                // error box.
                                throw;
                        }}
                    }
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Error opening Help file", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //页  更改名称
        private void Frame_Navigated(object sender, NavigationEventArgs e)
        {
            string TempPageName = "";
            try
            {
                // With dynamic, wintext is resolved at run time, so content that lacks it throws
                // and the name stays empty.
                dynamic page = pageFrame.Content as Page;
                TempPageName = page.wintext.Text;
            }
            catch (Exception)
            {
            }
            AutomationProperties.SetName(container, TempPageName);
        }
    }
}

/*
 * Startup pins the working directory to the executable's folder, loads the "ESPU" localization
 * into the static Locals and an application resource, then registers a dependency resolver.
 */
using ELLocalization;
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace ESPU
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static MyLocalization Locals { get; private set; }
        protected override void OnStartup(StartupEventArgs e)
        {

            // Relative paths used later then resolve against the assembly's folder rather than the
            // launch directory.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Directory.SetCurrentDirectory(dir);

            try
            {

                Current.Properties.Add("ProductID", "ESPU");
                Locals = new MyLocalization("ESPU", false);
                // Registering under the key "LDict" lets XAML resource lookups reach the same
                // instance that is exposed as Locals.
                Resources.Add("LDict", Locals);
            }
            catch (Exception ex)
            {
                // Any exception while setting up localization shows an error and requests
                // shutdown.
                MessageBox.Show("Can`t read localization file.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }

            Resolver.RegisterDependencyResolver();
        }
    }
}

using System.Globalization;
using System.Windows;

namespace DuplicatePhotoRemover
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Runs before MainWindow is created, so its Window_Loaded finds the logger, the language
        /// dictionary, the options and the registration state ready.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Globals.logger = new Logger();
            Globals.SetLanguageDictionary(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            Globals.options = Options.Load() ?? new Options();
            Globals.options.FillRules();
            Globals.options.isRegistered = Copyright.CheckRegisterCode(Copyright.Load());
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Globals.logger.Dispose();
        }
    }
}

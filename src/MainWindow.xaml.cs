/*
 * Main window that shows the main page in its frame and lists reported messages in a text box. Its
 * constructor points Globals._report at Report, which logs each message and then adds it to the
 * box on the UI thread. The load and close events set the title and panel data from
 * Globals.options and save the settings. Two helpers prepare text through the clipboard, and
 * SliderConverter turns a slider value into a localized string.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;


namespace DuplicatePhotoRemover
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both pages are created with the window, and only pMain is shown at start.
        /// </summary>
        pageMain pMain = new pageMain();
        PageResult pResult = new PageResult();
        public MainWindow()
        {
            InitializeComponent();
            this.frameMain.Content = this.pMain;
            Globals._report = Report;
        }
         
        private void AddMessage(string txt)
        {
            textBoxReport.Text += txt + "\n";
            textBoxReport.ScrollToEnd();
        }
        /// <summary>
        /// Can be called from any thread. It logs first, which needs Globals.logger to be set, then
        /// Dispatcher.Invoke waits while the UI thread appends the text.
        /// </summary>
        void Report(string txt)
        {
            Globals.logger.Append(txt);
            this.Dispatcher.Invoke(() =>
            {
                this.AddMessage(txt);
            });
        }

        /// <summary>
        /// Builds one XAML string resource entry per metadata key, using the key as both name and
        /// value, and puts the result on the clipboard.
        /// </summary>
        void CopyMetadataKeysAsResources()
        {
            String[] strs = new string[]{ "ApplicationName",
                "Author",
                "Camera Manufacturer",
                "Camera Model" ,
                "Comment" ,
                "Copyright" ,
                "Date Taken",
                "Format" ,
                "Keywords",
                "Location",
                "Rating",
                "Subject",
                "Title",
                "Image DPI",
                "Bit Depth",
                "Image Size"
            };
            StringBuilder sb = new StringBuilder();
            foreach (var item in strs)
            {
                sb.AppendFormat("<system:String x:Key=\"{0}\">{0}</system:String>", item);
                sb.AppendLine();
            }
            Clipboard.Clear();
            Clipboard.SetText(sb.ToString());

        }
        /// <summary>
        /// Treats each nonempty clipboard line as a format string and fills {0} with a running
        /// number, so "Item {0}" on the second line becomes "Item 2".
        /// </summary>
        void NumberClipboardLines()
        {
            string txt = System.Windows.Clipboard.GetText();
            StringBuilder buf = new StringBuilder();
            int ncalls = 1;
            foreach (string item in txt.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                buf.AppendFormat(item, ncalls++);
                buf.AppendLine();
            }
            Clipboard.Clear();
            System.Windows.Clipboard.SetText(buf.ToString());
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window is disabled while the title and data context are set.
            this.IsEnabled = false;

            this.Title = Globals.options.isRegistered ? Globals.GetString("Registered version"): Globals.GetString("Unregistered version");
            this.pMain.gridRightPanel.DataContext = Globals.options;

            this.IsEnabled = true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Properties.Settings.Default.Save();
            // Options may still be null at closing, so they are saved only when present.
            if (Globals.options != null)
            {
                Globals.options.Save(false);
            }
        }

        private void Window_Initialized(object sender, EventArgs e)
        {

        }
    }

    public class SliderConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Rounds the slider value and appends it to the parameter to form a resource key; with
        /// parameter "Level" and 2.6, the key is "Level3".
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int i = (int)Math.Round((double)value);
            return Globals.GetString((parameter as string) + i.ToString());
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // UnsetValue means the binding writes nothing back to the source.
            return System.Windows.DependencyProperty.UnsetValue;
        }

        #endregion
    }
}

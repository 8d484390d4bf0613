using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace DuplicatePhotoRemover
{
    /// <summary>
    /// Interaction logic for RegistrationWindow.xaml
    /// </summary>
    public partial class RegistrationWindow : Window
    {
        public RegistrationWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textBoxSerial.Text = Copyright.GetSerialNumber();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // The code is trimmed and upper-cased before checking, so surrounding spaces and
            // letter case do not affect it.
            string regCode = textBoxResgistrationCode.Text.Trim().ToUpper();

            Boolean ok = Copyright.CheckRegisterCode(regCode);

            // Setting this property also sets isModified on the options through OnPropertyChanged.
            Globals.options.isRegistered = ok;

            // The entered code is saved whether or not the check passed.
            Copyright.Save(regCode);

            if (ok == true)
            {
                Close();
                return;
            }

            String msg = Globals.GetString("Invalid registration code");

            textBoxInfo.Text = msg;
        }

        private void TextBoxSerial_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            if (textBox == null)
            {
                return;
            }

            textBox.SelectAll();
        }

        private void ButtonLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure to launch the address is swallowed, and the dialog stays open.
                System.Diagnostics.Process.Start(Globals.options.buyUrl);
            }
            catch
            {
                // swallow
            }
        }
    }
}

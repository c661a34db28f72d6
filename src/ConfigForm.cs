/*
 * Edits the tester settings in a dialog. On load it fills the fields from the main window's
 * ReadConfig. Submit writes them as a Config XML element to the main window's ConfigFile, has the
 * main window reload its config and database info, and then closes with a true result. UsePLC and
 * UseHwEnable have no field here and are written back from the values already held.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace MelveDex
{
    /// <summary>
    /// ConfigForm.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ConfigForm : Window
    {
        public readonly string SNFile = System.Environment.CurrentDirectory + "\\Config\\usn.dat";
        MainWindow mainWindow;
        Config conf = new Config();

        public ConfigForm()
        {
            InitializeComponent();
            mainWindow = (MainWindow)Application.Current.MainWindow;
        }



        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string Error = "";

            // Replaces the default Config with the loaded one; SaveConfig later takes UseHwEnable
            // from it.
            conf = mainWindow.ReadConfig(ref Error);
            txtTesterNumber.Text = conf.TesterNumber;
            txtCanChannel.Text = conf.CANChannel.ToString();
            txtPsPort.Text = conf.PSPort;
            txtCounterPort.Text = conf.CounterPort;
            txtGpioPort.Text = conf.GPIOPort;
            cmbUseDB.IsChecked = conf.UseDB;
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            // If any text field is empty, the handler returns with no message and the dialog stays
            // open.
            if (txtTesterNumber.Text == "" 
                || txtCanChannel.Text == "" 
                || txtCounterPort.Text == ""
                || txtPsPort.Text == ""
                || txtGpioPort.Text == "")
            {
                return;
            }

            SaveConfig();
            string error = "";
            mainWindow.ReadConfig(ref error);
            mainWindow.ReadDBInfo();
            // Setting DialogResult on a window shown with ShowDialog closes it and hands true to
            // the caller.
            this.DialogResult = true;
        }

        public void SaveConfig()
        {
            XDocument xmlDoc = new XDocument();

            XElement configData = new XElement("Config",
                new XElement("TesterNumber", txtTesterNumber.Text),
                new XElement("PSPort", txtPsPort.Text),
                new XElement("GPIOPort", txtGpioPort.Text),
                new XElement("CounterPort", txtCounterPort.Text),
                new XElement("CANChannel", txtCanChannel.Text),
                new XElement("UseDB", cmbUseDB.IsChecked),
                new XElement("UsePLC", mainWindow.config.UsePLC),
                new XElement("UseHwEnable", conf.UseHwEnable)
              );

            xmlDoc.Add(configData);
            // Saving replaces the whole file, so any element not listed above is lost.
            xmlDoc.Save(mainWindow.ConfigFile);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void txtSerialStart_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the last character of the composed text is tested; marking the event handled
            // keeps a non-digit out of the box.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        
    }
}

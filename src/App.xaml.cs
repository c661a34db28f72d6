using System;
using System.Windows;
using BkLogger;

namespace MelveDex
{
    /// <summary>
    /// App.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Any exception while building or showing the main window is logged and ends the app.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                MainWindow wnd = new MainWindow();
                wnd.Show();
            }
            catch(Exception ex)
            {
                Logger.Instance.Debug(ex.Message);
                Shutdown();
            }
        }
    }
}

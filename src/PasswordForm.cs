/*
 * Asks for a password and records the outcome in bSuccess; the button and the Enter key run the
 * same comparison against a fixed string.
 */
using System.Windows;
using System.Windows.Input;

namespace MelveDex
{
    /// <summary>
    /// PasswordForm.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class PasswordForm : Window
    {
        /// <summary>
        /// Stays false until a match. The window closes only on a match; a wrong entry keeps it
        /// open and shows a message in lblComment.
        /// </summary>
        public bool bSuccess { get; set; }
        public PasswordForm()
        {
            bSuccess = false;
            InitializeComponent();
        }

        

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (txtPassword.Password == "ADMIN_PASSWORD_PLACEHOLDER")
            {
                bSuccess = true;
                this.Close();
            }
            else
            {
                bSuccess = false;
                this.lblComment.Content = "잘못된 비밀번호입니다!";
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtPassword.Focus();
        }

        private void txtPassword_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (txtPassword.Password == "ADMIN_PASSWORD_PLACEHOLDER")
                {
                    bSuccess = true;
                    this.Close();
                }
                else
                {
                    bSuccess = false;
                    this.lblComment.Content = "잘못된 비밀번호입니다!";
                }
            }
        }
    }
}

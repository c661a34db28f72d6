/*
 * Logs a user in against the ID and PW columns of the first table read from Config\Id.xml in the
 * working directory. A match closes the dialog with a true result; every other case shows a
 * message and leaves it open. The Login button and Enter in the password box both run ProcLogin.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelveDex
{
    /// <summary>
    /// LoginForm.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoginForm : Window
    {
        public readonly string IDInfoFile = System.Environment.CurrentDirectory + "\\Config\\Id.xml";
        public LoginForm()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            this.txtId.Focus();
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) ProcLogin();
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            ProcLogin();
        }

        void ProcLogin()
        {
            // An empty ID or password returns with no message.
            if (txtId.Text == "" || txtPassword.Password == "")
            {
                return;
            }

            if (File.Exists(IDInfoFile))
            {
                DataSet ds = new DataSet();
                ds.ReadXml(IDInfoFile);

                // Single quotes in the ID are doubled so the filter stays one string literal: a'b
                // becomes 'a''b'.
                DataRow[] sf_rows = ds.Tables[0].Select("ID = '" + this.txtId.Text.Replace("'", "''") + "'");

                if (sf_rows.Count() > 0)
                {
                    // Only the first matched row is checked. Select ignores case by default, so
                    // this exact comparison still rejects an ID typed in a different case.
                    if (sf_rows[0]["ID"].ToString() == this.txtId.Text && sf_rows[0]["PW"].ToString() == this.txtPassword.Password)
                    {
                        this.DialogResult = true;
                    }
                    else
                    {
                        MessageBox.Show("아이디와 암호를 확인하시고 다시 로그인하세요.");
                    }
                }
                else
                {
                    MessageBox.Show("등록된 아이디로 로그인하세요.");
                }
            }
            else
            {
                MessageBox.Show("Id file could not be found!");
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}

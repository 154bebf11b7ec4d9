/*
 * Prefills the user name and remember-me flag from sollaDorConfig.Current. On Login it saves those
 * settings and copies PauseUpdatesOnStartup into API.PauseAllUpdates, then calls API.Login.
 * Success closes the dialog with OK; a failure is logged and reported.
 */
using System;
using System.Windows.Forms;
using ixverio;

namespace fendenix
{
    /// <summary>
    /// Logs in with user name and password through Common.Instance.API; a failure is shown and the
    /// dialog stays open.
    /// </summary>
    public class LoginDialog : Form
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly TextBox textUser = new TextBox { Left = 90, Top = 12, Width = 200 };
        private readonly TextBox textPassword = new TextBox { Left = 90, Top = 40, Width = 200, UseSystemPasswordChar = true };
        private readonly CheckBox checkRememberMe = new CheckBox { Left = 90, Top = 68, Width = 200, Text = "Remember me" };

        public LoginDialog()
        {
            Text = Properties.Resources.IPP_XLL_WINDOW_NAME;
            ClientSize = new System.Drawing.Size(302, 132);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            // Login has no DialogResult, so a click does not close the form by itself. The handler
            // sets OK only after Login returns.
            var btnLogin = new Button { Text = "Login", Left = 134, Top = 98 };
            var btnCancel = new Button { Text = "Cancel", Left = 215, Top = 98, DialogResult = DialogResult.Cancel };
            btnLogin.Click += btnLogin_Click;
            Controls.AddRange(new Control[] {
                new Label { Text = "Email", Left = 10, Top = 15, Width = 78 }, textUser,
                new Label { Text = "Password", Left = 10, Top = 43, Width = 78 }, textPassword,
                checkRememberMe, btnLogin, btnCancel });
            AcceptButton = btnLogin;
            CancelButton = btnCancel;

            // The password is never prefilled; only the user name and flag come from the config.
            textUser.Text = sollaDorConfig.Current.UserName;
            checkRememberMe.Checked = sollaDorConfig.Current.RememberMe;
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // The settings are stored before the login attempt, so the user name and flag are
                // saved even when Login throws.
                sollaDorConfig.Current.UserName = textUser.Text;
                sollaDorConfig.Current.RememberMe = checkRememberMe.Checked;
                sollaDorConfig.Store(sollaDorConfig.Current);

                // While PauseAllUpdates is true, ProcessPendingPushes sends none of the queued
                // pushes.
                Common.Instance.API.PauseAllUpdates = sollaDorConfig.Current.PauseUpdatesOnStartup;
                Common.Instance.API.Login(textUser.Text, textPassword.Text, checkRememberMe.Checked);
                // This line is reached only when Login did not throw.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                log.Error(ex.Message);
                MessageBox.Show(this, Properties.Resources.IPP_XLL_ERR_LOGIN_FAILED + Environment.NewLine + ex.Message,
                    Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The default cursor is restored after both success and failure.
                Cursor.Current = Cursors.Default;
            }
        }
    }
}

/*
 * Shows the login dialog and pre-fills it from saved settings when "remember me" was on. The login
 * button checks the credentials through AuthService.LoginAsync and stores the returned account in
 * Session. It then saves or clears the remembered name and password and closes with
 * DialogResult.OK. The remembered password is kept as Base64 text of data encrypted with Windows
 * DPAPI for the current user, and is decrypted on the next start.
 */
using System.Security.Cryptography;
using System.Text;
using MarketExplorerWinForms.Helpers;
using MarketExplorerWinForms.Properties;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    public class LoginForm : Form
    {
        private readonly TextBox txtUserName = new() { Name = "txtUserName", Width = 220 };
        private readonly TextBox txtPassword = new() { Name = "txtPassword", Width = 220, UseSystemPasswordChar = true };
        private readonly CheckBox chkRememberMe = new() { Name = "chkRememberMe", Text = "تذكرني", AutoSize = true };
        private readonly Button btnLogin = new() { Name = "btnLogin", Text = "تسجيل الدخول", Width = 220, Height = 34 };
        private readonly Label lblMessage = new() { Name = "lblMessage", AutoSize = false, Width = 300, Height = 40, ForeColor = Color.DarkRed };

        public LoginForm()
        {
            Text = "مستكشف السوق — تسجيل الدخول";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(340, 270);
            Font = new Font("Tahoma", 10f);
            if (AppForm_Settings.ApplicationIcon != null) Icon = AppForm_Settings.ApplicationIcon;

            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(20), WrapContents = false };
            layout.Controls.AddRange(new Control[]
            {
                new Label { Text = "اسم المستخدم", AutoSize = true }, txtUserName,
                new Label { Text = "كلمة المرور", AutoSize = true }, txtPassword,
                chkRememberMe, btnLogin, lblMessage
            });
            Controls.Add(layout);
            // Pressing Enter in either text box raises the login button's Click, so the same
            // checks run as for a mouse click.
            AcceptButton = btnLogin;
            btnLogin.Click += BtnLogin_Click;

            chkRememberMe.Checked = Settings.Default.RememberMe;
            // Saved credentials are restored only when RememberMe was stored as true; a password
            // that fails decryption comes back empty, so the user has to type it again.
            if (chkRememberMe.Checked)
            {
                txtUserName.Text = Settings.Default.SavedUserName;
                txtPassword.Text = UnprotectPassword(Settings.Default.SavedPassword);
            }
        }

        private async void BtnLogin_Click(object? sender, EventArgs e)
        {
            // Only the user name is trimmed; spaces in the password are sent as typed.
            string userName = txtUserName.Text.Trim();
            string password = txtPassword.Text;
            if (userName.Length == 0 || password.Length == 0)
            {
                lblMessage.Text = "يرجى إدخال اسم المستخدم وكلمة المرور.";
                return;
            }

            // The button stays disabled while the request is awaited so a second click cannot
            // start a parallel login; the finally block re-enables it on every path, including the
            // early returns.
            btnLogin.Enabled = false;
            lblMessage.Text = "جارٍ التحقق…";
            try
            {
                var (account, error) = await AuthService.LoginAsync(userName, password);
                if (account == null)
                {
                    lblMessage.Text = error;
                    return;
                }
                Session.SetApiSession(account.UserId, account.UserName, account.UserAcc, account.Token, account.ExpiryDate, account.DaysLeft);
            }
            catch (ArgumentException ex)
            {
                // Only ArgumentException is turned into a message here; other exceptions leave
                // this async void handler uncaught.
                lblMessage.Text = ex.Message;
                return;
            }
            finally
            {
                btnLogin.Enabled = true;
            }

            // Reached only after a successful login; with the box unchecked both saved fields are
            // cleared.
            Settings.Default.RememberMe = chkRememberMe.Checked;
            Settings.Default.SavedUserName = chkRememberMe.Checked ? userName : "";
            Settings.Default.SavedPassword = chkRememberMe.Checked ? ProtectPassword(password) : "";
            Settings.Default.Save();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes with DPAPI in CurrentUser scope and no extra entropy, so only
        /// the same Windows user can read them back; Base64 makes the bytes fit a string setting.
        /// </summary>
        internal static string ProtectPassword(string value)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string UnprotectPassword(string value)
        {
            // Empty input gives an empty password; text that is not Base64 is returned unchanged,
            // and data DPAPI cannot decrypt, such as one saved by another Windows user, gives an
            // empty string.
            if (string.IsNullOrEmpty(value)) return "";
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return value;
            }
            catch (CryptographicException)
            {
                return "";
            }
        }
    }
}

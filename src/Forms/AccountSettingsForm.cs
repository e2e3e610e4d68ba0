/*
 * A fixed-size right-to-left dialog that shows the signed-in account's user name read-only and
 * lets the user set a new password. The constructor builds the controls, then reads the row for
 * Session.CurrentUserId from dbo.UserAccount to fill the fields. Saving trims the input, asks for
 * confirmation, updates that same row by UserId and, when RememberMe is on, stores
 * LoginForm.ProtectPassword's result in Settings before closing. Database errors are shown in
 * message boxes instead of being thrown to the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using MarketExplorerWinForms.Helpers;
using MarketExplorerWinForms.Properties;   // لإعدادات RememberMe
using MarketExplorer;

namespace MarketExplorerWinForms
{
    public class AccountSettingsForm : Form
    {
        // ----------  إعلان الحقول ----------
        private Label lblTitle;
        private Label lblUsername;
        private Label lblPassword;
        private TextBox txtNewUsername;
        private TextBox txtNewPassword;
        private Button btnSave;
        private CheckBox chkShowPassword;
        /// <summary>
        /// Nothing here assigns components, so Dispose releases it only if something else sets it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        // ------------------------------------

        public AccountSettingsForm()
        {
            // The controls must exist before LoadCurrentUserData writes into the text boxes, or it
            // would dereference null fields.
            InitializeComponent();
            LoadCurrentUserData();
        }

        /* ---------------- UI ---------------- */
        private void InitializeComponent()
        {
            Text = "🛠️ إعدادات الحساب";
            Size = new Size(380, 250);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            BackColor = Color.White;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            lblTitle = new Label
            {
                Text = "🔐 تغيير كلمة المرور",
                Font = new Font("Tahoma", 12, FontStyle.Bold),
                Location = new Point(90, 15),
                AutoSize = true
            };

            lblUsername = new Label
            {
                Text = "اسم المستخدم:",
                Location = new Point(30, 60),
                AutoSize = true
            };

            txtNewUsername = new TextBox
            {
                Location = new Point(150, 57),
                Width = 180,
                ReadOnly = true,
                BackColor = Color.LightGray
            };

            /* شريط إظهار/إخفاء كلمة المرور */
            chkShowPassword = new CheckBox
            {
                Text = "👁️ عرض كلمة المرور",
                Location = new Point(150, 125),
                AutoSize = true
            };
            chkShowPassword.CheckedChanged += (s, e) =>
            {
                txtNewPassword.UseSystemPasswordChar = !chkShowPassword.Checked;
            };
            Controls.Add(chkShowPassword);

            lblPassword = new Label
            {
                Text = "كلمة المرور الجديدة:",
                Location = new Point(30, 100),
                AutoSize = true
            };

            txtNewPassword = new TextBox
            {
                Location = new Point(150, 97),
                Width = 180,
                UseSystemPasswordChar = true,
                RightToLeft = RightToLeft.Yes
            };
            txtNewPassword.Padding = new Padding(5, 0, 10, 0);

            btnSave = new Button
            {
                Text = "💾 حفظ",
                Location = new Point(140, 150),
                Size = new Size(100, 35),
                BackColor = Color.LightSteelBlue
            };
            btnSave.Click += btnSave_Click;

            Controls.Add(lblTitle);
            Controls.Add(lblUsername);
            Controls.Add(txtNewUsername);
            Controls.Add(lblPassword);
            Controls.Add(txtNewPassword);
            Controls.Add(btnSave);
        }

        /* -------- تحميل بيانات المستخدم الحالي (بواسطة المعرّف) -------- */
       private void LoadCurrentUserData()
{
    Guid currentId = Session.CurrentUserId;
    // With no signed-in user, no query runs and the fields stay empty.
    if (currentId == Guid.Empty) return;

    try
    {
        using var conn = Database.GetConnection();
        conn.Open();

        using var cmd = new SqlCommand(
            "SELECT UserName, Password FROM dbo.UserAccount WHERE UserId = @id",
            conn);
        cmd.Parameters.AddWithValue("@id", currentId);

        using var reader = cmd.ExecuteReader();
        // Only the first matching row is read; if none matches, the fields stay blank and no
        // message appears.
        if (reader.Read())
        {
            // A database null arrives as DBNull, whose ToString gives an empty string; the ??
            // covers a null reference.
            txtNewUsername.Text = reader["UserName"]?.ToString() ?? "";
            txtNewPassword.Text = reader["Password"]?.ToString() ?? "";
        }
    }
    catch (Exception ex)
    {
        MessageBox.Show($"❌ تعذّر تحميل البيانات:\n{ex.Message}",
                        "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

        /* --------- حفظ التعديل (يحدد السطر بالـ UserId) --------- */
        private void btnSave_Click(object sender, EventArgs e)
        {
            // Trimming makes input of only spaces count as empty and be rejected below; for
            // example, "  abc " is stored as "abc".
            string newPass = txtNewPassword.Text.Trim();

            if (string.IsNullOrEmpty(newPass))
            {
                MessageBox.Show("يرجى إدخال كلمة مرور جديدة.",
                                "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult dr = MessageBox.Show(
                "هل أنت متأكد أنك تريد حفظ كلمة المرور الجديدة؟",
                "تأكيد", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dr != DialogResult.Yes) return;

            Guid currentId = Session.CurrentUserId;
            // This check runs after the confirmation, so the user can say Yes before learning that
            // the session has no id.
            if (currentId == Guid.Empty)
            {
                MessageBox.Show("معرّف المستخدم غير معروف؛ سجِّل الدخول مجددًا.",
                                "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                using (SqlConnection conn = Database.GetConnection())
                {
                    conn.Open();
                    string sql = @"UPDATE dbo.UserAccount
                                     SET [Password] = @pwd
                                     WHERE UserId = @id";
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@pwd", newPass);
                        cmd.Parameters.AddWithValue("@id", currentId);

                        int rows = cmd.ExecuteNonQuery();
                        // Zero rows means no account has this UserId, so the form stays open with
                        // a warning.
                        if (rows > 0)
                        {
                            // The remembered credential is replaced only when RememberMe is on, so
                            // it does not keep the old password.
                            if (Settings.Default.RememberMe)
                            {
                                Settings.Default.SavedPassword = LoginForm.ProtectPassword(newPass);
                                Settings.Default.Save();
                            }

                            MessageBox.Show("✅ تم تحديث كلمة المرور بنجاح.",
                                            "نجاح", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // The dialog closes only on success, so after a zero-row result or an
                            // exception the user can try again.
                            Close();
                        }
                        else
                        {
                            MessageBox.Show("⚠️ لم يتم تعديل أي شيء.",
                                            "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"❌ حدث خطأ أثناء التحديث:\n{ex.Message}",
                                "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // Disposing the base form also disposes the child controls added to Controls.
            base.Dispose(disposing);
        }
    }
}

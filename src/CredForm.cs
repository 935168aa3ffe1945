/*
 * Modal dialog that collects a remote user name and password and, when OK is clicked with a
 * non-empty user, builds a CredInfo in Result. OK and Cancel close the dialog through their
 * DialogResult values, and Enter and Escape reach them through AcceptButton and CancelButton.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EventLens
{
    internal class CredForm : Form
    {
        public CredInfo Result;
        TextBox txtUser = new TextBox(), txtPass = new TextBox();
        public CredForm()
        {
            Text = "Credentials for the remote computer";
            Font = Theme.F;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 170);

            var l1 = new Label { Text = @"User (DOMAIN\user or user@domain):", Location = new Point(14, 14), AutoSize = true };
            txtUser.Location = new Point(14, 36); txtUser.Width = 332;
            var l2 = new Label { Text = "Password:", Location = new Point(14, 70), AutoSize = true };
            txtPass.Location = new Point(14, 92); txtPass.Width = 332; txtPass.UseSystemPasswordChar = true;

            var ok = Ui.Btn("OK", true);
            ok.Location = new Point(172, 128); ok.Width = 84;
            ok.DialogResult = DialogResult.OK;
            var cancel = Ui.Btn("Cancel", false);
            cancel.Location = new Point(262, 128); cancel.Width = 84;
            cancel.DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { l1, txtUser, l2, txtPass, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            // A blank or whitespace-only user returns early, so the dialog still closes with OK
            // but Result keeps its previous value, which is null on a new form.
            ok.Click += delegate {
                string u = txtUser.Text.Trim();
                if (u.Length == 0) return;
                var c = new CredInfo();
                // Only a backslash after the first character splits the name: "CORP\alice" gives
                // Domain "CORP" and User "alice", while "alice@corp" or "\alice" is kept whole as
                // User with no Domain.
                int bs = u.IndexOf('\\');
                if (bs > 0) { c.Domain = u.Substring(0, bs); c.User = u.Substring(bs + 1); }
                else { c.Domain = null; c.User = u; }
                var ss = new System.Security.SecureString();
                foreach (char ch in txtPass.Text) ss.AppendChar(ch);
                ss.MakeReadOnly();
                c.Password = ss;
                Result = c;
            };
        }
    }
}

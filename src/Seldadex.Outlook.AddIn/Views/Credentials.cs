/*
 * Builds the sign-in dialog in code: it shows the stored user name, leaves the password empty, and
 * on OK hands both to the model, turning the password into a SecureString first. The dialog stays
 * open when the model refuses them, so the user can try again; Cancel or Escape closes it without
 * calling the model.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Seldadex.Outlook.AddIn.Interfaces;
using Seldadex.Outlook.Common;

namespace Seldadex.Outlook.AddIn.Views
{
    /// <summary>
    /// Sign-in dialog; it closes only when the model accepts the credentials, since on a refusal the model
    /// has told the user already and another try follows.
    /// </summary>
    internal class Credentials : Form
    {
        private readonly IModel _model;
        private readonly TextBox _userName;
        private readonly TextBox _password;

        public Credentials(IModel model)
        {
            _model = model;
            Text = model.Settings.Name;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(300, 110);

            _userName = new TextBox { Name = "userName", Text = model.Settings.UserName, Bounds = new Rectangle(100, 10, 190, 20) };
            // The stored password is never put back into this box, so the user types it on every
            // sign-in.
            _password = new TextBox { Name = "password", UseSystemPasswordChar = true, Bounds = new Rectangle(100, 40, 190, 20) };
            var ok = new Button { Text = "OK", Bounds = new Rectangle(130, 75, 75, 25) };
            var cancel = new Button { Text = "Cancel", Bounds = new Rectangle(215, 75, 75, 25) };
            ok.Click += OkOnClick;
            cancel.Click += (sender, eventArgs) => Close();

            Controls.AddRange(new Control[]
                {
                    new Label { Text = "User name", Bounds = new Rectangle(10, 13, 85, 20) }, _userName,
                    new Label { Text = "Password", Bounds = new Rectangle(10, 43, 85, 20) }, _password,
                    ok, cancel
                });
            // Enter presses OK and Escape presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void OkOnClick(object sender, EventArgs eventArgs)
        {
            // On a false result the typed values stay in place for correction.
            if (_model.ProcessNewCredentials(_userName.Text, _password.Text.ToSecureString()))
            {
                Close();
            }
        }
    }
}

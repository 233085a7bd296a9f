/*
 * Lays out the About window in code from the model's Settings: logo, name, version, read-only
 * terms of service and two support links. Texts are copied into the controls when the window is
 * built, while the links call back into the model or open the web address when clicked.
 */
using System.Drawing;
using System.Windows.Forms;
using Seldadex.Outlook.AddIn.Interfaces;
using Seldadex.Outlook.Common;

namespace Seldadex.Outlook.AddIn.Views
{
    /// <summary>
    /// About window: the stored branding, the add-in's version, the terms of service and the support links.
    /// </summary>
    internal class About : Form
    {
        public About(IModel model)
        {
            var settings = model.Settings;
            Text = settings.Name;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(400, 335);

            var supportEmail = new LinkLabel { Name = "supportEmail", Text = settings.SupportEmail, Bounds = new Rectangle(10, 250, 380, 20) };
            var supportWeb = new LinkLabel { Name = "supportWeb", Text = settings.SupportWeb, Bounds = new Rectangle(10, 275, 380, 20) };
            var close = new Button { Text = "Close", Bounds = new Rectangle(315, 300, 75, 25) };
            // The mail link does not open the address shown; it asks the model to create the
            // support mail.
            supportEmail.LinkClicked += (sender, eventArgs) => model.CreateSupportRequestMail();
            // The captured settings object is read at click time, so the address opened is its
            // SupportWeb then, which can differ from the text laid out above if that object
            // changes.
            supportWeb.LinkClicked += (sender, eventArgs) => Helpers.RunCommand(settings.SupportWeb);
            close.Click += (sender, eventArgs) => Close();

            Controls.AddRange(new Control[]
                {
                    new PictureBox { Image = settings.Logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(10, 10, 380, 60) },
                    new Label { Name = "name", Text = settings.Name, Bounds = new Rectangle(10, 80, 380, 20) },
                    new Label { Text = "Version " + settings.CurrentVersion, Bounds = new Rectangle(10, 100, 380, 20) },
                    new TextBox
                        {
                            Name = "termsOfService", Text = settings.TermsOfService, Multiline = true, ReadOnly = true,
                            ScrollBars = ScrollBars.Vertical, Bounds = new Rectangle(10, 125, 380, 115)
                        },
                    supportEmail, supportWeb, close
                });
            // Escape closes the window through the Close button.
            CancelButton = close;
        }
    }
}

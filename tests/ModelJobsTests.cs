using System.Reflection;
using System.Windows.Forms;
using Seldadex.Outlook.AddIn.Models;
using Seldadex.Outlook.AddIn.Views;
using Xunit;

namespace Seldadex.Outlook.Tests
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// The add-in's jobs through Model.Instance, as the ribbon reaches them.
    /// </summary>
    public class ModelJobsTests
    {
        [Fact]
        public void AboutShowsTheBrandingAndItsSupportLinkOpensAMail()
        {
            Ui.Run(() =>
                {
                    var settings = Model.Instance.Settings;
                    Model.Instance.ShowAboutDialog();
                    var about = Ui.Open<About>();
                    Assert.Equal(settings.Name, about.Controls["name"].Text);
                    Assert.Equal(settings.TermsOfService, about.Controls["termsOfService"].Text);

                    var link = (LinkLabel)about.Controls["supportEmail"];
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    var mail = (Outlook.MailItem)new Outlook.Application().ActiveInspector().CurrentItem;
                    Assert.Equal(settings.SupportEmail, mail.To);
                    Assert.Equal("Support request", mail.Subject);
                    about.Close();
                });
        }
    }
}

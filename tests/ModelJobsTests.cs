/*
 * Drives the add-in's jobs end to end through the single Model.Instance against the meeting
 * service fixture, with each test body handed to Ui.Run. The steps share state and depend on each
 * other: the credentials that Step1 stores lead to the refresh that Step2 waits on, the Update
 * dialog left open by Step2 is what Step3 works, and Step4 and Step5 use the room and invitation
 * the refresh stored. ByNameOrderer fixes that order from the StepN prefixes. The assembly
 * attribute turns off parallel runs, so no other test class reaches the model in between.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Seldadex.Outlook.AddIn;
using Seldadex.Outlook.AddIn.Models;
using Seldadex.Outlook.AddIn.Properties;
using Seldadex.Outlook.AddIn.Views;
using Seldadex.Outlook.Common;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seldadex.Outlook.Tests
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// The add-in's jobs through Model.Instance, as the ribbon reaches them, against the meeting service
    /// stand-in. The model lives for the whole run, as in Outlook, so the steps run in the order of their names:
    /// sign-in first, then the refresh that it schedules, then the jobs that use what the refresh stored.
    /// </summary>
    [TestCaseOrderer("Seldadex.Outlook.Tests.ByNameOrderer", "Seldadex.Outlook.Tests")]
    public class ModelJobsTests : IClassFixture<MeetingServiceFixture>
    {
        private readonly MeetingServiceFixture _service;
        private readonly JToken _room;

        public ModelJobsTests(MeetingServiceFixture service)
        {
            _service = service;
            // Expected room values come from the first account in the fixture's data, not from
            // literals, so the asserts follow whatever the fixture serves.
            _room = service.Data["accounts"][0]["room"];
        }

        [Fact]
        public void Step1_SignInRefusesAWrongPasswordThenStoresTheAcceptedCredentials()
        {
            Ui.Run(() =>
                {
                    // Ui.Then only queues these steps; Ui's timer tries them while the modal
                    // dialog below blocks this thread, so they run in order, and each is retried
                    // until it returns true.
                    Ui.Then(() => SignIn("anna", "wrong"));
                    // The Count == 1 check holds the second sign-in back until the refusal box
                    // from the wrong password has been captured and answered. Until a Credentials
                    // form is open again, SignIn returns false and the step waits.
                    Ui.Then(() => Ui.MessageBoxCaptions.Count == 1 && SignIn("anna", "anna-pass"));
                    // The asserts below rely on this call returning only after the queued steps
                    // have got a sign-in accepted.
                    Model.Instance.ShowCredentialsDialog();

                    Assert.Equal(new[] { Resources.Credentials_MsgWrongCredentialsTitle }, Ui.MessageBoxCaptions);
                    // A fresh Settings loaded from the file checks what was persisted, not the
                    // model's copy in memory.
                    var stored = new Settings();
                    stored.LoadFromFile();
                    Assert.Equal("anna", stored.UserName);
                    Assert.Equal("anna-pass", stored.Password.ToOrdinaryString());
                });
        }

        [Fact]
        public void Step2_BackgroundRefreshStoresRoomAndBrandingAndOffersTheUpdate()
        {
            Ui.Run(() =>
                {
                    // The ribbon is created before pumping, so the BrandingChanged raised by the
                    // refresh is caught by the flag.
                    var ribbon = new Ribbon();
                    var redrawn = false;
                    ribbon.BrandingChanged += (sender, eventArgs) => redrawn = true;
                    // Pumping lets the background refresh's results reach this thread. The Update
                    // dialog appearing is taken as the sign that the refresh has finished, and the
                    // asserts below assume everything is stored by then.
                    Ui.PumpUntil(() => Ui.Open<Update>() != null);

                    var settings = Model.Instance.Settings;
                    var stored = new Settings();
                    stored.LoadFromFile();
                    Assert.Equal((string)_room["name"], stored.VideoMeetingRoomName);
                    Assert.Equal((string)_room["invite-text"], stored.InvitationText);
                    Assert.Equal("Sample Meetings", settings.Name);
                    Assert.Equal("support@meetings.example", settings.SupportEmail);
                    Assert.Equal("https://meetings.example/support", settings.SupportWeb);
                    var terms = File.ReadAllText(Path.Combine(_service.DataFolder, "terms.txt"));
                    // The terms file is compared with its LF line ends turned into
                    // Environment.NewLine, the form the asserted setting is expected to hold.
                    Assert.Equal(terms.Replace("\n", Environment.NewLine), settings.TermsOfService);
                    // The icon is expected in the same folder as the log file. Disposing the Image
                    // releases the file.
                    using (var icon = Image.FromFile(Path.Combine(Path.GetDirectoryName(settings.LogFilePath), "icon.png")))
                    {
                        Assert.Equal(new Size(32, 32), icon.Size);
                    }
                    Assert.True(redrawn);
                    Assert.Equal("Sample Meetings", ribbon.Label);
                });
        }

        [Fact]
        public void Step3_UpdateDownloadsTheInstallerAndClosesWhenItsChecksumIsWrong()
        {
            Ui.Run(() =>
                {
                    // The Update form is the one Step2 left open; if Step2 has not run, this is
                    // null and ButtonOf fails.
                    var update = Ui.Open<Update>();
                    ButtonOf(update, "Download").PerformClick();
                    // Install and Save only become visible once the download started by Download
                    // has finished.
                    Ui.PumpUntil(() => ButtonOf(update, "Install").Visible);
                    Assert.True(ButtonOf(update, "Save").Visible);

                    var installerUrl = new Uri(new Uri(_service.ServiceUrl), "/files/MyMeetingSetup.exe").ToString();
                    // The given checksum does not match the installer, so the job is expected to
                    // show the invalid-checksum box and dispose the Update form.
                    Model.Instance.DownloadUpdate(new LatestSoftwareInfo { DownloadUrl = installerUrl, Checksum = "0" });
                    Ui.PumpUntil(() => update.IsDisposed);
                    Assert.Equal(new[] { Resources.MsgInvalidInstallerChecksumTitle }, Ui.MessageBoxCaptions);
                });
        }

        [Fact]
        public void Step4_ScheduleMeetingOpensTheRoomsInvitationAndUsesTheCacheWhenTheServiceIsDown()
        {
            Ui.Run(() =>
                {
                    var outlook = new Outlook.Application();
                    var start = new DateTime(2026, 12, 14, 10, 0, 0);
                    // Scheduling is expected to take the selected calendar slot, here 10:00 to
                    // 11:00, as the meeting's start and end.
                    outlook.ActiveExplorer().CurrentView = new Outlook.CalendarView { SelectedStartTime = start, SelectedEndTime = start.AddHours(1) };

                    Model.Instance.ScheduleMeetingOrLogin();
                    var appointment = (Outlook.AppointmentItem)outlook.ActiveInspector().CurrentItem;
                    Assert.Equal((string)_room["name"], appointment.Location);
                    Assert.Equal((string)_room["invite-text"], Encoding.ASCII.GetString(appointment.RTFBody));
                    Assert.Equal(Outlook.OlMeetingStatus.olMeeting, appointment.MeetingStatus);
                    Assert.Equal(start, appointment.Start);
                    Assert.Equal(start.AddHours(1), appointment.End);

                    // With the service down, the second call can only use the room and invitation
                    // cached earlier. The finally restarts the service even if scheduling throws,
                    // so the later steps still reach it.
                    _service.Stop();
                    try
                    {
                        Model.Instance.ScheduleMeetingOrLogin();
                    }
                    finally
                    {
                        _service.Start();
                    }
                    var offline = (Outlook.AppointmentItem)outlook.ActiveInspector().CurrentItem;
                    // A different item shows that a new appointment was opened rather than the
                    // first one being reused.
                    Assert.NotSame(appointment, offline);
                    Assert.Equal((string)_room["invite-text"], Encoding.ASCII.GetString(offline.RTFBody));
                    Assert.Empty(Ui.MessageBoxCaptions);
                });
        }

        [Fact]
        public void Step5_AddMeetingTextAppendsTheInvitationToAnRtfBodyOnly()
        {
            Ui.Run(() =>
                {
                    var outlook = new Outlook.Application();
                    Outlook.AppointmentItem appointment = outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                    appointment.RTFBody = Encoding.ASCII.GetBytes(@"{\rtf1\ansi Agenda: budget\par}");
                    // Displaying the item makes it the active inspector, which the job edits.
                    appointment.Display();

                    Model.Instance.AddMeetingTextOrLogin();
                    // A RichTextBox turns the RTF into visible text, so the asserts don't depend
                    // on how the control words are laid out.
                    var text = PlainText(appointment.RTFBody);
                    Assert.Contains("Agenda: budget", text);
                    Assert.Contains("Join the video meeting in Anna's meeting room", text);
                    Assert.Equal((string)_room["name"], appointment.Location);

                    // Changing the editor to HTML must make the job refuse and leave the body
                    // alone.
                    outlook.ActiveInspector().EditorType = Outlook.OlEditorType.olEditorHTML;
                    var body = appointment.RTFBody;
                    Model.Instance.AddMeetingTextOrLogin();
                    // Assert.Same compares references, so it checks that RTFBody still returns the
                    // very array read before the call.
                    Assert.Same(body, appointment.RTFBody);
                    Assert.Equal(new[] { Resources.MsgNotSupportedFormatTitle }, Ui.MessageBoxCaptions);
                });
        }

        [Fact]
        public void Step6_AboutShowsTheBrandingAndItsSupportLinkOpensAMail()
        {
            Ui.Run(() =>
                {
                    var settings = Model.Instance.Settings;
                    Model.Instance.ShowAboutDialog();
                    var about = Ui.Open<About>();
                    Assert.Equal(settings.Name, about.Controls["name"].Text);
                    Assert.Equal(settings.TermsOfService, about.Controls["termsOfService"].Text);

                    var link = (LinkLabel)about.Controls["supportEmail"];
                    // OnLinkClicked is protected, so reflection raises the click with the first
                    // link, as a user's click would.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    var mail = (Outlook.MailItem)new Outlook.Application().ActiveInspector().CurrentItem;
                    Assert.Equal("support@meetings.example", mail.To);
                    Assert.Equal("Support request", mail.Subject);
                    // Closing About keeps Ui.Open from finding it in later steps.
                    about.Close();
                });
        }

        [Fact]
        public void Step7_AnErrorInAJobIsReportedWithTheLogFile()
        {
            Ui.Run(() =>
                {
                    // The account without a room: once the refresh has taken it, scheduling gets a 404.
                    Assert.True(Model.Instance.ProcessNewCredentials("bob", "bob-pass".ToSecureString()));
                    // Bob has no room, so a null room name shows that the refresh has taken the
                    // new account.
                    Ui.PumpUntil(() => Model.Instance.Settings.VideoMeetingRoomName == null);

                    // Yes accepts the error-report prompt, so the report is sent to the service.
                    // Single then requires exactly one exception-*.json file in the data folder
                    // for the whole run.
                    Ui.Answer = DialogResult.Yes;
                    Model.Instance.ScheduleMeeting();
                    Assert.Equal(new[] { string.Format(Resources.MsgAskUserToSendErrorReportTitle, "Sample Meetings") }, Ui.MessageBoxCaptions);
                    var report = JObject.Parse(File.ReadAllText(Directory.GetFiles(_service.DataFolder, "exception-*.json").Single()));
                    Assert.Equal("bob", (string)report["username"]);
                    Assert.Equal("Resource not found", (string)report["msg"]);
                    // The report's file field carries the log, which must contain the line the
                    // failing job wrote.
                    Assert.Contains("ScheduleMeeting: exception thrown", (string)report["file"]);
                });
        }

        /// <summary>
        /// Returning false while no Credentials form is open keeps the step queued; true means the
        /// fields are filled and the click is posted, so Ui drops the step.
        /// </summary>
        private static bool SignIn(string userName, string password)
        {
            var credentials = Ui.Open<Credentials>();
            if (credentials == null)
            {
                return false;
            }
            credentials.Controls["userName"].Text = userName;
            credentials.Controls["password"].Text = password;
            // Clicked from the message loop, so that the timer which answers message boxes runs meanwhile.
            credentials.BeginInvoke(new Action(ButtonOf(credentials, "OK").PerformClick));
            return true;
        }

        private static Button ButtonOf(Form form, string text)
        {
            // Single throws when no button, or more than one, has this text, so a relabelled
            // button fails the test here.
            return form.Controls.OfType<Button>().Single(b => b.Text == text);
        }

        private static string PlainText(byte[] rtf)
        {
            // The RTF bytes are decoded as ASCII, which holds for the plain RTF these tests write.
            using (var box = new RichTextBox { Rtf = Encoding.ASCII.GetString(rtf) })
            {
                return box.Text;
            }
        }
    }

    /// <summary>
    /// Runs a class's tests in the order of their names.
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Names are compared as strings, so a Step10 would sort before Step2; the step numbers
            // stay single digits.
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
        }
    }
}

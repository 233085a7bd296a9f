/*
 * Model is the add-in's central controller. It holds the settings, a client for the remote
 * service, and a Windows Forms timer that refreshes data in the background. It puts the meeting
 * room invitation into Outlook appointments, downloads updates and checks their SHA1 checksum, and
 * reports errors. Settings and the Model are static lazy singletons, and branding goes out through
 * a static, lock-guarded list of weak references to UI elements. The timer fires 5 s after start
 * and then every 4 h. RaiseSettingsUpdate brings the next tick back to 5 s. DownloadUpdate needs
 * the update dialog that AskUserAndUpdate creates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows.Forms;
using Seldadex.Outlook.AddIn.Interfaces;
using Seldadex.Outlook.AddIn.Properties;
using Seldadex.Outlook.AddIn.Views;
using Seldadex.Outlook.Common;
using Seldadex.Outlook.Common.ServiceModel;
using Seldadex.Outlook.Common.ServiceModel.Exceptions;
using NLog;

namespace Seldadex.Outlook.AddIn.Models
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal class Model : IModel
    {
        private const string AppointmentSubjectText = "";
        /// <summary>
        /// 4 * 3600 * 1000 = 14,400,000 ms, well inside int range; UpdateTimerOnTick switches to
        /// this interval on every tick, so it applies from the second tick on.
        /// </summary>
        private const int DefaultUpdateTimerIntervalMs = 4 * 3600 * 1000; // 4h
        /// <summary>
        /// 5 * 1000 = 5,000 ms; used for the first tick after construction and each time
        /// RaiseSettingsUpdate restarts the timer.
        /// </summary>
        private const int SmallUpdateTimerIntervalMs = 5 * 1000; // 5s
        /// <summary>
        /// UI elements that receive ApplyBranding after a branding refresh; weak references let a
        /// registered element be collected, and dead entries are pruned both on registration and
        /// during the branding pass.
        /// </summary>
        private static readonly List<WeakReference> _brandableUIList = new List<WeakReference>();
        private static readonly object _brandableUIListLock = new object();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The settings file is read once, on the first access of the Settings property; Lazy's
        /// default thread-safe mode keeps concurrent first calls from loading it twice.
        /// </summary>
        private static readonly Lazy<Settings> _settingsInstance = new Lazy<Settings>(() =>
            {
                var instance = new Settings();
                instance.LoadFromFile();
                return instance;
            });
        /// <summary>
        /// Instance creates the Model on first access, and its constructor reads Settings, so the
        /// settings file is loaded at that moment at the latest.
        /// </summary>
        private static readonly Lazy<IModel> _modelInstance = new Lazy<IModel>(() => new Model());
        /// <summary>
        /// Replaced with a fresh client on every timer tick so changed credentials or proxy values
        /// take effect; CheckCredentials uses its own temporary client instead.
        /// </summary>
        private ServiceClient _serviceClient;
        private readonly Timer _updateTimer;
        /// <summary>
        /// Set only by AskUserAndUpdate and not cleared in this class, so it gates creation of a
        /// second update dialog and guards the download event handlers.
        /// </summary>
        private Update _updateDialog;
        /// <summary>
        /// Kept in a field so CancelDownloadingUpdate can reach the download started by
        /// DownloadUpdate.
        /// </summary>
        private WebClient _updateDownloaderWebClient;
        /// <summary>
        /// Chooses how ScheduleMeeting writes the appointment's RTF body.
        /// </summary>
        private readonly bool _office2007Installed;

        /// <summary>
        /// Native export that writes RTF through MAPI; CharSet.Ansi marshals the string as ANSI,
        /// and its integer result is translated by SetAppointmentRTFBodyUsingMAPI.
        /// </summary>
        [DllImport("Vmr.Outlook.MAPI.dll", CharSet = CharSet.Ansi)]
        static extern int SetAppointmentRTFBody(IntPtr pUnknown, string str);

        public Model()
        {
            Logger.Info("----- Add-in is starting -----");
            // Built from whatever is stored at startup, even when the settings are empty; the
            // timer replaces it before any background request.
            _serviceClient = new ServiceClient(Settings.UserName, Settings.Password, Settings.UseProxy,
                                               Settings.ProxyAddress, Settings.ProxyPort, Settings.ProxyUserName,
                                               Settings.ProxyPassword,
                                               Settings.ServiceUrl);
            _office2007Installed = Helpers.IsOffice2007Installed();

            // A Windows Forms timer raises Tick on the UI thread, so the tick handler can show
            // message boxes and dialogs directly.
            _updateTimer = new Timer { Interval = SmallUpdateTimerIntervalMs }; // First update will be in 5s 
            _updateTimer.Tick += UpdateTimerOnTick;
            // Without stored credentials the timer stays stopped; ProcessNewCredentials starts it
            // through RaiseSettingsUpdate once valid credentials are saved.
            if (!Settings.IsEmpty)
            {
                _updateTimer.Start();
            }
        }

        /// <summary>
        /// Scans backwards so RemoveAt does not shift unvisited entries, and compares by reference.
        /// For example, with [dead, A] and registering A: i=1 matches A, i=0 is removed, and the
        /// list ends as [A] with nothing added.
        /// </summary>
        public void RegisterBrandableUI(IBrandable brandable)
        {
            lock (_brandableUIListLock)
            {
                var targetExists = false;

                for (var i = _brandableUIList.Count - 1; i >= 0; i--)
                {
                    if (_brandableUIList[i].IsAlive)
                    {
                        if (_brandableUIList[i].Target == brandable)
                            targetExists = true;
                    }
                    else
                        _brandableUIList.RemoveAt(i);
                }

                if (!targetExists)
                    _brandableUIList.Add(new WeakReference(brandable));
            }
        }

        /// <summary>
        /// Opens an unsent mail addressed to the branded support address; any failure goes to
        /// SendException.
        /// </summary>
        public void CreateSupportRequestMail()
        {
            try
            {
                var outlookApp = new Outlook.Application();
                Outlook.MailItem email = outlookApp.CreateItem(Outlook.OlItemType.olMailItem);
                if (email != null)
                {
                    email.Subject = "Support request";
                    email.To = Settings.SupportEmail;
                    email.Display();
                }
            }
            catch (Exception ex)
            {
                SendException("CreateSupportRequestMail", ex);
            }
        }

        public void RunInstaller(string fileName)
        {
            // UseShellExecute = false starts the file directly as an executable with the
            // silent-upgrade argument; the method does not wait for the installer to finish.
            var process = new Process { StartInfo = new ProcessStartInfo(fileName) { UseShellExecute = false, Arguments = Helpers.SilentUpgradeSetupStartArgument } };

            try
            {
                // Start failures are only logged; the user gets no message from this method.
                process.Start();
            }
            catch (Win32Exception exception)
            {
                Logger.ErrorException("Cannot start installer of the new version", exception);
            }
            catch (InvalidOperationException exception)
            {
                Logger.ErrorException("Cannot start installer of the new version", exception);
            }
        }

        /// <summary>
        /// The filter is built from the file's extension: for "setup.exe" the extension is ".exe"
        /// and the filter becomes "Executable file (.exe)|*.exe".
        /// </summary>
        public void SaveInstaller(string downloadedInstallerFullPath, string fileName)
        {
            var extension = Path.GetExtension(fileName);

            var saveFileDialog = new SaveFileDialog
                {
                    OverwritePrompt = true,
                    FileName = fileName,
                    DefaultExt = extension,
                    Title = Resources.MsgSaveInstallerDialogTitle,
                    Filter = String.Format("Executable file ({0})|*{0}", extension)
                };

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                Logger.Info("Installer has been saved to " + saveFileDialog.FileName);
                // Overwrite is allowed because OverwritePrompt already asked the user; copy errors
                // are not caught here and reach the caller.
                File.Copy(downloadedInstallerFullPath, saveFileDialog.FileName, true);
                MessageBox.Show(Resources.MsgInstallerSaved, Resources.MsgInstallerSavedTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

        }

        /// <summary>
        /// Requires _updateDialog, which AskUserAndUpdate creates. Each call uses a new WebClient,
        /// and the handlers are attached before the asynchronous download starts.
        /// </summary>
        public void DownloadUpdate(LatestSoftwareInfo versionInfo)
        {
            Logger.Info("User agreed to download update");

            _updateDialog.ShowProgressView();
            _updateDownloaderWebClient = new WebClient();
            _updateDownloaderWebClient.DownloadProgressChanged += UpdateDownloaderWebClientOnDownloadProgressChanged;
            _updateDownloaderWebClient.DownloadFileCompleted += UpdateDownloaderWebClientOnDownloadFileCompleted;

            // GetTempFileName creates an empty temporary file, which the download then overwrites.
            var fileName = Path.GetTempFileName();
            // The user state carries the temp path and version info to the completion handler,
            // which needs both for the checksum check.
            _updateDownloaderWebClient.DownloadFileAsync(new Uri(versionInfo.DownloadUrl), fileName, new Tuple<string, LatestSoftwareInfo>(fileName, versionInfo));
        }

        /// <summary>
        /// Runs when the download ends: a cancellation returns without touching the dialog, an
        /// error is logged and shown, and success moves on to the checksum check.
        /// </summary>
        private void UpdateDownloaderWebClientOnDownloadFileCompleted(object sender, AsyncCompletedEventArgs asyncCompletedEventArgs)
        {
            if (_updateDialog != null)
            {
                if (asyncCompletedEventArgs.Cancelled)
                {
                    Logger.Info("Installer downloading has been canceled");
                    return;
                }

                if (asyncCompletedEventArgs.Error != null)
                {
                    var errorText = string.Format(Resources.MsgDownloadNewVersionFailed, asyncCompletedEventArgs.Error.Message);

                    Logger.ErrorException(errorText, asyncCompletedEventArgs.Error);
                    MessageBox.Show(errorText, Resources.MsgDownloadNewVersionFailedTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    Logger.Info("Installer downloading is completed");

                    var data = (Tuple<string, LatestSoftwareInfo>)asyncCompletedEventArgs.UserState;
                    var installerFullPath = data.Item1;
                    var versionInfo = data.Item2;

                    Logger.Info("Calculating installer checksum");
                    bool result;
                    // The stream is disposed before the path goes to the dialog, so the installer
                    // file is no longer held open when it is run or copied.
                    using (var fs = new FileStream(installerFullPath, FileMode.Open, FileAccess.Read))
                    {
                        var hash = Helpers.CalculateSHA1(fs);
                        // The match ignores letter case, so the same digest written in upper or
                        // lower case is accepted.
                        result = hash.Equals(versionInfo.Checksum, StringComparison.InvariantCultureIgnoreCase);
                    }

                    if (result)
                    {
                        _updateDialog.SetProgressComplete(installerFullPath);
                    }
                    else
                    {
                        // Passing null tells the dialog the download produced no usable installer.
                        _updateDialog.SetProgressComplete(null);

                        var errorText = Resources.MsgInvalidInstallerChecksum;
                        Logger.Error(errorText);
                        MessageBox.Show(errorText, Resources.MsgInvalidInstallerChecksumTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        public void CancelDownloadingUpdate()
        {
            // CancelAsync makes the completion handler run with Cancelled set; when no download is
            // running, this does nothing.
            if (_updateDownloaderWebClient != null && _updateDownloaderWebClient.IsBusy)
            {
                Logger.Info("User canceled installer downloading");
                _updateDownloaderWebClient.CancelAsync();
            }
        }

        /// <summary>
        /// Without stored credentials, this opens the login dialog instead of editing the
        /// appointment.
        /// </summary>
        public void AddMeetingTextOrLogin()
        {
            if (Settings.IsEmpty)
            {
                ShowCredentialsDialog();
                return;
            }

            try
            {
                string invitationText;
                string videoMeetingRoomName;

                // A null invitation means no room is known; the helper has already told the user,
                // so nothing is edited.
                GetInvitationTextAndRoomName(out invitationText, out videoMeetingRoomName);

                if (invitationText != null)
                {
                    var outlookApp = new Outlook.Application();
                    var activeInspector = outlookApp.ActiveInspector();

                    var appointment = activeInspector.CurrentItem as Outlook.AppointmentItem;
                    if (appointment != null)
                    {
                        // Only RTF and Word editors keep an RTF body this code can splice into;
                        // other editor types get a message instead.
                        if (activeInspector.EditorType == Outlook.OlEditorType.olEditorRTF ||
                            activeInspector.EditorType == Outlook.OlEditorType.olEditorWord)
                        {
                            // One box holds the existing body and the other parses the invitation.
                            // Selecting an empty range at the end of the body and assigning
                            // SelectedRtf appends the invitation after the existing text.
                            using (var rtfLinkBox = new RichTextBox())
                            using (var rtfTextBox = new RichTextBox())
                            {
                                using (var ms = new MemoryStream())
                                {
                                    ms.Write(appointment.RTFBody, 0, appointment.RTFBody.Length);
                                    ms.Seek(0, SeekOrigin.Begin);
                                    rtfTextBox.LoadFile(ms, RichTextBoxStreamType.RichText);
                                }

                                using (var ms = new MemoryStream())
                                {
                                    // The invitation text is loaded as RTF markup; Encoding.ASCII
                                    // turns any non-ASCII character into '?'.
                                    var asciiBytes = Encoding.ASCII.GetBytes(invitationText);
                                    ms.Write(asciiBytes, 0, asciiBytes.Length);
                                    ms.Seek(0, SeekOrigin.Begin);
                                    rtfLinkBox.LoadFile(ms, RichTextBoxStreamType.RichText);
                                }

                                rtfTextBox.Select(rtfTextBox.TextLength, 0);
                                rtfTextBox.SelectedRtf = rtfLinkBox.Rtf;
                                appointment.Location = videoMeetingRoomName;
                                // The room name is set as the location, and the merged document
                                // goes back as ASCII bytes, replacing the whole body.
                                appointment.RTFBody = Encoding.ASCII.GetBytes(rtfTextBox.Rtf);
                            }
                        }
                        else
                        {
                            MessageBox.Show(Resources.MsgNotSupportedFormat, Resources.MsgNotSupportedFormatTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SendException("AddMeetingText", ex);
            }
        }

        /// <summary>
        /// Tries the quick request first and falls back to the cached settings only on
        /// WebException; other exceptions reach the caller's catch-all.
        /// </summary>
        private void GetInvitationTextAndRoomName(out string invitationText, out string videoMeetingRoomName)
        {
            string displayedInvitationText = null;
            string displayedVideoMeetingRoomName = null;

            var serverIsNotAvailable = false;
            VideoMeetingRoom videoMeetingRoom;
            try
            {
                videoMeetingRoom = _serviceClient.GetVideoMeetingRoomQuick();

                if (videoMeetingRoom != null)
                {
                    displayedInvitationText = videoMeetingRoom.InvitationText;
                    displayedVideoMeetingRoomName = videoMeetingRoom.Name;
                }
            }
            catch (WebException ex)
            {
                serverIsNotAvailable = true;
                Logger.InfoException("Cannot get updated invitation text and room name, using cached version", ex);
            }

            // The cached values are the fallback for an unreachable server.
            string usedInvitationText = Settings.InvitationText;
            string usedVideoMeetingRoomName = Settings.VideoMeetingRoomName;

            if (!serverIsNotAvailable)
            {
                // Server is available and all outdated information and is updated by model
                if (displayedInvitationText != Settings.InvitationText)
                {
                    // When the server answered, its values win even if they are null, so a room
                    // removed on the server shows the no-room message. For example, with "A"
                    // cached and "B" from the server, "B" is used and the timer is rearmed for 5 s
                    // so the full refresh saves it; nothing is saved here.
                    usedInvitationText = displayedInvitationText;
                    RaiseSettingsUpdate();
                }
                // A changed room name alone is used but does not rearm the timer.
                if (displayedVideoMeetingRoomName != Settings.VideoMeetingRoomName)
                {
                    usedVideoMeetingRoomName = displayedVideoMeetingRoomName;
                }
            }

            if (usedInvitationText == null)
            {
                // Shown whenever no invitation text is available; the caller then skips its work
                // because invitationText is null.
                MessageBox.Show(Resources.MsgScheduleMeetingNoVirtualMeetingRoom, Resources.MsgScheduleMeetingNoVirtualMeetingRoomTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

            invitationText = usedInvitationText;
            videoMeetingRoomName = usedVideoMeetingRoomName;
        }

        private void UpdateDownloaderWebClientOnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs downloadProgressChangedEventArgs)
        {
            if (_updateDialog != null)
            {
                // Forwards the download percentage (0–100) to the dialog when one exists.
                _updateDialog.SetProgress(downloadProgressChangedEventArgs.ProgressPercentage);
            }
        }

        /// <summary>
        /// Runs three independent refresh steps in order: room, branding, then version.
        /// </summary>
        private void UpdateTimerOnTick(object sender, EventArgs eventArgs)
        {
            // Every tick after the first, and every tick after RaiseSettingsUpdate, sets the long
            // interval back, so the 5 s interval applies to only one tick.
            _updateTimer.Interval = DefaultUpdateTimerIntervalMs;
            // Recreated so that credentials or proxy settings saved since the last tick are used.
            _serviceClient = new ServiceClient(Settings.UserName, Settings.Password, Settings.UseProxy, Settings.ProxyAddress, Settings.ProxyPort, Settings.ProxyUserName, Settings.ProxyPassword, Settings.ServiceUrl);
            Logger.Info("Backround update started");

            // A WebException inside a step is logged and the next step still runs.
            // AuthorizationFailedException and any other exception skip all remaining steps and
            // reach the catches below.
            try
            {
                {
                    // Get room services
                    string invitationText = null;
                    string videoMeetingRoomName = null;

                    var serverIsNotAvailable = false;
                    try
                    {
                        // NotFoundException means the account has no room; the values stay null
                        // and are then saved, which clears the cached room. A WebException leaves
                        // the cache unchanged.
                        var videoMeetingRoom = _serviceClient.GetVideoMeetingRoom();
                        if (videoMeetingRoom != null)
                        {
                            invitationText = videoMeetingRoom.InvitationText;
                            videoMeetingRoomName = videoMeetingRoom.Name;
                        }
                    }
                    catch (NotFoundException)
                    {
                        Logger.Info("Account does not have a personal virtual meeting room");
                    }
                    catch (WebException ex)
                    {
                        Logger.InfoException("Error getting default video meeting room invitation text", ex);
                        serverIsNotAvailable = true;
                    }

                    // Update model if server is available
                    if (!serverIsNotAvailable)
                    {
                        Settings.InvitationText = invitationText;
                        Settings.VideoMeetingRoomName = videoMeetingRoomName;
                        Settings.Save();
                        Logger.Info("Default video meeting room invitation text has been updated");
                    }
                }

                {
                    // Get branding
                    Branding branding = null;
                    // If GetBranding succeeds but GetTermsOfService throws a WebException,
                    // branding is still applied below, with termsOfService left empty.
                    var termsOfService = string.Empty;
                    try
                    {
                        branding = _serviceClient.GetBranding();
                        termsOfService = _serviceClient.GetTermsOfService(branding);
                    }
                    catch (WebException ex)
                    {
                        Logger.InfoException("Error getting branding data", ex);
                    }

                    if (branding != null)
                    {
                        try
                        {
                            // Names and support contacts are assigned before the images are
                            // fetched, so an image WebException leaves them set in memory but
                            // skips SaveImages and ApplyBranding.
                            Settings.TermsOfService = termsOfService;

                            Settings.Name = branding.ServiceDescription.Name;
                            Settings.SupportEmail = branding.Support.Email;
                            Settings.SupportWeb = branding.Support.Web;
                            
                            var logoImage = _serviceClient.GetImage(branding.ServiceDescription.LogoImageUrl);
                            var iconImage = _serviceClient.GetImage(branding.ServiceDescription.IconImageUrl);

                            Settings.SaveImages(logoImage, iconImage);

                            // Same backwards scan as RegisterBrandableUI: live elements get
                            // ApplyBranding, and dead references are removed under the shared
                            // lock.
                            lock (_brandableUIListLock)
                            {
                                for (var i = _brandableUIList.Count - 1; i >= 0; i--)
                                {
                                    if (_brandableUIList[i].IsAlive)
                                        ((IBrandable)_brandableUIList[i].Target).ApplyBranding();
                                    else
                                        _brandableUIList.RemoveAt(i);
                                }
                            }

                            Logger.Info("Branding info has been updated");
                        }
                        catch (WebException ex)
                        {
                            Logger.InfoException("Error downloading images", ex);
                        }
                    }
                }

                {
                    // Get software version info
                    LatestSoftwareInfo versionInfo = null;
                    // Any WebException from the version query or the change log fetch is logged
                    // here, and the tick goes on.
                    try
                    {
                        versionInfo = GetLatestVersionInfo();
                    }
                    catch (WebException ex)
                    {
                        Logger.InfoException("Error getting latest version info", ex);
                    }

                    if (versionInfo != null)
                    {
                        try
                        {
                            // The dialog is shown modelessly, so the tick returns right away.
                            AskUserAndUpdate(versionInfo);
                        }
                        catch (WebException ex)
                        {
                            Logger.InfoException("Error getting latest version info", ex);
                        }
                    }
                }
            }
            catch (AuthorizationFailedException)
            {
                // This message appears on every tick whose requests are rejected, while the 4 h
                // interval stays in force.
                Logger.Warn("Cannot update data. Wrong user name or password. User={0}", Settings.UserName);
                MessageBox.Show(string.Format(Resources.MsgWrongCredentials, Settings.Name),
                    string.Format(Resources.MsgWrongCredentialsTitle, Settings.Name), MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged, and the user is offered an error report.
                SendException("UpdateTimerOnTick", ex);
            }
        }

        private void AskUserAndUpdate(LatestSoftwareInfo versionInfo)
        {
            // Opens a dialog only when the server reports a newer version and none has been
            // created yet.
            if (versionInfo.UpdateAvailable && _updateDialog == null)
            {
                Logger.Info("New software version is available. Current version {0}, new version {1}.", Settings.CurrentVersion, versionInfo.Version);
                _updateDialog = new Update(versionInfo);
                _updateDialog.Show();
            }
        }

        public void ShowCredentialsDialog()
        {
            try
            {
                // Modal; the dialog receives this model and blocks until it closes.
                var credentials = new Credentials(this);
                credentials.ShowDialog();
            }
            catch (Exception ex)
            {
                SendException("ShowCredentialsDialog", ex);
            }
        }

        private void SetAppointmentRTFBodyUsingMAPI(Outlook.AppointmentItem item, string invitationText)
        {
            int retValue;
            // GetIUnknownForObject adds a COM reference; the finally block releases it even when
            // the native call throws.
            var messageUnknown = Marshal.GetIUnknownForObject(item.MAPIOBJECT);

            try
            {
                retValue = SetAppointmentRTFBody(messageUnknown, invitationText);
            }
            finally
            {
                Marshal.Release(messageUnknown);
            }

            // Codes 1 through 6 become exceptions describing the failed MAPI step; any other
            // return value counts as success.
            switch (retValue)
            {
                case 1:
                    throw new InvalidOperationException("QueryInterface failed on IUnknown for IID_Message");
                case 2:
                    throw new InvalidOperationException("QueryInterface failed on IMessage for IID_IMAPIProp");
                case 3:
                    throw new InvalidOperationException("Unknown Error on receiving the Pointer to MAPI Properties");
                case 4:
                    throw new InvalidOperationException("Error writing to RTF stream");
                case 5:
                    throw new InvalidOperationException("Error getting RTF stream");
                case 6:
                    throw new InvalidOperationException("Error getting PR_RTF_COMPRESSED property");
            }
        }

        /// <summary>
        /// Builds a new meeting from the invitation and opens it for editing without saving.
        /// </summary>
        public void ScheduleMeeting()
        {
            try
            {
                string invitationText;
                string videoMeetingRoomName;

                GetInvitationTextAndRoomName(out invitationText, out videoMeetingRoomName);

                if (invitationText != null)
                {
                    var outlookApp = new Outlook.Application();
                    Outlook.AppointmentItem item = outlookApp.CreateItem(Outlook.OlItemType.olAppointmentItem);
                    if (item != null)
                    {
                        try
                        {
                            // When the active explorer shows a calendar, the meeting takes the
                            // selected time range; a COM failure here is only logged, and the
                            // meeting keeps its default times.
                            Outlook.Explorer explorer = outlookApp.ActiveExplorer();
                            if (explorer != null)
                            {
                                var view = explorer.CurrentView as Outlook.CalendarView;

                                if (view != null)
                                {
                                    item.Start = view.SelectedStartTime;
                                    item.End = view.SelectedEndTime;
                                }
                            }
                        }
                        catch (COMException ex)
                        {
                            Logger.WarnException("Cannot set appointment period", ex);
                        }

                        // olMeeting makes the item a meeting with attendees rather than a plain
                        // appointment.
                        item.MeetingStatus = Outlook.OlMeetingStatus.olMeeting;
                        item.Location = videoMeetingRoomName;
                        item.Subject = AppointmentSubjectText;
                        // On Office 2007 the body goes through the native MAPI writer; otherwise
                        // the invitation's RTF is assigned as ASCII bytes.
                        if(_office2007Installed)
                        {
                            SetAppointmentRTFBodyUsingMAPI(item, invitationText);
                        }
                        else
                        {
                            item.RTFBody = Encoding.ASCII.GetBytes(invitationText);
                        }
                        item.Display();
                    }
                }
            }
            catch (Exception ex)
            {
                SendException("ScheduleMeeting", ex);
            }
        }

        public Settings Settings
        {
            // Every caller shares the single lazily loaded Settings instance.
            get { return _settingsInstance.Value; }
        }

        public static IModel Instance
        {
            get { return _modelInstance.Value; }
        }

        /// <summary>
        /// Same login guard as AddMeetingTextOrLogin, in front of ScheduleMeeting.
        /// </summary>
        public void ScheduleMeetingOrLogin()
        {
            if (Settings.IsEmpty)
            {
                ShowCredentialsDialog();
                return;
            }

            ScheduleMeeting();
        }

        /// <summary>
        /// Always logs the exception, then sends a report with the log contents and environment
        /// details only if the user answers Yes.
        /// </summary>
        private void SendException(string methodName, Exception exception)
        {
            Logger.ErrorException(string.Format("{0}: exception thrown. {1}", methodName, exception.Message), exception);

            if (MessageBox.Show(Resources.MsgAskUserToSendErrorReport, string.Format(Resources.MsgAskUserToSendErrorReportTitle, Settings.Name), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                var outlookVersion = "unknown";

                // Finds a loaded assembly whose name is "office" in any letter case and reads the
                // product version from its file; without one, "unknown" is sent.
                var officeAssembly =
                    AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(i => i.GetName().Name.ToLower() == "office");
                if (officeAssembly != null)
                {
                    outlookVersion = FileVersionInfo.GetVersionInfo(officeAssembly.Location).ProductVersion;
                }

                var logFileData = @"Cannot load log file: ";

                try
                {
                    // On success the prefix is replaced by the log text; an IO or security error
                    // appends its message to the "Cannot load log file" prefix.
                    logFileData = File.ReadAllText(Settings.LogFilePath);
                }
                catch (IOException ex)
                {
                    logFileData += ex.Message;
                }
                catch (SecurityException ex)
                {
                    logFileData += ex.Message;
                }
                try
                {
                    // Only WebException is caught around the send; any other exception from it
                    // leaves this method.
                    _serviceClient.SendException(logFileData, exception.Message, Settings.UserName,
                                                 Environment.OSVersion.ToString(), outlookVersion,
                                                 Settings.CurrentVersion.ToString(CultureInfo.InvariantCulture),
                                                 exception.StackTrace);
                }
                catch (WebException ex)
                {
                    MessageBox.Show(string.Format(Resources.MsgCannotSendErrorReport, ex.Message),
                                    string.Format(Resources.MsgCannotSendErrorReportTitle, Settings.Name),
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Stopping and starting restarts the countdown, so the next tick comes in 5 s. It also
        /// starts a timer that never ran because the settings were empty at construction.
        /// </summary>
        private void RaiseSettingsUpdate()
        {
            _updateTimer.Stop();
            _updateTimer.Interval = SmallUpdateTimerIntervalMs; // First update will be in 5s 
            _updateTimer.Start();
        }

        public void ShowAboutDialog()
        {
            try
            {
                // Modeless, so the About window does not block Outlook.
                var about = new About(this);
                about.Show();
            }
            catch (Exception ex)
            {
                SendException("ShowAboutDialog", ex);
            }
        }

        /// <summary>
        /// Returns true when the server accepts the credentials. They are saved, and a refresh is
        /// scheduled, only when the user name or password differs from the stored one. Rejected
        /// credentials show a message and return false, and unexpected errors are reported and also
        /// return false.
        /// </summary>
        public bool ProcessNewCredentials(string userName, SecureString password)
        {
            try
            {
                if (CheckCredentials(userName, password))
                {
                    // Passwords are compared through ToOrdinaryString on both values.
                    if (Settings.UserName != userName || Settings.Password.ToOrdinaryString() != password.ToOrdinaryString())
                    {
                        Settings.UserName = userName;
                        Settings.Password = password;
                        Settings.Save();

                        RaiseSettingsUpdate();
                    }

                    return true;
                }

                MessageBox.Show(Resources.Credentials_MsgWrongCredentials, Resources.Credentials_MsgWrongCredentialsTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendException("ProcessNewCredentials", ex);
                return false;
            }
        }

        /// <summary>
        /// Tests the given credentials with a temporary client using the stored proxy settings.
        /// Success means GetBranding returned a non-null result.
        /// </summary>
        private bool CheckCredentials(string userName, SecureString password)
        {
            Branding branding = null;
            try
            {
                if (Settings.UseProxy)
                {
                    // Logs the proxy address, port and user only, not the proxy password.
                    Logger.Info("Using proxy server '{0}:{1}', user='{2}'", Settings.ProxyAddress, Settings.ProxyPort, Settings.ProxyUserName);
                }

                var serviceClient = new ServiceClient(userName, password, Settings.UseProxy, Settings.ProxyAddress, Settings.ProxyPort, Settings.ProxyUserName, Settings.ProxyPassword, Settings.ServiceUrl);

                branding = serviceClient.GetBranding();
            }
            catch (AuthorizationFailedException)
            {
                Logger.Warn("Error checking credentials. Wrong user name or password. User={0}", userName);
            }
            catch (WebException ex)
            {
                Logger.InfoException("Error checking credentials", ex);
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Unknown error", ex);
                // Only authorization and web failures become false; anything else is logged and
                // rethrown to ProcessNewCredentials.
                throw;
            }

            return branding != null;
        }

        /// <summary>
        /// A WebException from the version query is logged and yields null, so the caller sees no
        /// update.
        /// </summary>
        private LatestSoftwareInfo GetLatestVersionInfo()
        {
            LatestSoftware latestSoftware = null;
            try
            {
                latestSoftware = _serviceClient.GetLatestSoftware();
            }
            catch (WebException ex)
            {
                Logger.ErrorException("Error getting latest software version data", ex);
            }

            if (latestSoftware != null)
            {
                var result = new LatestSoftwareInfo
                {
                    UpdateAvailable = Settings.CurrentVersion < latestSoftware.Version,
                    Version = latestSoftware.Version,
                    DownloadUrl = latestSoftware.DownloadUrl,
                    Checksum = latestSoftware.Checksum
                };

                if (result.UpdateAvailable)
                {
                    // The change log is fetched only when an update is offered; its WebException
                    // propagates to the tick's version step.
                    result.ChangeLog = _serviceClient.GetChangeLog(latestSoftware);
                }

                return result;
            }

            return null;
        }
    }
}

/*
 * Declares what the ribbon and the views ask of the model: the ribbon registers itself for
 * branding and forwards its buttons, and the views read Settings and hand over credentials, update
 * choices and support requests.
 */
using System.Security;
using Seldadex.Outlook.AddIn.Models;
using Seldadex.Outlook.Common;

namespace Seldadex.Outlook.AddIn.Interfaces
{
    /// <summary>
    /// The add-in's model: the jobs that the ribbon and the views call.
    /// </summary>
    public interface IModel
    {
        Settings Settings { get; }
        void RegisterBrandableUI(IBrandable brandable);
        void CreateSupportRequestMail();
        void RunInstaller(string fileName);
        void SaveInstaller(string downloadedInstallerFullPath, string fileName);
        void DownloadUpdate(LatestSoftwareInfo versionInfo);
        void CancelDownloadingUpdate();
        void AddMeetingTextOrLogin();
        void ShowCredentialsDialog();
        void ScheduleMeeting();
        void ScheduleMeetingOrLogin();
        void ShowAboutDialog();
        /// <summary>
        /// True lets the sign-in dialog close; false keeps it open.
        /// </summary>
        bool ProcessNewCredentials(string userName, SecureString password);
    }
}

/*
 * Keeps the add-in's user-facing texts as constants, mostly in pairs of a message and the title of
 * its window; the texts with {0} are composite format strings that need one argument each.
 */
namespace Seldadex.Outlook.AddIn.Properties
{
    /// <summary>
    /// The messages that the model shows; {0} is filled where the model formats them.
    /// </summary>
    internal static class Resources
    {
        public const string MsgSaveInstallerDialogTitle = "Save installer";
        public const string MsgInstallerSaved = "The installer has been saved.";
        public const string MsgInstallerSavedTitle = "Installer saved";
        /// <summary>
        /// Only this message has a placeholder, not its title; any literal brace added here would
        /// have to be doubled for string.Format to accept the text.
        /// </summary>
        public const string MsgDownloadNewVersionFailed = "Cannot download the new version: {0}";
        public const string MsgDownloadNewVersionFailedTitle = "Download failed";
        public const string MsgInvalidInstallerChecksum = "The downloaded installer is damaged: its checksum does not match. Please try again later.";
        public const string MsgInvalidInstallerChecksumTitle = "Invalid installer";
        public const string MsgNotSupportedFormat = "Meeting text can only be added to an appointment in rich text format.";
        public const string MsgNotSupportedFormatTitle = "Format not supported";
        public const string MsgScheduleMeetingNoVirtualMeetingRoom = "Your account has no virtual meeting room.";
        public const string MsgScheduleMeetingNoVirtualMeetingRoomTitle = "No virtual meeting room";
        /// <summary>
        /// Here both the message and its title have a placeholder, so each is formatted on its own
        /// with its argument.
        /// </summary>
        public const string MsgWrongCredentials = "{0} did not accept your user name or password. Please sign in again in the settings.";
        public const string MsgWrongCredentialsTitle = "{0}: wrong user name or password";
        public const string MsgAskUserToSendErrorReport = "An error has occurred. Do you want to send an error report?";
        public const string MsgAskUserToSendErrorReportTitle = "{0}: error";
        public const string MsgCannotSendErrorReport = "Cannot send the error report: {0}";
        public const string MsgCannotSendErrorReportTitle = "{0}: error report not sent";
        /// <summary>
        /// Unlike the pair above, this pair has no placeholder and can be shown as written.
        /// </summary>
        public const string Credentials_MsgWrongCredentials = "Wrong user name or password, or the service cannot be reached.";
        public const string Credentials_MsgWrongCredentialsTitle = "Sign-in failed";
    }
}

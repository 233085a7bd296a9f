// Stand-in for Outlook's interop types, not Outlook itself: only the members that the add-in's Model calls.
// One Outlook runs per user, so every Application shares one state. Display() opens the item in an inspector
// that becomes the active one and writes the item's fields to standard output, so a run shows what Outlook
// would open.
using System;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1
    }

    public enum OlEditorType
    {
        olEditorText = 1,
        olEditorHTML = 2,
        olEditorRTF = 3,
        olEditorWord = 4
    }

    public enum OlMeetingStatus
    {
        olNonMeeting = 0,
        olMeeting = 1
    }

    /// <summary>
    /// The running Outlook; every instance sees the same explorer and active inspector.
    /// </summary>
    public class Application
    {
        private static readonly Explorer _explorer = new Explorer();
        private static Inspector _activeInspector;

        /// <summary>
        /// Returns dynamic, as the embedded interop types do, so the caller converts it to the item it asked for.
        /// </summary>
        public dynamic CreateItem(OlItemType itemType)
        {
            if (itemType == OlItemType.olMailItem)
            {
                return new MailItem();
            }
            return new AppointmentItem();
        }

        public Inspector ActiveInspector()
        {
            return _activeInspector;
        }

        public Explorer ActiveExplorer()
        {
            return _explorer;
        }

        internal static void Open(object item, string fields)
        {
            _activeInspector = new Inspector { CurrentItem = item };
            Console.WriteLine(fields);
        }
    }

    /// <summary>
    /// An item's window; Outlook opens items in the Word editor unless the user chose another.
    /// </summary>
    public class Inspector
    {
        public Inspector()
        {
            EditorType = OlEditorType.olEditorWord;
        }

        public object CurrentItem { get; set; }
        public OlEditorType EditorType { get; set; }
    }

    /// <summary>
    /// The main window; CurrentView is null until the host sets a CalendarView.
    /// </summary>
    public class Explorer
    {
        public object CurrentView { get; set; }
    }

    public class CalendarView
    {
        public DateTime SelectedStartTime { get; set; }
        public DateTime SelectedEndTime { get; set; }
    }

    public class MailItem
    {
        public string Subject { get; set; }
        public string To { get; set; }

        public void Display()
        {
            Application.Open(this, string.Format("Mail: To={0}; Subject={1}", To, Subject));
        }
    }

    /// <summary>
    /// An appointment; a new one has an empty RTF document as its body.
    /// </summary>
    public class AppointmentItem
    {
        public AppointmentItem()
        {
            RTFBody = Encoding.ASCII.GetBytes(@"{\rtf1\ansi }");
        }

        public string Subject { get; set; }
        public string Location { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public OlMeetingStatus MeetingStatus { get; set; }
        public byte[] RTFBody { get; set; }
        public object MAPIOBJECT { get; set; }

        public void Display()
        {
            Application.Open(this, string.Format("Appointment: Subject={0}; Location={1}; Start={2}; End={3}; MeetingStatus={4}; RTFBody={5}",
                Subject, Location, Start, End, MeetingStatus, Encoding.ASCII.GetString(RTFBody)));
        }
    }
}

/*
 * Plain data holder for release details: change notes, an update-available flag, an integer
 * version, a download URL and a checksum.
 */
using System;

namespace Seldadex.Outlook.AddIn.Models
{
    public class LatestSoftwareInfo
    {
        public string ChangeLog { get; set; }
        public bool UpdateAvailable { get; set; }
        public Int32 Version { get; set; }
        public string DownloadUrl { get; set; }
        public string Checksum { get; set; }
    }
}

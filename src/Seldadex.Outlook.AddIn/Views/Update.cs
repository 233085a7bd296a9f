/*
 * Offers a new version and walks the user through getting it, with buttons that share two
 * positions and are swapped by visibility: Download and Later first, then Cancel with a progress
 * bar after ShowProgressView, then Install and Save after SetProgressComplete. The buttons act
 * through the model's single instance rather than a passed-in model. The view's only own state is
 * the installer path, set when the download completes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Seldadex.Outlook.AddIn.Models;

namespace Seldadex.Outlook.AddIn.Views
{
    /// <summary>
    /// Offers a newer version; the model drives it through the download (progress, then the installer or
    /// nothing when its checksum failed), and it hands the user's choice back to the model.
    /// </summary>
    internal class Update : Form
    {
        private readonly LatestSoftwareInfo _versionInfo;
        private readonly ProgressBar _progress;
        private readonly Button _download;
        private readonly Button _later;
        private readonly Button _cancel;
        private readonly Button _install;
        private readonly Button _save;
        /// <summary>
        /// Stays null until SetProgressComplete gets a path; Install and Save are hidden until
        /// then, so they never run with null.
        /// </summary>
        private string _installerFullPath;

        public Update(LatestSoftwareInfo versionInfo)
        {
            _versionInfo = versionInfo;
            Text = "Update";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(400, 260);

            Controls.Add(new Label { Text = string.Format("Version {0} is available.", versionInfo.Version), Bounds = new Rectangle(10, 10, 380, 20) });
            Controls.Add(new TextBox
                {
                    Text = versionInfo.ChangeLog, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    Bounds = new Rectangle(10, 35, 380, 180)
                });
            _progress = new ProgressBar { Bounds = new Rectangle(10, 225, 295, 25), Visible = false };
            Controls.Add(_progress);

            _download = AddButton("Download", 230, true, (sender, eventArgs) => Model.Instance.DownloadUpdate(_versionInfo));
            _later = AddButton("Later", 315, true, (sender, eventArgs) => Close());
            // Cancel takes the place of Later and appears only during a download.
            _cancel = AddButton("Cancel", 315, false, (sender, eventArgs) =>
                {
                    Model.Instance.CancelDownloadingUpdate();
                    Close();
                });
            _install = AddButton("Install", 230, false, (sender, eventArgs) =>
                {
                    Model.Instance.RunInstaller(_installerFullPath);
                    Close();
                });
            // The suggested file name is the last segment of the download URL's path: a URL ending
            // in /files/setup.exe gives setup.exe.
            _save = AddButton("Save", 315, false, (sender, eventArgs) =>
                Model.Instance.SaveInstaller(_installerFullPath, Path.GetFileName(new Uri(_versionInfo.DownloadUrl).LocalPath)));
        }

        public void ShowProgressView()
        {
            _download.Visible = _later.Visible = _install.Visible = _save.Visible = false;
            // Reset before showing, so the bar starts empty.
            _progress.Value = 0;
            _progress.Visible = _cancel.Visible = true;
        }

        public void SetProgress(int percent)
        {
            // The bar keeps its default range, so a percent outside 0 to 100 throws
            // ArgumentOutOfRangeException.
            _progress.Value = percent;
        }

        /// <summary>
        /// Null means the download failed its check, which the model has reported: the view closes.
        /// </summary>
        public void SetProgressComplete(string installerFullPath)
        {
            // Null closes the window with Install and Save still hidden and the path unset.
            if (installerFullPath == null)
            {
                Close();
                return;
            }

            _installerFullPath = installerFullPath;
            _progress.Visible = _cancel.Visible = false;
            _install.Visible = _save.Visible = true;
        }

        private Button AddButton(string text, int left, bool visible, EventHandler click)
        {
            var button = new Button { Text = text, Bounds = new Rectangle(left, 225, 75, 25), Visible = visible };
            button.Click += click;
            Controls.Add(button);
            return button;
        }
    }
}

using System;
using System.Drawing;
using Seldadex.Outlook.AddIn.Interfaces;
using Seldadex.Outlook.AddIn.Models;

namespace Seldadex.Outlook.AddIn
{
    /// <summary>
    /// The add-in's ribbon, the class that Outlook creates and calls: creating it starts the model, each button
    /// hands its job to the model, and new branding from the model's refresh asks the host to redraw it.
    /// </summary>
    public class Ribbon : IBrandable
    {
        private readonly IModel _model;

        public Ribbon()
        {
            _model = Model.Instance;
            _model.RegisterBrandableUI(this);
        }

        /// <summary>
        /// Raised after new branding, so that the host redraws the label and the icon.
        /// </summary>
        public event EventHandler BrandingChanged;

        public string Label
        {
            get { return _model.Settings.Name; }
        }

        public Image Icon
        {
            get { return _model.Settings.Icon; }
        }

        public void OnScheduleMeeting()
        {
            _model.ScheduleMeetingOrLogin();
        }

        public void OnAddMeetingText()
        {
            _model.AddMeetingTextOrLogin();
        }

        public void OnSettings()
        {
            _model.ShowCredentialsDialog();
        }

        public void OnAbout()
        {
            _model.ShowAboutDialog();
        }

        public void ApplyBranding()
        {
            var handler = BrandingChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}

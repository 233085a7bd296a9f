// Example host: does Outlook's part and no more. It creates the add-in's Ribbon, shows one window standing for
// Outlook's ribbon with a button a handler, and runs the message loop so that the model's refresh timer runs.
using System;
using System.Drawing;
using System.Windows.Forms;
using Seldadex.Outlook.AddIn;

namespace OutlookHost
{
    /// <summary>
    /// Starts the add-in as Outlook does.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var ribbon = new Ribbon();

            var window = new Form { Text = "Outlook", ClientSize = new Size(480, 90) };
            var icon = new PictureBox { Bounds = new Rectangle(10, 10, 32, 32), SizeMode = PictureBoxSizeMode.Zoom };
            var group = new Label { Bounds = new Rectangle(50, 15, 400, 20) };
            window.Controls.AddRange(new Control[]
                {
                    icon, group,
                    NewButton("Schedule meeting", 10, ribbon.OnScheduleMeeting),
                    NewButton("Add meeting text", 125, ribbon.OnAddMeetingText),
                    NewButton("Settings", 240, ribbon.OnSettings),
                    NewButton("About", 355, ribbon.OnAbout)
                });

            EventHandler redraw = (sender, eventArgs) =>
                {
                    group.Text = ribbon.Label;
                    icon.Image = ribbon.Icon;
                };
            redraw(ribbon, EventArgs.Empty);
            ribbon.BrandingChanged += redraw;

            Application.Run(window);
        }

        private static Button NewButton(string text, int left, Action handler)
        {
            var button = new Button { Text = text, Bounds = new Rectangle(left, 50, 110, 30) };
            button.Click += (sender, eventArgs) => handler();
            return button;
        }
    }
}

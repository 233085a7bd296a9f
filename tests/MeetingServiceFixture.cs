/*
 * Test fixture that copies the sample files from the data folder beside the test binaries into the
 * folder from Ui.NewFolder, starts the meeting service program under mono on a loopback port, and
 * rewrites the settings file so its service address points there. Start blocks until the service
 * prints its first line; Stop and Dispose kill the process, and Start can then run again on the
 * same port and data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Seldadex.Outlook.Common;

namespace Seldadex.Outlook.Tests
{
    /// <summary>
    /// Runs the meeting service stand-in on a free loopback port with a copy of its sample data, and points the
    /// settings' ServiceUrl at it before the model starts.
    /// </summary>
    public class MeetingServiceFixture : IDisposable
    {
        private const string DefaultServiceUrl = "https://outlook-api.example/api/outlook-plugin/v1/";
        private readonly int _port;
        private Process _process;

        public MeetingServiceFixture()
        {
            DataFolder = Ui.NewFolder();
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
            {
                File.Copy(file, Path.Combine(DataFolder, Path.GetFileName(file)));
            }
            Data = JObject.Parse(File.ReadAllText(Path.Combine(DataFolder, "service.json")));

            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so the service can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Start();

            // Loads the settings once so the default file exists, then swaps the default service
            // address for this fixture's in the file's text; a file that no longer holds the
            // default address is left unchanged.
            Ui.Run(() =>
                {
                    var settings = new Settings();
                    settings.LoadFromFile();
                    var settingsFile = Path.Combine(Path.GetDirectoryName(settings.LogFilePath), "Settings.xml");
                    File.WriteAllText(settingsFile, File.ReadAllText(settingsFile).Replace(DefaultServiceUrl, ServiceUrl));
                });
        }

        public string DataFolder { get; private set; }
        public JObject Data { get; private set; }

        public string ServiceUrl
        {
            get { return string.Format("http://127.0.0.1:{0}/api/outlook-plugin/v1/", _port); }
        }

        public void Start()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeetingService.exe");
            _process = new Process
                {
                    StartInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", exe, _port, DataFolder))
                        {
                            UseShellExecute = false, RedirectStandardOutput = true
                        }
                };
            // Not disposed: the handler goes on seeing the service's later lines, such as the reports it prints.
            var started = new ManualResetEventSlim();
            // Any first output line counts as started; the service prints its address only after
            // its listener has started.
            _process.OutputDataReceived += (sender, eventArgs) => started.Set();
            _process.Start();
            _process.BeginOutputReadLine();
            if (!started.Wait(30000))
            {
                throw new TimeoutException("The meeting service stand-in did not start");
            }
        }

        public void Stop()
        {
            // WaitForExit makes sure the process has ended when Stop returns.
            _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}

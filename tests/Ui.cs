using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Seldadex.Outlook.Tests
{
    /// <summary>
    /// Runs test bodies on one long-lived UI thread, as Outlook runs the add-in: WinForms timers belong to the
    /// thread that starts them. While a body runs, a timer answers message boxes and works the open dialogs.
    /// ApplicationData points at a temporary folder for the whole run, so no real user's settings are touched.
    /// </summary>
    internal static class Ui
    {
        private static readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private static readonly Queue<Func<bool>> _steps = new Queue<Func<bool>>();
        public static readonly List<string> MessageBoxCaptions = new List<string>();
        public static DialogResult Answer;

        static Ui()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
            // NLog fixes its log file's folder when it starts: start it in this run's ApplicationData.
            NLog.LogManager.GetCurrentClassLogger().Info("Tests start");
            var thread = new Thread(() =>
                {
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += OnTick;
                    timer.Start();
                    foreach (var action in _work.GetConsumingEnumerable())
                    {
                        action();
                    }
                }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs the body on the UI thread, with message boxes answered OK unless the body says otherwise.
        /// </summary>
        public static void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _work.Add(() =>
                    {
                        MessageBoxCaptions.Clear();
                        _steps.Clear();
                        Answer = DialogResult.OK;
                        try
                        {
                            body();
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                        }
                        done.Set();
                    });
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Queues a step for the open dialogs; it is tried on each tick until it returns true.
        /// </summary>
        public static void Then(Func<bool> step)
        {
            _steps.Enqueue(step);
        }

        public static T Open<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().FirstOrDefault();
        }

        public static void PumpUntil(Func<bool> condition, int timeoutMs = 30000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    throw new TimeoutException("The condition was not met in time");
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static void OnTick(object sender, EventArgs eventArgs)
        {
            var messageBox = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            if (messageBox != null)
            {
                MessageBoxCaptions.Add(messageBox.Text);
                messageBox.DialogResult = Answer;
            }
            else if (_steps.Count > 0 && _steps.Peek()())
            {
                _steps.Dequeue();
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldaVia.Tests
{
    /// <summary>
    /// The simulated controller (stubs/btsmart_sim.py) as a child process: its printed lines are
    /// collected, and commands go to its standard input.
    /// </summary>
    sealed class Simulator : IDisposable
    {
        public const string Values = "--inputs 1500 0 3000 9000 --battery 7800 --firmware 1.2.3";

        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly List<string> seen = new List<string>();

        public Simulator(string options)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "btsmart_sim.py")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            process = Process.Start(new ProcessStartInfo("python3", "-u stubs/btsmart_sim.py " + options)
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            WaitFor("ready");
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits, pumping the UI thread's messages, for a printed line that contains text.
        /// </summary>
        public void WaitFor(string text, int ms = 5000)
        {
            Assert.True(UI.Until(() => Printed(text), ms), "simulator did not print: " + text + "\n" + string.Join("\n", seen));
        }

        public bool Printed(string text)
        {
            return Count(text) > 0;
        }

        public int Count(string text)
        {
            string line;
            while (lines.TryTake(out line))
                seen.Add(line);
            return seen.Count(l => l.Contains(text));
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(3000))
                process.Kill();
        }
    }

    /// <summary>
    /// A WebSocket client of the program's service at ws://localhost:8001/api.
    /// </summary>
    sealed class Client : IDisposable
    {
        readonly WebSocketSharp.WebSocket socket = new WebSocketSharp.WebSocket("ws://localhost:8001/api");
        readonly BlockingCollection<string> messages = new BlockingCollection<string>();

        public Client()
        {
            socket.OnMessage += (s, e) => messages.Add(e.Data);
            UI.Pump(Task.Run(() => socket.Connect()));
        }

        public void Send(string message)
        {
            socket.Send(message);
        }

        /// <summary>
        /// The next message that starts with prefix, pumping the UI thread while it waits; null if
        /// none comes in time.
        /// </summary>
        public string Next(string prefix, int ms = 5000)
        {
            string found = null, message;
            UI.Until(() =>
            {
                while (found == null && messages.TryTake(out message))
                    if (message.StartsWith(prefix))
                        found = message;
                return found != null;
            }, ms);
            return found;
        }

        public void Dispose()
        {
            UI.Pump(Task.Run(() => socket.Close()));
        }
    }

    /// <summary>
    /// Runs posted work (the program's await continuations) on the thread that made it, as WinForms
    /// does on the program's one UI thread; Mono's own context posts to the first UI thread only.
    /// </summary>
    sealed class ThreadContext : SynchronizationContext
    {
        readonly Control control = new Control();

        public ThreadContext()
        {
            control.CreateControl();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            control.BeginInvoke(d, state);
        }
    }

    static class UI
    {
        /// <summary>
        /// Runs a test on a thread of its own, so that the program's forms, the calls posted to
        /// them and the quit messages that a cancelled dialog leaves (Application.Exit) end with it.
        /// </summary>
        public static void OwnThread(Action test)
        {
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    SynchronizationContext.SetSynchronizationContext(new ThreadContext());
                    test();
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Starts the simulator with options, lets connect make a device from it (with a main
        /// window for DeviceFactory), runs test and stops the device.
        /// </summary>
        public static void WithDevice(string options, Func<GUI, Simulator, BTSmartDev> connect, Action<Simulator, BTSmartDev> test)
        {
            OwnThread(() =>
            {
                using (Simulator sim = new Simulator(options))
                using (GUI gui = new GUI())
                {
                    BTSmartDev dev = connect(gui, sim);
                    try
                    {
                        test(sim, dev);
                    }
                    finally
                    {
                        dev.stop();
                    }
                }
            });
        }

        /// <summary>
        /// Waits for work done elsewhere while this thread goes on serving the program's calls to
        /// its window (the server's handlers call Invoke).
        /// </summary>
        public static void Pump(Task work)
        {
            Until(() => work.IsCompleted, 10000);
            work.Wait();
        }

        /// <summary>
        /// Pumps this thread's messages until the condition holds or the time is up.
        /// </summary>
        public static bool Until(Func<bool> condition, int ms = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms)
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Answers every form that opens while it runs (dialogs are modal, so it ticks inside their
        /// message loops): each shown form is handed to answer once.
        /// </summary>
        public static IDisposable Answer(Action<Form> answer)
        {
            HashSet<Form> answered = new HashSet<Form>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.Visible && !(form is GUI) && answered.Add(form))
                        answer(form);
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Picks a row of the "Connection Settings" dialog, lets choose set up its list, and
        /// presses OK.
        /// </summary>
        public static void Connect(Form dialog, string row, Action<ComboBox> choose = null)
        {
            Assert.Equal("Connection Settings", dialog.Text);
            RadioButton radio = dialog.Controls.OfType<RadioButton>().Single(r => r.Text == row);
            radio.Checked = true;
            if (choose != null)
                choose(dialog.Controls.OfType<ComboBox>().Single(c => c.Top == radio.Top));
            ((Button)dialog.AcceptButton).PerformClick();
        }

        /// <summary>
        /// The texts of the visible labels on the main window's picture.
        /// </summary>
        public static string Window(GUI gui)
        {
            return string.Join("\n", gui.Controls[0].Controls.Cast<Control>().Where(c => c.Visible).Select(c => c.Text));
        }
    }
}

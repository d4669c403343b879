/*
 * Builds a pendant test harness. It makes a temporary controller folder holding INTERNAL, HOME and
 * SYSTEM, a users file and an empty option registry, wraps a hidden form in a TafSite, and sends
 * Console output into a string writer that tests read as the trace. Start runs the three install
 * phases in order, sends STARTUPREADY and pumps messages until the trace reports a connection.
 * Static helpers pump the message loop, find windows and controls by their text, and click
 * buttons. Dispose uninstalls the root, closes every open form, restores the console and deletes
 * the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.Tps;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;
using Xunit;

// The code keeps static state (the logon, the message handlers), so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tps.Tests
{
    /// <summary>
    /// A pendant as the host starts it: a controller folder of its own, a hidden host window with
    /// the site, the root control, and the trace.
    /// </summary>
    public sealed class Pendant : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no dashes) gives each pendant a folder of its
        /// own.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "tps-" + Guid.NewGuid().ToString("N"));
        public readonly Form Window = new Form();
        public readonly TafSite Site;
        public readonly TpsAppRootCtrl Root = new TpsAppRootCtrl();
        private readonly StringWriter _trace = new StringWriter();
        /// <summary>
        /// The console writer is saved before the constructor redirects it, so Dispose can put it
        /// back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;

        public Pendant(string users = "Default User=robotics\nOperator=secret\n")
        {
            foreach (string dir in new[] { "INTERNAL", "HOME", "SYSTEM" })
                Directory.CreateDirectory(Path.Combine(Folder, dir));
            File.WriteAllText(Path.Combine(Folder, "users"), users);
            File.WriteAllText(Path.Combine(Folder, "INTERNAL", "option_registry.xml"), "<registry/>");
            // Writes the state file before the site exists, so the controller starts as "Running".
            State = "Running";
            Site = new TafSite(Window);
            Console.SetOut(TextWriter.Synchronized(_trace));
        }

        public string State
        {
            set
            {
                string file = Path.Combine(Folder, "state");
                // Null deletes the file, so a test can remove the state altogether.
                if (value == null) File.Delete(file);
                else File.WriteAllText(file, value);
            }
        }

        public string Trace
        {
            get { lock (_trace) return _trace.ToString(); }
        }

        public int Count(string text)
        {
            string trace = Trace;
            int n = 0;
            // The search restarts one character after each hit, so overlapping hits count: "aa" in
            // "aaa" gives 2.
            for (int i = trace.IndexOf(text); i >= 0; i = trace.IndexOf(text, i + 1)) n++;
            return n;
        }

        // Copies the fixture view into a folder of the controller under the given name.
        public void AddView(string folder, string name)
        {
            Directory.CreateDirectory(Path.Combine(Folder, folder));
            // The view is copied from the fixture folder beside the test assembly, and File.Copy
            // throws if that name is already in the folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixture", "TpsViewBackupAndRestore.dll"),
                Path.Combine(Folder, folder, name));
        }

        public string Registry
        {
            get { return Path.Combine(Folder, "INTERNAL", "option_registry.xml"); }
        }

        // The host's startup; a TafLoginException of the install phase comes back, not thrown.
        public TafLoginException Start()
        {
            TafLoginException refused = null;
            ((ITacSetupPrePhase)Root).Install(Site, Folder);
            // Only the main phase's TafLoginException is caught, so the post phase still runs
            // after a refused logon. Exceptions from the other phases propagate.
            try { ((ITacSetup)Root).Install(Site, Folder); }
            catch (TafLoginException e) { refused = e; }
            ((ITacSetupPostPhase)Root).Install(Site, Folder);
            Send("STARTUPREADY", "", null);
            // Fails the test if the trace shows no connection within Pump's default 5 seconds.
            Assert.True(Pump(() => Trace.Contains("Connection event: Connected")), "the controller's watch saw nothing");
            return refused;
        }

        public static void Send(string category, string message, object data)
        {
            TafReflectionMessage msg = new TafReflectionMessage(category, message);
            msg.Data = data;
            TafReflector.SendTafReflectorMessage(msg);
        }

        // Pumps this thread's messages until the condition holds or the time is up.
        public static bool Pump(Func<bool> until, double seconds = 5)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so one that holds at the last check
            // still returns true.
            while (!until())
            {
                if (DateTime.Now > end) return false;
                // DoEvents lets work posted to this thread's controls, such as Invoke calls, run
                // while the test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        // The open windows with the text in their title or in a label.
        public static Form[] Showing(string text)
        {
            // Only visible forms count: the title must match exactly, while a label need only
            // contain the text.
            return Application.OpenForms.Cast<Form>()
                .Where(f => f.Visible && (f.Text == text || Find<Label>(f, l => l.Text.Contains(text)) != null)).ToArray();
        }

        public static Form WaitFor(string text)
        {
            Assert.True(Pump(() => Showing(text).Length > 0), "no window shows '" + text + "'");
            return Showing(text)[0];
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T;
                if (found != null && match(found)) return found;
                // The search is depth-first, so a match inside an earlier child wins over later
                // siblings.
                found = Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        public static void Click(Control parent, string button)
        {
            // If no button has this text, Find returns null and the call throws a
            // NullReferenceException.
            Find<Button>(parent, b => b.Text == button).PerformClick();
            Application.DoEvents();
        }

        public void Dispose()
        {
            ((ITacSetup)Root).Uninstall();
            // ToArray copies the list first because closing a form removes it from OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                f.Close();
            Window.Dispose();
            Console.SetOut(_console);
            Directory.Delete(Folder, true);
        }
    }
}

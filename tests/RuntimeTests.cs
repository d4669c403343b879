/*
 * Drives a started Pendant through runtime events and checks how the host reacts. The events are
 * logons sent as UAS messages, restarts, controller states set through State, and exceptions
 * passed to ExceptionHelp.HandleException. Outcomes are read from the trace, the site's open views
 * and its count of system item starts. They are also read from the message windows that Pendant
 * waits for, finds, clicks and pumps for.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.Robotics;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.Tps.Controls;
using Xunit;

namespace Tps.Tests
{
    public class RuntimeTests
    {
        private const string LostMessage = "The connection to the controller is lost.";

        [Fact]
        public void LogonOfDefaultUserClosesItemsAndLogsOnAgain()
        {
            using (Pendant p = new Pendant())
            {
                p.AddView("HOME", "TpsViewBackupAndRestore.dll");
                p.Start();
                Assert.Single(p.Site.Views);

                // Start has already logged on once, so this logon gives 2 logon lines, and system
                // items are started exactly once.
                Pendant.Send("UAS", "Logon", new LogonInfo { User = "Default User" });

                Assert.Empty(p.Site.Views);
                Assert.Contains("'Default User' logged off", p.Trace);
                Assert.Equal(2, p.Count("'Default User' logged on"));
                Assert.Equal(1, p.Site.SysItemsStarted);
            }
        }

        [Fact]
        public void LogonWithoutDataOpensTheAccessDialog()
        {
            using (Pendant p = new Pendant())
            {
                p.Start();
                Pendant.Send("UAS", "Logon", null);
                Form dialog = Pendant.WaitFor("Password:");
                // The two text boxes are told apart by UseSystemPasswordChar: the user box shows
                // its characters and the password box hides them.
                TextBox user = Pendant.Find<TextBox>(dialog, t => !t.UseSystemPasswordChar);
                TextBox password = Pendant.Find<TextBox>(dialog, t => t.UseSystemPasswordChar);

                Pendant.Click(dialog, "Log on");
                // A logon with an empty user name is answered by a message, which must be closed
                // with OK before the dialog is used again.
                Pendant.Click(Pendant.WaitFor("Enter a user name."), "OK");

                user.Text = "Operator";
                password.Text = "wrong";
                Pendant.Click(dialog, "Log on");
                Pendant.Click(Pendant.WaitFor("User 'Operator' could not log on"), "OK");
                // A refused logon leaves system items unstarted, and the same dialog stays usable
                // for the next try.
                Assert.Equal(0, p.Site.SysItemsStarted);

                password.Text = "secret";
                Pendant.Click(dialog, "Log on");
                Assert.Contains("'Operator' logged on", p.Trace);
                Assert.Equal(1, p.Site.SysItemsStarted);
                // Pump returns true once its condition holds, so this fails with the given message
                // if the Password: window is still showing when Pump gives up.
                Assert.True(Pendant.Pump(() => Pendant.Showing("Password:").Length == 0), "the dialog stays open");
            }
        }

        [Fact]
        public void RestartLogsOnAgainOnceTheControllerRuns()
        {
            // madeTemp records whether the test created /Temp, so the finally block deletes only a
            // folder it made.
            bool madeTemp = !Directory.Exists("/Temp");
            Directory.CreateDirectory("/Temp");
            // The restart must delete this rules file, as checked after the first restart.
            File.WriteAllText("/Temp/rapid_edit_rules.xml", "<rules/>");
            try
            {
                using (Pendant p = new Pendant())
                {
                    p.Start();
                    Pendant.Send("RESTART", "", null);
                    Assert.Contains("'Default User' logged off", p.Trace);
                    Assert.Equal(2, p.Count("'Default User' logged on"));
                    Assert.Equal(1, p.Site.SysItemsStarted);
                    Assert.False(File.Exists("/Temp/rapid_edit_rules.xml"));

                    // The controller stops; it runs again a second after the restart began.
                    p.State = null;
                    // Waiting for the lost-connection notice makes sure the host has seen the
                    // controller stop before the next restart.
                    Pendant.WaitFor(LostMessage);
                    // Sets Running from a pool thread after one second, so the restart sent next
                    // finds the controller stopped and has to wait for it.
                    ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(1000); p.State = "Running"; });
                    Pendant.Send("RESTART", "", null);
                    Assert.Contains("Waiting for connection", p.Trace);
                    // Passing the trace as the message shows the whole trace if the third logon is
                    // missing.
                    Assert.True(3 == p.Count("'Default User' logged on"), p.Trace);
                    Assert.Equal(2, p.Site.SysItemsStarted);
                    Assert.DoesNotContain("[TPU] Reset", p.Trace);
                }
            }
            finally
            {
                if (madeTemp) Directory.Delete("/Temp", true);
            }
        }

        [Fact]
        public void SystemFailureClosesItemsAndIsShownOnce()
        {
            using (Pendant p = new Pendant())
            {
                p.AddView("HOME", "TpsViewBackupAndRestore.dll");
                p.Start();

                p.State = "SysFail";

                Pendant.WaitFor("The controller has entered system failure state.");
                // Pumping 0.6 seconds with a condition that is never true gives a second system
                // failure notice time to appear before the windows are counted.
                Pendant.Pump(() => false, 0.6);
                Assert.Single(Pendant.Showing("The controller has entered system failure state."));
                // Entering system failure closes the view launched at start.
                Assert.Empty(p.Site.Views);
                Assert.Equal(1, p.Site.SysItemsStarted);
            }
        }

        [Fact]
        public void LostConnectionIsShownOnce()
        {
            using (Pendant p = new Pendant())
            {
                p.Start();

                p.State = null;
                Pendant.WaitFor(LostMessage);
                p.State = "Running";
                // Waits for two Connected events in the trace, so the second disconnection below
                // follows a reconnect.
                Pendant.Pump(() => p.Count("Connection event: Connected") == 2);
                p.State = null;
                Pendant.Pump(() => p.Count("Connection event: Disconnected") == 2);
                Pendant.Pump(() => false, 0.3);

                // The first notice is never clicked, and after two disconnections exactly one
                // notice window remains.
                Assert.Single(Pendant.Showing(LostMessage));
            }
        }

        [Fact]
        public void TimeoutAndSystemFailureRejectionAskForARestart()
        {
            using (Pendant p = new Pendant())
            {
                p.Start();

                ExceptionHelp.HandleException(this, "Test", new InternalException(InternalException.ProblemReason.Timeout));
                // A timeout asks a yes/no question; No must not reset, while Yes below writes one
                // reset line.
                Pendant.Click(Pendant.WaitFor("The controller did not answer in time."), "No");
                Assert.DoesNotContain("[TPU] Reset", p.Trace);

                ExceptionHelp.HandleException(this, "Test", new InternalException(InternalException.ProblemReason.Timeout));
                Pendant.Click(Pendant.WaitFor("The controller did not answer in time."), "Yes");
                Assert.Equal(1, p.Count("[TPU] Reset"));

                ExceptionHelp.HandleException(this, "Test", new SysfailRejectException());
                Pendant.Click(Pendant.WaitFor("rejected the operation"), "OK");
                // Closing the rejection message with OK raises the reset count to 2.
                Assert.Equal(2, p.Count("[TPU] Reset"));
            }
        }

        [Fact]
        public void OtherExceptionsAreShownOnlyAboveDisplayLevelZero()
        {
            // The settings file is read first so that the finally block can restore it, whatever
            // the second run does.
            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TpsFPSystemSettings.xml");
            string defaults = File.ReadAllText(settings);
            using (Pendant p = new Pendant())
            {
                p.Start();
                ExceptionHelp.HandleException(this, "Test", new ApplicationException("A plain fault"));
                Assert.False(Pendant.Pump(() => Pendant.Showing("A plain fault").Length > 0, 0.5));
            }
            // Replace changes nothing unless the file holds DisplayLevel="0" exactly; the WaitFor
            // below would then find no message.
            File.WriteAllText(settings, defaults.Replace("DisplayLevel=\"0\"", "DisplayLevel=\"1\""));
            try
            {
                using (Pendant p = new Pendant())
                {
                    p.Start();
                    ExceptionHelp.HandleException(this, "Test", new ApplicationException("A plain fault"));
                    Pendant.WaitFor("A plain fault");
                }
            }
            finally
            {
                File.WriteAllText(settings, defaults);
            }
        }

        [Fact]
        public void AfterUninstallNothingIsHandled()
        {
            using (Pendant p = new Pendant())
            {
                p.Start();
                ((ITacSetup)p.Root).Uninstall();

                // After Uninstall, neither a logon nor a lost connection may leave a trace line.
                Pendant.Send("UAS", "Logon", new LogonInfo { User = "Default User" });
                p.State = null;
                Pendant.Pump(() => false, 0.6);

                Assert.DoesNotContain("logged off", p.Trace);
                Assert.DoesNotContain("Disconnected", p.Trace);
            }
        }
    }
}

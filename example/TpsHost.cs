// The framework host's part, no more: starts the root control against a controller folder and
// shows the host window. Usage: TpsHost.exe CONTROLLER_FOLDER
using System;
using System.Drawing;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.Tps;
using DRAVEVIO.Robotics.Tps.Controls;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;

static class TpsHost
{
    /// <summary>
    /// Windows Forms needs the UI thread in a single-threaded apartment, which this attribute sets
    /// before Main runs.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: TpsHost.exe CONTROLLER_FOLDER");
            // Exit code 2 ends the process here, so the code below always has exactly one
            // argument, the controller folder.
            Environment.Exit(2);
        }
        Form window = new Form();
        window.Text = "TPS host";
        window.ClientSize = new Size(640, 480);
        MenuStrip menu = new MenuStrip();
        // Sends the same UAS/Logon message as the Default User item, but with Data left null, so
        // no user is named.
        menu.Items.Add("Log off", null, delegate { TafReflector.SendTafReflectorMessage(new TafReflectionMessage("UAS", "Logon")); });
        menu.Items.Add("Default User", null, delegate
        {
            TafReflectionMessage logon = new TafReflectionMessage("UAS", "Logon");
            logon.Data = new LogonInfo { User = "Default User" };
            TafReflector.SendTafReflectorMessage(logon);
        });
        window.Controls.Add(menu);
        window.MainMenuStrip = menu;

        // The three Install phases run in order (pre, main, post), each given the site and the
        // controller folder as init data.
        TafSite site = new TafSite(window);
        TpsAppRootCtrl root = new TpsAppRootCtrl();
        ((ITacSetupPrePhase)root).Install(site, args[0]);
        try
        {
            ((ITacSetup)root).Install(site, args[0]);
        }
        catch (TafLoginException e)
        {
            // A TafLoginException from the main phase is only written to the console, so the post
            // phase, the startup message and the window still follow.
            Console.WriteLine("[TpsHost] {0}: {1}", e.Message, e.InnerException.Message);
        }
        ((ITacSetupPostPhase)root).Install(site, args[0]);
        // Sent only after all three phases, on this thread, before the message loop starts.
        TafReflector.SendTafReflectorMessage(new TafReflectionMessage("STARTUPREADY", ""));
        Console.WriteLine("[TpsHost] started");

        // Run blocks until the window is closed, so the root is uninstalled only after that.
        Application.Run(window);
        ((ITacSetup)root).Uninstall();
    }
}

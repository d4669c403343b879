/*
 * Runs the startup, warm restart, shutdown and re-logon sequence of a pendant application against
 * a robot controller. Setup happens in three calls. The pre-phase stores the site, creates the GUI
 * control and reads settings; off WinCE it also creates the controller and logs on. The main
 * install logs on when running on WinCE, records the system-failure state and hooks exception and
 * state events. The post-phase refreshes backup settings and installs options. After that,
 * framework reflector messages in the "UAS", "RESTART" and "STARTUPREADY" categories drive
 * re-logon and restart, and controller events from other threads reach the GUI thread through the
 * TpsControl instance. A stored logon exception links these paths: Install throws because of it,
 * system items are not started, and startup-ready turns into a fresh logon.
 */
#region Using directives

using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using DRAVEVIO.Robotics.Tps.Windows.Forms;
using Dcl = DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;
using System.Threading;
using System.Resources;


#endregion

namespace DRAVEVIO.Robotics.Tps
{
    /// <summary>
    /// Root container of the framework. It owns the controller connection for the whole application
    /// and reacts to connection, state, exception and reflector events.
    /// </summary>
    [Tac(TacContainerType.Root)]
    public class TpsAppRootCtrl : ITacSetup, ITacSetupPrePhase, ITacSetupPostPhase, IPendingEventHandlerObjects
    {
        #region Private members

        /// <summary>
        /// Path of a temporary XML file that the RESTART sequence deletes after the controller
        /// connection comes back.
        /// </summary>
        private const string _tempEditRulesXml = "/Temp/rapid_edit_rules.xml";
        /// <summary>
        /// Set at the end of ITacSetup.Install and cleared by Uninstall. Both the pre-phase and the
        /// main Install return early while it is true.
        /// </summary>
        private bool _installed;
        /// <summary>
        /// Created in the pre-phase off WinCE, or in ITacSetup.Install on WinCE. _Login, the logoff
        /// steps and the connection and state handlers all use this one instance.
        /// </summary>
        private Dcl.Controller _c;
        /// <summary>
        /// Created only on WinCE, where its network events are used to spot the controller coming
        /// up as a boot server.
        /// </summary>
        private Dcl.Netscan _netscan;
        /// <summary>
        /// The delegate instance is kept so that Uninstall can remove exactly the handler it added.
        /// </summary>
        private Dcl.ExceptionHelp.ExceptionMessageHandler _exceptionMessageHandler;
        /// <summary>
        /// Target for Invoke and BeginInvoke, so handlers raised on other threads run their UI work
        /// on this control's thread.
        /// </summary>
        private TpsControl _guiControl;
        private ITafSite _tafSite;
        /// <summary>
        /// These localized texts are loaded at the very end of the pre-phase and stay null until
        /// then. They feed OnExceptionMessage and EnteringSystemFailureState.
        /// </summary>
        private string _systemFailureModeRestartMessageTitle;
        private string _systemFailureModeRestartMessage;
        private string _operationTimedOutMessageTitle;
        private string _operationTimedOutMessage;
        private string _outOfMemoryRestartMessageTitle;
        private string _outOfMemoryRestartMessage;
        private string _enterSystemFailureMessageTitle;
        private string _enterSystemFailureMessage;
        /// <summary>
        /// _cName is filled in Install and _cId only on WinCE. _cUrl keeps the controller URL that
        /// was current before the pre-phase replaced it, and Netscan_NetEvent matches against it.
        /// </summary>
        string _cName = string.Empty;
        string _cId = string.Empty;
        string _cUrl = string.Empty;
        /// <summary>
        /// Makes the PC restart message appear at most once in the lifetime of this instance.
        /// Nothing resets it.
        /// </summary>
        bool _bRestartNotified = false;
        /// <summary>
        /// Signalled by the RESTART handler once logoff has finished. The warm start thread waits
        /// on it for up to 5 seconds.
        /// </summary>
        private AutoResetEvent _logoutCompletedEvt = null;
        /// <summary>
        /// Lock object and lazily created list behind the IPendingEventHandlerObjects members.
        /// </summary>
        private object _lockPendingObjects = new object();
        private ArrayList _pendingObjects = null;
        private DRAVEVIO.Robotics.Tps.Settings.TpsFPSystemSettings _fpSettings;
        private Dcl.FileSystem _fileSystem;
        /// <summary>
        /// Written by Controller_Connection, and set to LoggedOut by the warm start thread before a
        /// restart. WaitingForConnection polls it.
        /// </summary>
        private DRAVEVIO.Robotics.Dcl.ConnectionStatus ConnectionStatus = Robotics.Dcl.ConnectionStatus.Disconnected;
        /// <summary>
        /// Created at most once, on the first STARTUPREADY without a logon error, and only on
        /// WinCE.
        /// </summary>
        private Thread              _warmStartThread    = null;
        /// <summary>
        /// True from construction until a STARTUPREADY that arrives without a logon error. RESTART
        /// sets it again. While it is true, a timeout exception resets the TPU at once.
        /// </summary>
        private bool _isStarting = true;
        /// <summary>
        /// Holds the GeneralException from the last failed logon. Being non-null is what LoginError
        /// reports.
        /// </summary>
        Exception _loginException = null;//CR6789060:ExceptionOnTPUStartup: Update the startup process. 



        #endregion

        #region ExceptionMessageBox

        /// <summary>
        /// Carries the message box parameters through Invoke, because the marshalled EventHandler
        /// only accepts an EventArgs.
        /// </summary>
        private class ExceptionMessageBoxEventArgs : EventArgs
        {
            public string _title;
            public string _message;
            public bool _restart;
            public bool _useYesNoButton;

            public ExceptionMessageBoxEventArgs(string title, string message, bool restart, bool useYesNoButton)
            {
                _title = title;
                _message = message;
                _restart = restart;
                _useYesNoButton = useYesNoButton;
            }
        }

        #endregion

        /// <summary>
        /// Native progress display, used while waiting for controller shutdown or reconnection. Its
        /// return value is ignored.
        /// </summary>
        [DllImport("GTPUServicesClient.dll", CharSet = CharSet.Unicode)]
        internal static extern int progress_bar(string message, uint color, int percentage, bool waiting);

        #region public methods

        /// <summary>
        /// Does nothing; all setup happens in the install phases.
        /// </summary>
        public TpsAppRootCtrl()
        {
        }

        #endregion

        #region ITacSetup Members

        /// <summary>
        /// Reverses the install steps. It unsubscribes the reflector categories, detaches and
        /// disposes the controller and netscan, removes the exception handler, disposes the GUI
        /// control and the logout event, and terminates ExceptionHelp. Any exception goes to
        /// GenerateException. In that case _installed keeps its value, so a later Install still
        /// returns early.
        /// </summary>
        void ITacSetup.Uninstall()
        {
            try
            {
                Dcl.NetTrace.Write("[TpsAppRootCtrl] Uninstall\n");

                //Unsubscribe to events
                TafReflector.UnsubscribeCategory(this, new TafReflectorEventHandler(TafReflector_TafReflectorMessage),
                    new string[] { "UAS", "RESTART","STARTUPREADY" });

                // Options are only uninstalled off WinCE.
                if (Environment.OSVersion.Platform != PlatformID.WinCE)
                {
                    // Uninstall setting options
                    TpsOptionInstaller.UnInstallVCOptions();
                }

                if (_c != null)
                {
                    // New delegate instances work for removal because delegate equality compares
                    // the target and the method. Handlers are removed before Dispose so that no
                    // event reaches a half-torn-down object.
                    _c.StateChange -= new DRAVEVIO.Robotics.Dcl.Controller.StateChangeHandler(Controller_StateChange);
                    _c.Connection -= new DRAVEVIO.Robotics.Dcl.Controller.ConnectionHandler(Controller_Connection);
                    _c.NetConnection -= new DRAVEVIO.Robotics.Dcl.Controller.ConnectionHandler(Controller_Connection);
                    _c.Dispose();
                    _c = null;
                }
                if (_netscan != null)
                {
                    _netscan.NetEvent -= new DRAVEVIO.Robotics.Dcl.NetEventHandler(Netscan_NetEvent);
                    _netscan.Dispose();
                    _netscan = null;
                }

                if (_exceptionMessageHandler != null)
                {
                    // Removes the stored instance that Install added.
                    Dcl.ExceptionHelp.ExceptionMessage -= _exceptionMessageHandler;
                    _exceptionMessageHandler = null;
                }

                _tafSite = null;

                if (_guiControl != null)
                {
                    _guiControl.Dispose();
                    _guiControl = null;
                }

                if (_logoutCompletedEvt != null)
                {
                    // Close releases the wait handle; the field is nulled so it is not used again.
                    _logoutCompletedEvt.Close();
                    _logoutCompletedEvt = null;
                }

                Dcl.ExceptionHelp.Terminate();
                _fpSettings = null;
                _fileSystem.Dispose();
                _fileSystem = null;

                // Only reached when every step above has succeeded.
                _installed = false;
            }
            catch (Exception ex)
            {
                Dcl.ExceptionHelp.GenerateException(this, "ITacSetup.Uninstall", ex);
            }
        }

        /// <summary>
        /// Callback of the restart message box. Yes or OK resets the TPU; No leaves it running.
        /// </summary>
        private void _restartRequest(object sender, MessageBoxEventArgs e)
        {
            try
            {
                if (e.DialogResult == DialogResult.Yes || e.DialogResult == DialogResult.OK)
                {
                    Dcl.NetTrace.Write("Restart request made from TpsAppRootCtrl\n");
                    Dcl.TPU.Reset();
                }
            }
            catch (Exception error)
            {
                Dcl.ExceptionHelp.HandleException(this, "_restartRequest", error);
            }
        }

        /// <summary>
        /// Runs on the GUI thread through Invoke. The button set comes from _useYesNoButton. Only
        /// restart messages get _restartRequest as a callback, so only their answer can reset the
        /// TPU.
        /// </summary>
        private void DisplayMessageBoxOnGUIThread(object sender, EventArgs eArgs)
        {
            ExceptionMessageBoxEventArgs e = (ExceptionMessageBoxEventArgs)eArgs;

            MessageBoxButtons buttons;
            if (e._useYesNoButton) buttons = MessageBoxButtons.YesNo;
            else buttons = MessageBoxButtons.OK;
            if (e._restart) GTPUMessageBox.Show(null,
                    new MessageBoxEventHandler(this._restartRequest),
                        e._message, e._title,
                    MessageBoxIcon.Error, buttons);
            else GTPUMessageBox.Show(null,
            null, e._message, e._title, MessageBoxIcon.Error,
                 buttons);
        }


        /// <summary>
        /// Handler of ExceptionHelp.ExceptionMessage. A non-null message is shown as given. A null
        /// message is mapped by exception type. An InternalException is ignored during a warm
        /// start. A Timeout gives the timed-out text with Yes/No and a restart, while other
        /// InternalException reasons are ignored. SysfailRejectException and OutOfMemoryException
        /// give their restart texts with OK, and any other type is ignored. For example, a Timeout
        /// after STARTUPREADY shows the Yes/No box, and Yes then calls TPU.Reset.
        /// </summary>
        private void OnExceptionMessage(Exception exception, string message,
            string title, bool requiresRestart, bool isExceptionCallstack)
        {
            try
            {

                bool useYesNoButton = false;
                // it's a event from rapid erors internal exception, so don't display it.
                if (message == null)
                {
                    // Rapid internal exceptions arrive here with a null message. Only timeouts
                    // among them reach the user.
                    if (exception is InternalException)
                    {
                        // Ignore for Warm Start - started to do a Dcl Logout
                        if (Dcl.DclBase.WarmStart) return;

                        if (((InternalException)exception).Reason ==
                            InternalException.ProblemReason.Timeout)
                        {
                            // message box is only displayed once, if startup gives this exception
                            if (_isStarting) Dcl.TPU.Reset();

                            title = _operationTimedOutMessageTitle;
                            message = _operationTimedOutMessage;
                            // Yes/No lets the user decline the restart for a timeout.
                            useYesNoButton = true;
                            requiresRestart = true;

                        }
                        else

                            return;
                    }
                    else if (exception is SysfailRejectException)
                    {
                        title = _systemFailureModeRestartMessageTitle;
                        message = _systemFailureModeRestartMessage;
                        requiresRestart = true;
                    }
                    else if (exception is OutOfMemoryException)
                    {
                        title = _outOfMemoryRestartMessageTitle;
                        message = _outOfMemoryRestartMessage;
                        requiresRestart = true;
                    }
                    else
                    {
                        return;
                    }
                }

                // Display message box
                if (isExceptionCallstack)
                {
                    _guiControl.Invoke(new EventHandler(DisplayMessageBoxOnGUIThread),
                        new object[] { null, new ExceptionMessageBoxEventArgs(title, message, requiresRestart, useYesNoButton) });
                }
                else
                {
                    _guiControl.Invoke(new EventHandler(DisplayMessageBoxOnGUIThread),
                        new object[] { null, new ExceptionMessageBoxEventArgs(title, message, requiresRestart, useYesNoButton) });
                }
            }
            catch (Exception e)
            {
                // Failures here are only traced, never passed back into ExceptionHelp.
                Dcl.NetTrace.Write("Exception in TpsAppRootCtrl.cs:OnExceptionMessage {0}\n", e.ToString());
            }
        }


        /// <summary>
        /// Posted to the GUI thread by the warm start thread. It sends a RESTART reflector message,
        /// which this class subscribes to and handles in TafReflector_TafReflectorMessage.
        /// </summary>
        private void WarmStart(object sender, System.EventArgs ea)
        {
            try
            {
                TafReflectionMessage msg = new TafReflectionMessage("RESTART", "");
                TafReflector.SendTafReflectorMessage(msg);
            }
            catch (Exception e)
            {
                Dcl.NetTrace.Write("[TpsAppRootCtrl] WarmStart exception: {0}\n", e.ToString());
            }
        }

        /// <summary>
        /// Runs forever on a dedicated highest-priority thread, blocking in WaitForWarmStart. A
        /// negative result is traced and the loop waits again. Result 0 is a warm start; 1 also
        /// sets ShutDown, although the trace labels every non-zero result as a shutdown. With a GUI
        /// control it posts WarmStart and gives the RESTART handler 5 seconds to log off. Without
        /// one, it resets the TPU after 500 ms.
        /// </summary>
        private void WarmStartThreadProc()
        {
            while (true)
            {
                Dcl.NetTrace.Write("\n[TpsAppRootCtrl] WarmStartThreadProc .... [{0}]\n", Environment.TickCount);
                int result = Dcl.Internal.AdaptDevice.WaitForWarmStart();
                if (result < 0)
                {
                    Dcl.NetTrace.Write("[TpsAppRootCtrl] Failed to wait for WarmStart [{0}]\n", Environment.TickCount);
                }
                else
                {
                    // Set before anything is marshalled, so OnExceptionMessage ignores internal
                    // exceptions and Controller_Connection does not reset the TPU during the
                    // restart.
                    Dcl.DclBase.WarmStart = true;
                    Dcl.NetTrace.Write("\n[TpsAppRootCtrl] WarmStartThreadProc - '{0}' detected [{1}]\n",
                        result == 0 ? "Warm start" : "Shutdown", Environment.TickCount);
                    if (result == 1) Dcl.DclBase.ShutDown = true;

                    if (_guiControl != null)
                    {
                        Dcl.NetTrace.Write("[TpsAppRootCtrl] WarmStartThreadProc BeginInvoke .... [{0}]\n", Environment.TickCount);
                        // Cleared here, before posting, so that WaitingForConnection in the
                        // RESTART handler waits for a fresh Connected event instead of seeing the
                        // old status.
                        ConnectionStatus = Robotics.Dcl.ConnectionStatus.LoggedOut;
                        _guiControl.BeginInvoke(new EventHandler(WarmStart));
                        // Waits 5000 ms. The AutoResetEvent resets itself when a wait succeeds, so
                        // the next warm start waits again.
                        if (!_logoutCompletedEvt.WaitOne(5000, false))
                        {
                            Dcl.NetTrace.Write("[TpsAppRootCtrl] WarmStartThreadProc Logout timeout\n");
                            // Give the user an opportunity to press for TPU.Reset.
                            Dcl.NetTrace.Write("[TpsAppRootCtrl] WarmStartThreadProc TPU.Reset [{0}]\n", Environment.TickCount);
                            // A 500 ms pause comes before the forced reset.
                            Thread.Sleep(500);
                            Dcl.TPU.Reset();
                        }
                    }
                    else
                    {
                        Dcl.NetTrace.Write("[TpsAppRootCtrl] WarmStartThreadProc TPU.Reset [{0}]\n", Environment.TickCount);
                        Thread.Sleep(500);
                        Dcl.TPU.Reset();
                    }
                }
                Dcl.NetTrace.Write("\n[TpsAppRootCtrl] WarmStartThreadProc done [{0}]\n", Environment.TickCount);
            }
        }

        /// <summary>
        /// First install phase. It returns early once installed. Off WinCE it creates the
        /// controller, logs on and hooks the connection handlers and reflector categories; on WinCE
        /// it creates the netscan instead and leaves the logon to ITacSetup.Install. It then reads
        /// exception-handling and display settings and loads the localized texts. It returns true
        /// even after a failure, which is only reported through GenerateException.
        /// </summary>
        bool ITacSetupPrePhase.Install(object tafSite, object initData)
        {
            try
            {
                if (_installed)
                    return true;

                // Captured before ControllerUrl is overwritten below with the string from
                // initData.
                _cUrl = Dcl.DclBase.ControllerUrl;
                _tafSite = (ITafSite)tafSite;
                _guiControl = new DRAVEVIO.Robotics.Tps.Windows.Forms.TpsControl();

                _logoutCompletedEvt = new AutoResetEvent(false);

                #region Initialise Controller and handle login

                // A non-string initData throws InvalidCastException, which the outer catch
                // reports, and the rest of the phase is skipped.
                string initString = (string)initData;

                Dcl.DclBase.ControllerUrl = initString;
                // Auto login is switched off so that logon goes through _Login and its retry loop.
                Dcl.DclBase.AutoLogin = false; // Login manually

                if (Environment.OSVersion.Platform != PlatformID.WinCE)
                {
                    _c = new DRAVEVIO.Robotics.Dcl.Controller();
                    _Login();

                    _c.Connection += new DRAVEVIO.Robotics.Dcl.Controller.ConnectionHandler(Controller_Connection);
                    _c.NetConnection += new DRAVEVIO.Robotics.Dcl.Controller.ConnectionHandler(Controller_Connection);
                    TafReflector.SubscribeCategory(this, new TafReflectorEventHandler(TafReflector_TafReflectorMessage),
                        new string[] { "UAS", "RESTART","STARTUPREADY" });
                }
                else
                {
                    // On WinCE, netscan events replace the early controller logon in this phase.
                    _netscan = new DRAVEVIO.Robotics.Dcl.Netscan();
                    _netscan.NetEvent += new DRAVEVIO.Robotics.Dcl.NetEventHandler(Netscan_NetEvent);
                }
                #endregion



                _fpSettings = new DRAVEVIO.Robotics.Tps.Settings.TpsFPSystemSettings(String.Empty);
                _fileSystem = new Dcl.FileSystem();

                #region Initialise Exception Handling

                // A missing property leaves the rule as it is. The name of DefaultConversion
                // selects that rule; any other text, empty included, selects
                // OnlyRegisteredExceptions. For example, "abc" gives OnlyRegisteredExceptions.
                string conversionRule = _fpSettings.GetProperty("ExceptionHandling", "ConversionRule");
                if (conversionRule != null)
                {
                    if (conversionRule == Dcl.ExceptionHelp.ConversionRuleFromHRes2Exception.DefaultConversion.ToString())
                        Dcl.ExceptionHelp.ConversionRule = Dcl.ExceptionHelp.ConversionRuleFromHRes2Exception.DefaultConversion;
                    else
                        Dcl.ExceptionHelp.ConversionRule = Dcl.ExceptionHelp.ConversionRuleFromHRes2Exception.OnlyRegisteredExceptions;
                }

                string displayLevel = _fpSettings.GetProperty("ExceptionHandling", "DisplayLevel");
                if (displayLevel != null)
                {
                    // A non-numeric value throws FormatException. The outer catch reports it, and
                    // the background image and localized texts are then not loaded.
                    Dcl.ExceptionHelp.DisplayLevel = Convert.ToInt32(displayLevel, 10);
                }

                #endregion

                #region Load background picture, if any
                string backgroundPicture =
                    _fpSettings.GetProperty("Display", "BackgroundImage");
                // A null or empty setting leaves the background unchanged.
                if (backgroundPicture != null && backgroundPicture != String.Empty)
                {
                    // A short-lived FileSystem instance, disposed at the end of this block, is
                    // used for the image path work.
                    using (Dcl.FileSystem fs = new Dcl.FileSystem())
                    {
                        if (Environment.OSVersion.Platform != PlatformID.WinCE)
                        {
                            // Set the background image on PC platfom
                            try
                            {
                                // On a PC the controller path is converted to a file path and
                                // applied directly.
                                ITafMisc tafMisc = (ITafMisc)tafSite;
                                tafMisc.SetNewBackgroundImage(fs.ConvertFilePath(backgroundPicture));
                            }
                            catch (Exception ex)
                            {
                                // GeneralException is traced as handled and other exceptions go to
                                // HandleException. In both cases the install carries on.
                                if (ex is GeneralException)
                                {
                                    Dcl.ExceptionHelp.TraceHandledSystemExceptions(this, "PreInstallPhase1", ex,
                                        string.Format("Invalid background image file {0}", backgroundPicture));
                                }
                                else
                                {
                                    Dcl.ExceptionHelp.HandleException(this, "ITacSetupPrePhase.Install", ex);
                                }
                            }
                        }
                        else
                        {
                            // Set the background image on TPU platform

                            // Copy the background image file to the local filesystem.
                            bool bOkToSetBackGround = false;
                            try
                            {
                                // On the TPU the image is first copied to /tps/NewBackground.gif,
                                // creating /tps if it is missing. It is applied only if the copy
                                // succeeded.
                                if (!System.IO.Directory.Exists(@"/tps")) System.IO.Directory.CreateDirectory(@"/tps");
                                fs.GetFileUsingPath(backgroundPicture, @"/tps/NewBackground.gif");
                                bOkToSetBackGround = true;
                            }
                            catch (Exception ex)
                            {
                                if (ex is GeneralException)
                                {
                                    Dcl.ExceptionHelp.TraceHandledSystemExceptions(this, "ITacSetupPrePhase.Install", ex,
                                        string.Format("Failed to load background image file {0}", backgroundPicture));
                                }
                                else
                                {
                                    Dcl.ExceptionHelp.HandleException(this, "ITacSetupPrePhase.Install", ex,
                                        string.Format("Failed to load background image file {0}", backgroundPicture));
                                }
                            }

                            if (bOkToSetBackGround)
                            {
                                // Use the new background picture
                                try
                                {
                                    ITafMisc tafMisc = (ITafMisc)tafSite;
                                    tafMisc.SetNewBackgroundImage(@"/tps/NewBackground.gif");
                                }
                                catch (Exception ex)
                                {
                                    if (ex is GeneralException)
                                    {
                                        Dcl.ExceptionHelp.TraceHandledSystemExceptions(this, "ITacSetupPrePhase.Install", ex,
                                            string.Format("Invalid background image file {0}", backgroundPicture));
                                    }
                                    else
                                    {
                                        Dcl.ExceptionHelp.HandleException(this, "ITacSetupPrePhase.Install", ex);
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion

                #region Load resources for Exception Handling
                // Loaded last, so an exception earlier in the phase leaves every one of these
                // texts null.
                DRAVEVIO.Robotics.Tps.Resources.TpsResourceManager res = new Resources.TpsResourceManager();
                _systemFailureModeRestartMessageTitle = res.GetString("COMMON_TXT_SYSFAILRESTARTTITLE");
                _systemFailureModeRestartMessage = res.GetString("COMMON_TXT_SYSFAILRESTARTMSG");
                _operationTimedOutMessageTitle = res.GetString("COMMON_TXT_OPTIMEDOUTTITLE");
                _operationTimedOutMessage = res.GetString("COMMON_TXT_OPTIMEDOUTMSG");
                _outOfMemoryRestartMessageTitle = res.GetString("COMMON_TXT_OUTOFMEMRESTARTTITLE");
                _outOfMemoryRestartMessage = res.GetString("COMMON_TXT_OUTOFMEMRESTARTMSG");
                _enterSystemFailureMessageTitle = res.GetString("COMMON_TXT_ENTERSYSTEMFAILURETITLE");
                _enterSystemFailureMessage = res.GetString("COMMON_TXT_ENTERSYSTEMFAILUREMSG");
                #endregion
            }
            catch (Exception ex)
            {
                Dcl.ExceptionHelp.GenerateException(this, "ITacSetupPrePhase.Install", ex);
            }
            return true;
        }

        /// <summary>
        /// Last install phase. It refreshes backup settings, blocks until the controller's
        /// asynchronous file loading is done, and then installs framework options unless the
        /// controller is in system failure. Failures go to GenerateException, and it still returns
        /// true.
        /// </summary>
        bool ITacSetupPostPhase.Install(object tafSite, object initData)
        {
            try
            {
                UpdateBackupSettings();

                // This call will suspend this thread until all asyncronous
                // operations are finished (such as UpdateFileCacheInfo)
                _c.SyncWithFileLoading();

                // Install framework options
                // Only if the controller is not in system failure state
                if (_c.State != Dcl.Controller.StateType.SysFail)
                {
                    TpsOptionInstaller.InstallOptions(_tafSite);
                }
            }
            catch (Exception ex)
            {
                Dcl.ExceptionHelp.GenerateException(this, "ITacSetupPostPhase.Install", ex);
            }
            return true;
        }

        /// <summary>
        /// Main install. On WinCE this is where the controller is created and logged on. It mirrors
        /// a SysFail state into both DclBase flags, hooks the exception message and state change
        /// handlers, and records the controller name, plus its id on WinCE. After the catch, a
        /// stored logon exception is rethrown as TafLoginException, so the framework sees the logon
        /// failure even though other errors are only reported.
        /// </summary>
        bool ITacSetup.Install(object tafSite, object initData)
        {
            try
            {
                if (_installed)
                    return true;

                if (Environment.OSVersion.Platform == PlatformID.WinCE)
                {
                    _c = new DRAVEVIO.Robotics.Dcl.Controller();
                    _Login();
                    _c.Connection += new DRAVEVIO.Robotics.Dcl.Controller.ConnectionHandler(Controller_Connection);
                    _c.NetConnection += new DRAVEVIO.Robotics.Dcl.Controller.ConnectionHandler(Controller_Connection);
                    TafReflector.SubscribeCategory(this, new TafReflectorEventHandler(TafReflector_TafReflectorMessage),
                        new string[] { "UAS", "RESTART","STARTUPREADY" });
                }

                Dcl.Controller.StateType state = _c.State;

                if (state == Robotics.Dcl.Controller.StateType.SysFail)
                {
                    // SysFailStartMode makes EnteringSystemFailureState return early. A controller
                    // that is already failed at start therefore does not run the entering-failure
                    // sequence.
                    Dcl.DclBase.SysFailState = true;
                    Dcl.DclBase.SysFailStartMode = true;
                }
                else
                {
                    Dcl.DclBase.SysFailState = false;
                    Dcl.DclBase.SysFailStartMode = false;
                }

                // Kept in a field so Uninstall can remove the same instance.
                _exceptionMessageHandler = new Dcl.ExceptionHelp.ExceptionMessageHandler(OnExceptionMessage);
                Dcl.ExceptionHelp.ExceptionMessage += _exceptionMessageHandler;

                _c.StateChange += new DRAVEVIO.Robotics.Dcl.Controller.StateChangeHandler(Controller_StateChange);

                _cName = _c.Name;
                if (Environment.OSVersion.Platform == PlatformID.WinCE)
                {
                    _cId = _c.Id;
                }

                // Set before the logon check, so a thrown TafLoginException still leaves the root
                // marked as installed.
                _installed = true;
            }
            catch (Exception ex)
            {
                Dcl.ExceptionHelp.GenerateException(this, "ITacSetup.Install", ex);
            }
            //CR6789060:ExceptionOnTPUStartup: Update the startup process. 
            if (LoginError)
                throw new TafLoginException("Login failed", _loginException);
            return true;

        }

        /// <summary>
        /// Trace only: writes the netscan entry and the stored controller identity next to each
        /// other for comparison.
        /// </summary>
        private void TraceNetscanInfo(Dcl.NetscanInfo item)
        {
            Dcl.NetTrace.Write("[TpsAppRootCtrl] --------------------------------------------\n");
            Dcl.NetTrace.Write("[TpsAppRootCtrl] NetEvent .... [{0}]\n", Environment.TickCount);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] - id     : '{0}'\n", item.NetId);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] - address: '{0}'\n", item.Address);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] - name   : '{0}'\n", item.ControllerName);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] - host   : '{0}'\n", item.HostName);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] - level  : '{0}'\n", item.BootLevel);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] - system : '{0}'\n", item.SystemName);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] - guid   : '{0}'\n", item.SystemId);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] --------------------------------------------\n");

            Dcl.NetTrace.Write("[TpsAppRootCtrl] ControllerUrl   : '{0}'\n", Dcl.DclBase.ControllerUrl);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] _cName          : '{0}'\n", _cName);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] _cId            : '{0}'\n", _cId);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] _cUrl           : '{0}'\n", _cUrl);
            Dcl.NetTrace.Write("[TpsAppRootCtrl] --------------------------------------------\n");

        }

        /// <summary>
        /// Acts only on WinCE and only for Connected events. Missing info or an empty address is
        /// traced or ignored. When the stored URL ends with the reported address and that node is
        /// at BootServer level, the TPU is reset after 100 ms.
        /// </summary>
        private void Netscan_NetEvent(object sender, DRAVEVIO.Robotics.Dcl.NetEventArgs args)
        {
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
            {
                string report = string.Format("[TpsAppRootCtrl] NetEvent id: {0} status: {1} .... [{2}]\n",
                    args.NetId, args.Status, Environment.TickCount);
                Dcl.NetTrace.Write(report);

                if (args.Status == Robotics.Dcl.ConnectionStatus.Connected)
                {
                    // Get net info
                    Dcl.NetscanInfo info = _netscan.GetInfo(args.NetId);
                    if (info == null)
                    {
                        Dcl.NetTrace.Write("[TpsAppRootCtrl] NetEvent no info for: {0} .... [{1}]\n",
                            args.NetId, Environment.TickCount);
                        return;
                    }

                    if (!String.IsNullOrEmpty(info.Address))
                    {
                        TraceNetscanInfo(info);

                        if (_cUrl.EndsWith(info.Address) && info.BootLevel == Robotics.Dcl.BootLevel.BootServer)
                        {
                            Dcl.NetTrace.Write("\n[TpsAppRootCtrl] Bootserver detected .... [{0}]\n", Environment.TickCount);
                            Dcl.NetTrace.Write("[TpsAppRootCtrl] TPU.Reset [{0}]\n\n", Environment.TickCount);
                            System.Threading.Thread.Sleep(100);
                            Dcl.TPU.Reset();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the GUI thread through Invoke from Controller_StateChange. It returns if
        /// SysFailStartMode is already set. Otherwise it sets both failure flags, closes the open
        /// items, starts the system items and shows the error box. Finally it clears
        /// SysFailStartMode, so a later SysFail transition runs this sequence again; SysFailState
        /// stays true.
        /// </summary>
        private void EnteringSystemFailureState(object sender, System.EventArgs eArgs)
        {
            try
            {
                if (Dcl.DclBase.SysFailStartMode == true)
                {
                    return;
                }

                // The wait cursor covers closing the items and starting them again.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                // set the internal status flags to SysFail
                Dcl.DclBase.SysFailState = true;
                Dcl.DclBase.SysFailStartMode = true;

                _tafSite.CloseItemsEx();
                _tafSite.StartSysItems();
                GTPUMessageBox.Show(null,
                    null, _enterSystemFailureMessage, _enterSystemFailureMessageTitle, MessageBoxIcon.Error,
                     MessageBoxButtons.OK);

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                // Only cleared on the success path. An exception above leaves it true, and later
                // SysFail transitions are then skipped.
                Dcl.DclBase.SysFailStartMode = false;
            }
            catch (Exception ex)
            {
                Dcl.ExceptionHelp.HandleException(this, "EnteringSystemFailureState", ex);
            }
        }

        /// <summary>
        /// Controller state handler, which may be raised off the GUI thread. Only SysFail matters,
        /// and only once the GUI control exists. Invoke blocks until EnteringSystemFailureState
        /// returns.
        /// </summary>
        private void Controller_StateChange(object sender, Dcl.Controller.StateTypeArgs data)
        {
            // System Failure State?
            try
            {
                if (data.State == Dcl.Controller.StateType.SysFail
                    && _guiControl != null)
                {
                    _guiControl.Invoke(new EventHandler(EnteringSystemFailureState), new object[] { null, null });
                }
            }
            catch (Exception e)
            {
                Dcl.ExceptionHelp.HandleException(this, "Controller_StateChange", e);
            }
        }

        /// <summary>
        /// Splits a comma-separated string into integers. Null or empty input gives an empty array.
        /// A value that fails to convert is passed to GenerateException together with the whole
        /// input, and its slot is left at 0. For example, "10, x,-3" gives [10,0,-3]: Convert
        /// accepts the surrounding spaces, and the "x" is reported.
        /// </summary>
        private int[] GetJoystickValues(string data)
        {
            int[] res = new int[0];

            try
            {
                if (data != null && data != String.Empty)
                {
                    string[] values = data.Split(new char[] { ',' });
                    if (values.Length > 0)
                    {
                        res = new int[values.Length];
                        for (int i = 0; i < values.Length; i++)
                        {
                            try
                            {
                                res[i] = Convert.ToInt32(values[i]);
                            }
                            catch (Exception ex)
                            {
                                Dcl.ExceptionHelp.GenerateException(this, "GetJoystickValues", ex, data);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Dcl.ExceptionHelp.GenerateException(this, "GetJoystickValues", e);
            }
            return res;
        }

        /// <summary>
        /// Update the settings for backup.
        /// </summary>
        private void UpdateBackupSettings()
        {
            try
            {
                Dcl.NetTrace.Write("[TpsAppRootCtrl] UpdateBackupSettings .... [{0}]\n", Environment.TickCount);
                string strAssemblyFileName = "TpsViewBackupAndRestore.dll";
                string className = "DRAVEVIO.Robotics.Tps.Views.TpsViewBackupAndRestore";

                Assembly assembly = TafAssembly.Load(strAssemblyFileName);
                if (assembly != null)
                {
                    Type type = assembly.GetType(className);
                    if (type != null)
                    {
                        object objectToLoad = assembly.CreateInstance(className);
                        try
                        {
                            if (objectToLoad != null)
                            {
                                MethodInfo method = type.GetMethod("UpdateBackupSettings", BindingFlags.Public | BindingFlags.Instance);
                                if (method != null)
                                {
                                    method.Invoke(objectToLoad, null);
                                    Dcl.NetTrace.Write("[TpsAppRootCtrl] UpdateBackupSettings done [{0}]\n", Environment.TickCount);
                                }
                            }
                        }
                        finally
                        {
                            // The finally block disposes the instance even when the invoked method
                            // throws.
                            if (objectToLoad != null)
                            {
                                if (objectToLoad is IDisposable)
                                {
                                    ((IDisposable)objectToLoad).Dispose();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Dcl.ExceptionHelp.HandleException(this, "UpdateBackupSettings", e);
            }
        }

        /// <summary>
        /// Logs on to the controller as the default user. An InternalException retries every 200 ms
        /// with no limit. A GeneralException ends the loop and is stored in _loginException, which
        /// makes LoginError true; on WinCE it also creates tafOK.txt. A successful logon leaves the
        /// field null because it is cleared first. Any other exception is only reported, not
        /// stored.
        /// </summary>
        private void _Login()
        {
            _loginException = null; //CR6789060:ExceptionOnTPUStartup: Update the startup process. 
            bool needRetry = false;
            try
            {
                do
                {
                    // The first attempt runs immediately; only retries wait.
                    if (needRetry)
                        Thread.Sleep(200);

                    needRetry = false;
                    try
                    {
                        _c.Logon("Default User", "robotics");
                    }
                    catch (GeneralException ex)
                    {
                        Dcl.ExceptionHelp.TraceHandledSystemExceptions(this, "_Login", ex);
                        //this exception creates tafOK.txt file in TPU, for the TPU reset monitoring purpose. 
                        //to avoid frequent TPU reset during invalid login scenario, we have created tafOK.txt, So that TPU reset monitoring thread 
                        //won't consider Invalid login condition, and reset the TPU. (reset monitoring thread will monitor tafOK.txt file)
                        if (Environment.OSVersion.Platform == PlatformID.WinCE)
                        {
                            // File.Create overwrites an existing file. The handle is closed at
                            // once, because only the file's presence matters.
                            System.IO.FileStream fs = System.IO.File.Create("tps/tafOK.txt");
                            Dcl.NetTrace.Write("[TpsAppRootCtrl] tafOK.txt created .... [{0}]\n", Environment.TickCount);
                            fs.Close();
                        }
                        _loginException = ex;// added for CR6789060:ExceptionOnTPUStartup
                    }
                    catch (InternalException)
                    {
                        needRetry = true;
                    }
                }
                while (needRetry);
            }
            catch (Exception e)
            {
                Dcl.ExceptionHelp.GenerateException(this, "_Login", e);
            }
        }

        /// <summary>
        /// Shown on the GUI thread through Invoke when a PC loses its controller connection. The
        /// texts are read from resources on each call, and the box has no callback.
        /// </summary>
        private void ShowRestartMessage(object sender, EventArgs e)
        {
            try
            {
                DRAVEVIO.Robotics.Tps.Resources.TpsResourceManager res = new Resources.TpsResourceManager();
                GTPUMessageBox.Show(null, null,
                    res.GetString("VIEWBR_TXT_VCRESTARTMSG"),
                    res.GetString("VIEWBR_TXT_VCRESTARTMSGCAP"),
                    MessageBoxIcon.Information, null);
            }
            catch (Exception ex)
            {
                Dcl.ExceptionHelp.HandleException(this, "ShowRestartMessage", ex);
            }
        }

        /// <summary>
        /// Handles both Connection and NetConnection and always records the new status for
        /// WaitingForConnection. On Disconnected or LoggedOut, WinCE waits 1 second and then resets
        /// the TPU unless a warm start is running. A PC shows the restart message once. The Sleep
        /// blocks the thread that raised the event.
        /// </summary>
        private void Controller_Connection(object sender, Dcl.Controller.ConnectionArgs data)
        {
            Dcl.NetTrace.Write("[TpsAppRootCtrl] Controller_Connection\n");
            try
            {
                ConnectionStatus = data.Status;
                Dcl.NetTrace.Write("[TpsAppRootCtrl] Connection event: {0} {1} .... [{2}]\n", data.Status, data.Time, Environment.TickCount);
                if (data.Status == Robotics.Dcl.ConnectionStatus.Disconnected ||
                    data.Status == Robotics.Dcl.ConnectionStatus.LoggedOut)
                {
                    if (Environment.OSVersion.Platform == PlatformID.WinCE)
                    {
                        // Give this TPU a chance to get the connection event
                        System.Threading.Thread.Sleep(1000);

                        // During a warm start, the RESTART sequence waits for the reconnection
                        // itself, so no reset happens here.
                        if (Dcl.DclBase.WarmStart == false)
                        {
                            //Response to SW22783
                            Dcl.NetTrace.Write("[TpsAppRootCtrl] Restart\n");
                            Dcl.TPU.Reset();
                        }
                    }
                    else
                    {
                        if (!_bRestartNotified && _guiControl != null)
                        {
                            // The flag is set before Invoke, so the message is not attempted again
                            // even if Invoke throws.
                            _bRestartNotified = true;
                            _guiControl.Invoke(new EventHandler(ShowRestartMessage), new object[] { null, null });
                        }
                    }
                }
            }
            catch (GeneralException ex2)
            {
                Dcl.ExceptionHelp.HandleException(this, "Controller_Connection", ex2);
            }
            catch (Exception ex)
            {
                Dcl.ExceptionHelp.HandleException(this, "Controller_Connection", ex);
            }
        }

        /// <summary>
        /// Polls ConnectionStatus every 40 ms, updating the progress display, until the status is
        /// Connected or the timeout has elapsed. The result is the final status check. A status
        /// that is already Connected returns true with no display; a 180 s timeout allows about
        /// 4500 polls.
        /// </summary>
        private bool WaitingForConnection(TimeSpan timeout)
        {
            DateTime begin = DateTime.Now;

            while (ConnectionStatus != Robotics.Dcl.ConnectionStatus.Connected)
            {
                progress_bar("Logged out while restarting system", 0xffff, 600, true);
                System.Threading.Thread.Sleep(40);

                // Timeout after a couple of minutes - predefined Warm Start
                if (DateTime.Now - begin > timeout)
                {
                    Dcl.NetTrace.Write("[TpsAppRootCtrl] No connect event arrived [{0}]\n", Environment.TickCount);
                    break;
                }
            }

            return ConnectionStatus == Robotics.Dcl.ConnectionStatus.Connected;
        }


        /// <summary>
        /// Dispatches the subscribed reflector messages. "UAS"/"Logon" logs off, collects garbage
        /// and then either logs the default user straight back on or opens the access dialog.
        /// "RESTART" runs the warm restart: logoff, an optional shutdown hold, waiting for
        /// reconnection, logon and restarting system items. "STARTUPREADY" either starts a new
        /// logon after a failure or starts the warm start thread once. Other messages are ignored,
        /// and failures go to GenerateException.
        /// </summary>
        private void TafReflector_TafReflectorMessage(object sender, TafReflectionMessage message)
        {
            try
            {
                if (message.Category == "UAS")
                {
                    if (message.Message == "Logon")
                    {
                        _tafSite.CloseItemsEx();

                        // Logoff is attempted even when the controller may already be gone.
                        try { _c.LogOff(); }
                        catch (Exception ex)
                        {
                            //Ignore error (Controller has stopped)
                            GeneralException dclException = ex as GeneralException;
                            bool unexpectedException = true;
                            if (dclException != null)
                            {
                                // The HResult is read as a controller return code. A stopped
                                // controller or an incomplete logoff is expected and stays silent;
                                // any other error, including non-GeneralException types, is
                                // traced. The logon sequence continues in every case.
                                Dcl.ReturnCodeRobAPI lastErrHResult = (Dcl.ReturnCodeRobAPI)dclException.HResult;
                                unexpectedException = (lastErrHResult != Dcl.ReturnCodeRobAPI.E_CONTROLLER_HAS_STOPPED) && (lastErrHResult != Dcl.ReturnCodeRobAPI.E_LOGOFF_NOT_COMPLETED);
                            }
                            if (unexpectedException)
                            {
                                Dcl.ExceptionHelp.TraceHandledSystemExceptions(this, "TafReflector_TafReflectorMessage", ex);
                            }
                        }

                        //cleanup dotnet - memory handling to stop TPU resetting because of low memory.
                        GC.Collect();//added to collect the heap memory objects with GC
                        // Forces another full collection before returning the heap size; the value
                        // is discarded.
                        GC.GetTotalMemory(true);//Compact heap memory conditionally if enough fragmentation

                        // Pending finalizers run before the object and subscription logs are
                        // written, so those logs reflect the state after collection.
                        GC.WaitForPendingFinalizers();

                        DRAVEVIO.Robotics.Diagnostics.ObjectTracker.LogCurrentObjects();
                        Dcl.StaticDelegateBase.LogCurrentSubscriptions();

                        TafReflector.HideTafCloseButton();

                        // The as cast gives null for any other data type, which sends the flow to
                        // the dialog branch.
                        DRAVEVIO.Robotics.Tps.Controls.LogonInfo logonInfo = message.Data as DRAVEVIO.Robotics.Tps.Controls.LogonInfo;
                        // Only the default user is logged on again directly. Other users and
                        // missing data go through the access dialog.
                        if (logonInfo != null && logonInfo.User == "Default User")
                        {
                            _Login();
                            TafReflector.ShowTafCloseButton();
                            TafReflector.DecactivateTafCloseButton();

                            // Update the views
                            // If the USS is in a fail-safe state, it might not be possible to add the file menu
                            _tafSite.StartSysItems();

                            Cursor.Current = Cursors.Default;
                        }
                        else
                        {
                            // Open an access dialog
                            DRAVEVIO.Robotics.Tps.Controls.TpsDialogUAS layoutActionHandler =
                                new DRAVEVIO.Robotics.Tps.Controls.TpsDialogUAS(_tafSite);

                            // The dialog opens through the site's dialog interface, using this
                            // root's container context.
                            ITafTPDialogSite tafSite = _tafSite as ITafTPDialogSite;

                            TacContainerContext context;
                            _tafSite.GetContainerContext(this, out context);

                            TacDialogStatus status;
                            tafSite.OpenDialog(ref context, layoutActionHandler, out status);

                            Cursor.Current = Cursors.Default;
                        }
                    }
                }
                else if (message.Category == "RESTART")
                {
                    // Returning to the starting state makes timeout exceptions reset the TPU at
                    // once while the restart runs.
                    _isStarting = true;
                    _tafSite.CloseItemsEx();
                    try
                    {
                        // CR6789060:ExceptionOnTPUStartup: Update the startup process. 
                        // Not caring about Login exception in warm start scenario
                        _c.LogOff();
                    }
                    catch (Exception)
                    {
                        // Log off failures are ignored here.
                    }
                    finally
                    {
                        // Set in finally, so the warm start thread's 5-second wait ends whether
                        // LogOff succeeds or throws. If no thread is waiting, the event stays
                        // signalled until the next wait.
                        _logoutCompletedEvt.Set();
                    }

                    GC.Collect();

                    Dcl.NetTrace.Write("\n------------------------------------------------\n");
                    // Heap size after a forced collection, written to the trace.
                    Dcl.NetTrace.Write("GC.GetTotalMemory(true): {0} bytes [{1}]\n", GC.GetTotalMemory(true), Environment.TickCount);
                    Dcl.NetTrace.Write("------------------------------------------------\n\n");

                    GC.WaitForPendingFinalizers();

                    DRAVEVIO.Robotics.Diagnostics.ObjectTracker.LogCurrentObjects();
                    Dcl.StaticDelegateBase.LogCurrentSubscriptions();

                    TafReflector.HideTafCloseButton();
                    // Ensure all delayed calls in the TCE is done.
                    System.Windows.Forms.Application.DoEvents();

                    //Fix for CR6382123: restart hangs when rapid needs shutting down and the wait for warm start holds the logon.
                    //When the ShutDown flag is detected TPU shutdown is aprporiated and TPU will not get brough at the 
                    //Controller login and hence hanging.
                    if (Dcl.DclBase.ShutDown == true)
                    {
                        while (Dcl.Internal.AdaptDevice.CheckFinalShutdown() == 0)
                        {
                            progress_bar("Wait for controller shutdown...", 0x60FF, 600, true);
                            System.Threading.Thread.Sleep(40);
                        }
                        progress_bar("Controller has shut down.", 0xffffff, 0, true);
                        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                    }

                    int startTick = Environment.TickCount;
                    Dcl.NetTrace.Write("[TpsAppRootCtrl] Waiting for connection .... [{0}]\n", startTick);
                    // Waits up to 180 seconds for a Connected event. If none comes, the TPU is
                    // reset after 100 ms.
                    bool connected = this.WaitingForConnection(TimeSpan.FromSeconds(180.0));
                    if (!connected)
                    {
                        Dcl.NetTrace.Write("[TpsAppRootCtrl] TPU.Reset [{0}]\n", Environment.TickCount);
                        System.Threading.Thread.Sleep(100);
                        Dcl.TPU.Reset();
                    }
                    int endTick = Environment.TickCount;
                    // The elapsed time is the difference of two tick counts, in milliseconds.
                    Dcl.NetTrace.Write("\n[TpsAppRootCtrl] Reconnected after {0} ms .... [{1}]\n\n", endTick - startTick, endTick);
                    try
                    {
                        // Hopefully we get an UpdateType-event, which leads to Attach
                        _Login();
                        Dcl.DclBase.WarmStart = false;
                        TafReflector.ShowTafCloseButton();
                        TafReflector.DecactivateTafCloseButton();
                        //Fix for CR6789060:ExceptionOnTPUStartup: Update the startup process. 
                        //to check whether LoginException was there.
                        if (!LoginError)
                            _tafSite.StartSysItems();

                        // Clean up temp variable XML files from controller upon restart
                        try
                        {
                            // The file is deleted on the TPU's local file system. A failure is
                            // reported but does not reset the TPU.
                            if (System.IO.File.Exists(_tempEditRulesXml))    // Just in case it was not deleted when RAPID program was stopped.
                            {
                                Dcl.NetTrace.Write("[TpsAppRootCtrl]xml meta data file is present in tpu\n");
                                System.IO.File.Delete(_tempEditRulesXml);
                            }
                            else
                            {
                                Dcl.NetTrace.Write("[TpsAppRootCtrl]xml meta data file is not present in tpu\n");
                            }
                        }
                        catch (Exception ex)
                        {
                            Dcl.ExceptionHelp.HandleException(this, "Restart controller, Hide Argument xml files ", ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception anywhere in the logon and item start above resets the TPU
                        // after 100 ms.
                        Dcl.NetTrace.Write("[TpsAppRootCtrl] _Login & StartSysItems exception:\n{0}\n", ex);
                        Dcl.NetTrace.Write("[TpsAppRootCtrl] TPU.Reset [{0}]\n", Environment.TickCount);
                        System.Threading.Thread.Sleep(100);
                        Dcl.TPU.Reset();
                    }

                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

                    //if login on rapid has failed then in TacMenu we made that login is failed, so that user 
                    // doesn't login to TPU. Now send message to relogin so that current UAS session will get
                    //Logged Out.
                    if (LoginError)
                    {
                        _guiControl.BeginInvoke(new EventHandler(StartupReady), this, EventArgs.Empty);
                    }//end CR6789060:ExceptionOnTPUStartup
                }
                else if ("STARTUPREADY" == message.Category)
                {
                    //Fix for CR6789060:ExceptionOnTPUStartup: Update the startup process.
                    if (LoginError)
                        _guiControl.BeginInvoke(new EventHandler(DoLogin), this, EventArgs.Empty);
                    else
                    {
                        // The thread is created only once and only on WinCE. It then serves every
                        // later warm start.
                        if (_warmStartThread == null && Environment.OSVersion.Platform == PlatformID.WinCE)
                        {
                            //Start thread for WarmStart...
                            _warmStartThread = new Thread(new ThreadStart(WarmStartThreadProc));
                            _warmStartThread.Priority = ThreadPriority.Highest;
                            _warmStartThread.Start();
                        }
                        // The starting phase ends only when startup-ready arrives without a logon
                        // error.
                        _isStarting = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Dcl.ExceptionHelp.GenerateException(this, "TafReflector_TafReflectorMessage", ex);
            }
        }

        

        /// <summary>
        /// True while a GeneralException from the last logon is stored. _Login and DoLogin clear
        /// it.
        /// </summary>
        private bool LoginError
        {
            get { return _loginException != null; }
        }

        /// <summary>
        /// Clears the stored error before sending the logon message, so LoginError reflects only
        /// the outcome of the next logon attempt.
        /// </summary>
        private void DoLogin(object sender, EventArgs args)
        {
            try
            {
                _loginException = null;
                TafReflectionMessage message = new TafReflectionMessage("UAS", "Logon");
                TafReflector.SendTafReflectorMessage(message);
            }
            catch (Exception ex)
            {
                Dcl.ExceptionHelp.HandleException(this, "DoLogin", ex);
            }
        }

        /// <summary>
        /// Posted to the GUI thread after a failed logon at restart. It sends STARTUPREADY, which
        /// this class handles in TafReflector_TafReflectorMessage.
        /// </summary>
        private void StartupReady(object sender, EventArgs args)
        {
            try
            {
                TafReflectionMessage message = new TafReflectionMessage("STARTUPREADY","");
                TafReflector.SendTafReflectorMessage(message);
            }
            catch (Exception ex)
            {
                Dcl.ExceptionHelp.HandleException(this, "StartupReady", ex);
            }
        }
        #endregion

        #region IPendingEventHandler Members

        /// <summary>
        /// The list is created on first use under the lock. ArrayList.Add keeps duplicates, so the
        /// same object can be listed twice.
        /// </summary>
        void IPendingEventHandlerObjects.AddPendingObject(object obj)
        {
            lock (_lockPendingObjects)
            {
                if (_pendingObjects == null)
                    _pendingObjects = new ArrayList();
                _pendingObjects.Add(obj);
            }
        }

        /// <summary>
        /// ArrayList.Remove drops only the first matching entry. Removing an object that is absent,
        /// or removing before any add, does nothing.
        /// </summary>
        void IPendingEventHandlerObjects.RemovePendingObject(object obj)
        {
            lock (_lockPendingObjects)
            {
                if (_pendingObjects != null)
                    _pendingObjects.Remove(obj);
            }
        }

        #endregion
    }



}

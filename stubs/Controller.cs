// Stand-in for the controller library (Dcl): the controller, a device, is a folder whose path is
// DclBase.ControllerUrl. Its file `state` holds one Controller.StateType word (no file: the
// controller is not running) and `users` one name=password a line.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace DRAVEVIO.Robotics.Dcl
{
    public enum ConnectionStatus { Disconnected, Connected, LoggedOut }

    public enum ReturnCodeRobAPI
    {
        E_CONTROLLER_HAS_STOPPED = unchecked((int)0xC0048401),
        E_LOGOFF_NOT_COMPLETED = unchecked((int)0xC0048402)
    }

    public static class DclBase
    {
        public static string ControllerUrl { get; set; }
        public static bool AutoLogin { get; set; }
        public static bool WarmStart { get; set; }
        public static bool ShutDown { get; set; }
        public static bool SysFailState { get; set; }
        public static bool SysFailStartMode { get; set; }
    }

    public class Controller : IDisposable
    {
        public enum StateType { Init, Running, SysFail }

        public class StateTypeArgs : EventArgs
        {
            public StateType State { get; internal set; }
        }

        public class ConnectionArgs : EventArgs
        {
            public ConnectionStatus Status { get; internal set; }
            public DateTime Time { get; internal set; }
        }

        public delegate void StateChangeHandler(object sender, StateTypeArgs data);
        public delegate void ConnectionHandler(object sender, ConnectionArgs data);

        // One logon for the process, shared by every Controller.
        private static string _user;

        private readonly string _url = Path.GetFullPath(DclBase.ControllerUrl);
        private readonly object _lock = new object();
        private Timer _watch;
        private bool _disposed;
        private bool _running;
        private string _lastState;
        private StateChangeHandler _stateChange;
        private ConnectionHandler _connection;

        // The watch starts with the first subscriber, so that its first look is not lost.
        public event StateChangeHandler StateChange
        {
            add { _stateChange += value; Watch(); }
            remove { _stateChange -= value; }
        }

        public event ConnectionHandler Connection
        {
            add { _connection += value; Watch(); }
            remove { _connection -= value; }
        }

        // A folder has no network link of its own, so this never changes.
        public event ConnectionHandler NetConnection { add { } remove { } }

        public StateType State
        {
            get
            {
                string word = ReadState();
                if (word == null)
                    throw new GeneralException((int)ReturnCodeRobAPI.E_CONTROLLER_HAS_STOPPED);
                return (StateType)Enum.Parse(typeof(StateType), word, true);
            }
        }

        public string Name { get { return new DirectoryInfo(_url).Name; } }

        public string Id { get { return _url; } }

        public void Logon(string user, string password)
        {
            if (State == StateType.Init)
                throw new InternalException(InternalException.ProblemReason.Unknown);
            string users = Path.Combine(_url, "users");
            if (!File.Exists(users) || !File.ReadAllLines(users).Any(line => line.Trim() == user + "=" + password))
                throw new GeneralException(GeneralException.E_FAIL);
            _user = user;
            NetTrace.Write("[Controller] '{0}' logged on to {1}\n", user, Name);
        }

        public void LogOff()
        {
            if (ReadState() == null)
                throw new GeneralException((int)ReturnCodeRobAPI.E_CONTROLLER_HAS_STOPPED);
            if (_user == null)
                throw new GeneralException((int)ReturnCodeRobAPI.E_LOGOFF_NOT_COMPLETED);
            NetTrace.Write("[Controller] '{0}' logged off\n", _user);
            _user = null;
        }

        // Nothing is loaded asynchronously here.
        public void SyncWithFileLoading()
        {
        }

        // HOME and SYSTEM are folders of the controller; any other name leaves value as it was.
        public void GetEnvVariable(string name, ref string value)
        {
            if (name == "HOME" || name == "SYSTEM")
                value = Path.Combine(_url, name);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                if (_watch != null)
                    _watch.Dispose();
            }
        }

        private string ReadState()
        {
            try
            {
                return File.ReadAllText(Path.Combine(_url, "state")).Trim();
            }
            catch (IOException)
            {
                return null;
            }
        }

        private void Watch()
        {
            lock (_lock)
            {
                if (_watch == null && !_disposed)
                    _watch = new Timer(Look, null, 0, Timeout.Infinite);
            }
        }

        // One look at `state`; the next is armed only when this one is done, so no two overlap.
        private void Look(object unused)
        {
            try
            {
                string word = ReadState();
                if ((word != null) != _running)
                {
                    _running = word != null;
                    ConnectionHandler connection = _connection;
                    if (connection != null)
                        connection(this, new ConnectionArgs { Status = _running ? ConnectionStatus.Connected : ConnectionStatus.Disconnected, Time = DateTime.Now });
                }
                if (word != null)
                {
                    string last = _lastState;
                    _lastState = word;
                    StateChangeHandler stateChange = _stateChange;
                    if (last != null && last != word && stateChange != null)
                        stateChange(this, new StateTypeArgs { State = (StateType)Enum.Parse(typeof(StateType), word, true) });
                }
            }
            catch (Exception e)
            {
                NetTrace.Write("[Controller] watch: {0}\n", e);
            }
            lock (_lock)
            {
                if (!_disposed)
                    _watch.Change(200, Timeout.Infinite);
            }
        }
    }
}

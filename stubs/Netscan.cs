// Stand-ins for the controller library's network scan and device calls, used on WinCE only:
// no network is scanned and the device reports nothing.
using System;
using System.Threading;

namespace DRAVEVIO.Robotics.Dcl
{
    public enum BootLevel { Unknown, BootServer }

    public class NetscanInfo
    {
        public string NetId { get; internal set; }
        public string Address { get; internal set; }
        public string ControllerName { get; internal set; }
        public string HostName { get; internal set; }
        public BootLevel BootLevel { get; internal set; }
        public string SystemName { get; internal set; }
        public string SystemId { get; internal set; }
    }

    public class NetEventArgs : EventArgs
    {
        public string NetId { get; internal set; }
        public ConnectionStatus Status { get; internal set; }
    }

    public delegate void NetEventHandler(object sender, NetEventArgs args);

    public class Netscan : IDisposable
    {
        public event NetEventHandler NetEvent { add { } remove { } }

        public NetscanInfo GetInfo(string netId)
        {
            return null;
        }

        public void Dispose()
        {
        }
    }
}

namespace DRAVEVIO.Robotics.Dcl.Internal
{
    public static class AdaptDevice
    {
        public static int WaitForWarmStart()
        {
            Thread.Sleep(Timeout.Infinite);
            return -1;
        }

        public static int CheckFinalShutdown()
        {
            return 1;
        }
    }
}

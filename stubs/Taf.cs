// Stand-in for the framework host's API: the attributes and interfaces it loads views and the root
// by, its assembly loader and its message reflector.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;

namespace DRAVEVIO.Robotics.Taf.Base
{
    public enum TacContainerType { Root }

    public enum TacStartupMode { Manual, Automatic }

    [AttributeUsage(AttributeTargets.Class)]
    public class TacAttribute : Attribute
    {
        public TacAttribute()
        {
        }

        public TacAttribute(TacContainerType containerType)
        {
        }

        public TacStartupMode StartupMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TacStartPanelInfoAttribute : Attribute
    {
        public string AssemblyName { get; set; }
        public string ControlType { get; set; }
        public string ResourceAssembly { get; set; }
        public string ResourceBaseName { get; set; }
        public bool Closeable { get; set; }
    }

    public interface ITacSetup
    {
        bool Install(object tafSite, object initData);
        void Uninstall();
    }

    public interface ITacSetupPrePhase
    {
        bool Install(object tafSite, object initData);
    }

    public interface ITacSetupPostPhase
    {
        bool Install(object tafSite, object initData);
    }

    public interface IPendingEventHandlerObjects
    {
        void AddPendingObject(object obj);
        void RemovePendingObject(object obj);
    }

    public interface ITafOptionInstaller
    {
        int Install();
        string GetErrorMessage(int code);
    }

    public class TafLoginException : Exception
    {
        public TafLoginException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public static class TafAssembly
    {
        // The option folders that the site was given.
        internal static string[] SearchPaths = new string[0];

        // A full path loads that file; a bare name is looked for beside the program, then in the
        // option folders. Not found: null.
        public static Assembly Load(string name)
        {
            if (Path.IsPathRooted(name))
                return Assembly.LoadFrom(name);
            List<string> folders = new List<string>(SearchPaths);
            folders.Insert(0, AppDomain.CurrentDomain.BaseDirectory);
            foreach (string folder in folders)
            {
                string file = Path.Combine(folder, name);
                if (File.Exists(file))
                    return Assembly.LoadFrom(file);
            }
            return null;
        }
    }
}

namespace DRAVEVIO.Robotics.WinCore.TPAppFwk.Base
{
    public struct TacLaunchInfo
    {
        public string AssemblyName;
        public string ControlType;
        public string ResourceAssembly;
        public string ResourceBaseName;
        public bool NoCloseBtn;
        public bool CreateNewInstance;
    }

    public struct TacContainerContext
    {
    }

    public enum TacDialogStatus { Opened }

    public interface ITafSite
    {
        void CloseItemsEx();
        void StartSysItems();
        void GetContainerContext(object container, out TacContainerContext context);
        void LaunchTPAppControl(ref TacLaunchInfo info, out TacContainerContext context);
    }

    public interface ITafVCSite
    {
        void SetOptionSearchPaths(ArrayList paths);
    }

    public interface ITafMisc
    {
        void SetNewBackgroundImage(string file);
    }

    public interface ITafTPDialogSite
    {
        void OpenDialog(ref TacContainerContext context, Control dialog, out TacDialogStatus status);
    }
}

namespace DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime
{
    public class TafReflectionMessage
    {
        public TafReflectionMessage(string category, string message)
        {
            Category = category;
            Message = message;
        }

        public string Category { get; private set; }
        public string Message { get; private set; }
        public object Data { get; set; }
    }

    public delegate void TafReflectorEventHandler(object sender, TafReflectionMessage message);

    public static class TafReflector
    {
        private static readonly Dictionary<string, TafReflectorEventHandler> _handlers = new Dictionary<string, TafReflectorEventHandler>();

        public static bool CloseButtonVisible { get; private set; }
        public static bool CloseButtonActive { get; private set; }

        public static void SubscribeCategory(object owner, TafReflectorEventHandler handler, string[] categories)
        {
            lock (_handlers)
            {
                foreach (string category in categories)
                {
                    TafReflectorEventHandler handlers;
                    _handlers.TryGetValue(category, out handlers);
                    _handlers[category] = handlers + handler;
                }
            }
        }

        public static void UnsubscribeCategory(object owner, TafReflectorEventHandler handler, string[] categories)
        {
            lock (_handlers)
            {
                foreach (string category in categories)
                {
                    TafReflectorEventHandler handlers;
                    if (_handlers.TryGetValue(category, out handlers))
                        _handlers[category] = handlers - handler;
                }
            }
        }

        // Hands the message, on the caller's thread, to every handler of its category.
        public static void SendTafReflectorMessage(TafReflectionMessage msg)
        {
            TafReflectorEventHandler handlers;
            lock (_handlers)
                _handlers.TryGetValue(msg.Category, out handlers);
            if (handlers != null)
                handlers(null, msg);
        }

        public static void HideTafCloseButton()
        {
            CloseButtonVisible = false;
        }

        public static void ShowTafCloseButton()
        {
            CloseButtonVisible = true;
        }

        public static void DecactivateTafCloseButton()
        {
            CloseButtonActive = false;
        }
    }
}

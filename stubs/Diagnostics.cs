// Stand-ins for the controller library's exception reporting and trace, the pendant unit's reset,
// the banned views, the pendant's event log and the diagnostics of subscriptions and objects.
// The trace goes to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace DRAVEVIO.Robotics.Dcl
{
    public static class ExceptionHelp
    {
        public enum ConversionRuleFromHRes2Exception { DefaultConversion, OnlyRegisteredExceptions }

        public delegate void ExceptionMessageHandler(Exception exception, string message,
            string title, bool requiresRestart, bool isExceptionCallstack);

        public static event ExceptionMessageHandler ExceptionMessage;

        public static ConversionRuleFromHRes2Exception ConversionRule { get; set; }

        // Above 0, the handlers get the exception's text and the reporting method.
        public static int DisplayLevel { get; set; }

        internal static Delegate[] Subscriptions
        {
            get { ExceptionMessageHandler handlers = ExceptionMessage; return handlers == null ? new Delegate[0] : handlers.GetInvocationList(); }
        }

        public static void GenerateException(object source, string method, Exception ex, string info = null)
        {
            Report(source, method, ex, info, true);
        }

        public static void HandleException(object source, string method, Exception ex, string info = null)
        {
            Report(source, method, ex, info, false);
        }

        public static void TraceHandledSystemExceptions(object source, string method, Exception ex, string info = null)
        {
            NetTrace.Write("[{0}] {1}: {2}{3}\n", source is string ? source : source.GetType().Name, method, ex,
                info == null ? string.Empty : "\n  " + info);
        }

        public static void ReThrowException(object source, string method, Exception ex)
        {
            TraceHandledSystemExceptions(source, method, ex);
            ExceptionDispatchInfo.Capture(ex).Throw();
        }

        public static void Terminate()
        {
            ExceptionMessage = null;
        }

        private static void Report(object source, string method, Exception ex, string info, bool isExceptionCallstack)
        {
            TraceHandledSystemExceptions(source, method, ex, info);
            ExceptionMessageHandler handlers = ExceptionMessage;
            if (handlers != null)
                handlers(ex, DisplayLevel > 0 ? ex.Message : null, DisplayLevel > 0 ? method : null, false, isExceptionCallstack);
        }
    }

    public static class NetTrace
    {
        public static void Write(string text)
        {
            Console.Write(text);
        }

        public static void Write(string format, params object[] args)
        {
            Console.Write(format, args);
        }
    }

    // The pendant unit; it cannot be reset from here, so the reset is traced.
    public static class TPU
    {
        public static void Reset()
        {
            NetTrace.Write("[TPU] Reset\n");
        }
    }

    public static class BannedViews
    {
        private static readonly HashSet<string> _banned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsBanned(string view)
        {
            lock (_banned) return _banned.Contains(view);
        }

        public static void Add(string view)
        {
            lock (_banned) _banned.Add(view);
        }
    }

    public class FPLogMsg
    {
        public string TitleResource { get; set; }
        public string Title { get; set; }
        public string DescriptionInfoResource { get; set; }
        public string DescriptionInfo { get; set; }
        public string ExtendedInfoResource { get; set; }
        public string ExtendedInfo { get; set; }
    }

    public static class FPLog
    {
        public static void Add(FPLogMsg msg)
        {
            NetTrace.Write("[FPLog] {0} | {1} | {2} | {3} | {4} | {5}\n", msg.TitleResource, msg.Title,
                msg.DescriptionInfoResource, msg.DescriptionInfo, msg.ExtendedInfoResource, msg.ExtendedInfo);
        }
    }

    public static class StaticDelegateBase
    {
        public static void LogCurrentSubscriptions()
        {
            foreach (Delegate d in ExceptionHelp.Subscriptions)
                NetTrace.Write("[StaticDelegateBase] ExceptionHelp.ExceptionMessage: {0}.{1}\n", d.Method.DeclaringType, d.Method.Name);
        }
    }
}

namespace DRAVEVIO.Robotics.Diagnostics
{
    public static class ObjectTracker
    {
        public static void LogCurrentObjects()
        {
            Dcl.NetTrace.Write("[ObjectTracker] managed heap: {0} bytes\n", GC.GetTotalMemory(false));
        }
    }
}

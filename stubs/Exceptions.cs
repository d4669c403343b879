// Stand-in for the controller library's exceptions.
using System;

namespace DRAVEVIO.Robotics
{
    public class GeneralException : Exception
    {
        internal const int E_FAIL = unchecked((int)0x80004005);

        public GeneralException(int hresult)
            : base(string.Format("Controller error 0x{0:X8}", hresult))
        {
            HResult = hresult;
        }
    }

    public class InternalException : Exception
    {
        public enum ProblemReason { Unknown, Timeout }

        public InternalException(ProblemReason reason)
            : base("Internal controller error: " + reason)
        {
            Reason = reason;
        }

        public ProblemReason Reason { get; private set; }
    }

    public class SysfailRejectException : Exception
    {
        public SysfailRejectException()
            : base("The controller is in system failure state and rejects the operation")
        {
        }
    }
}

/*
 * Checks what Start returns: a plain start logs on as Default User with no exception in the trace,
 * and a refused logon comes back as a TafLoginException.
 */
using DRAVEVIO.Robotics.Taf.Base;
using Xunit;

namespace Tps.Tests
{
    public class StartupTests
    {
        [Fact]
        public void InstallPhasesLogOnAsDefaultUser()
        {
            using (Pendant p = new Pendant())
            {
                Assert.Null(p.Start());
                Assert.Contains("'Default User' logged on", p.Trace);
                Assert.False(p.Trace.Contains("Exception"), p.Trace);
            }
        }

        [Fact]
        public void RefusedLogonThrowsTafLoginExceptionAndAsksForANewLogonWhenStartupIsReady()
        {
            using (Pendant p = new Pendant("Operator=secret\n"))
            {
                TafLoginException refused = p.Start();
                Assert.IsType<DRAVEVIO.Robotics.GeneralException>(refused.InnerException);
                // Once startup is done, the access dialog opens for a new logon.
                Pendant.WaitFor("Password:");
            }
        }
    }
}

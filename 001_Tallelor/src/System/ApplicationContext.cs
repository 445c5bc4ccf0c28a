/*
 * Holds the process open until shutdown and carries out the shutdown. WaitForExitSignal blocks its
 * caller. On Windows it waits until Exit sets the shared reset event; elsewhere it waits until the
 * process receives SIGTERM. Exit stops the default dispatcher and shuts down all runtimes. It then
 * either releases the Windows waiter or stops the Tallelor.Application systemd service and ends
 * the process.
 */
namespace Tallelor.System
{
    using Tallelor.Dispatch;
    using Tallelor.ServiceFramework;
    using Mono.Unix;
    using Mono.Unix.Native;

    public static class ApplicationContext
    {
        static ManualResetEventSlim reset = new();

        public static void WaitForExitSignal()
        {
            if (OperatingSystem.IsWindows())
                reset.Wait();

            else
            {
                var sigterm = new UnixSignal(Signum.SIGTERM);

                UnixSignal.WaitAny(new UnixSignal[] { sigterm });
            }
        }

        public static void Exit()
        {
            TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Stopping Default Dispatcher");
            Dispatcher.Default.Stop();

            TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Shutting Down Runtimes");
            TallelorRuntime.ShutdownAll();

            if (OperatingSystem.IsWindows())
                reset.Set();

            else
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Executing Tallelor.Application Shutdown (Stopping Service)");
                // --no-block makes systemctl queue the stop and return instead of waiting for it
                // to finish, so Environment.Exit runs next.
                Utility.ProcessUtility.RunProcess("systemctl", "--no-block stop Tallelor.Application", null, out _, out _);

                TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Executing Tallelor.Application Shutdown (Exit)");
                Environment.Exit(0);
            }
        }
    }
}

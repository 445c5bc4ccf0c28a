/*
 * Console logging gated by a static verbosity, plus an optional background loop that periodically
 * prints managed heap size and working set. Performance output is a separate flag:
 * LogStopwatchMessage prints only when it is set, and LogMessage masks it out before comparing
 * levels.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tallelor.ServiceFramework;

public static class TallelorLogging
{
    private static CancellationTokenSource memoryCancelToken;
    public static TallelorVerbosity LoggingVerbosity { get; set; } = TallelorVerbosity.Medium;

    public static void LogMessage(TallelorVerbosity verbosity, string message)
    {
        // Clearing the Performance bit first means enabling it does not change which ordinary
        // messages pass; with Medium set, Medium and higher print.
        if( verbosity>= (LoggingVerbosity & ~TallelorVerbosity.Performance))
            Console.WriteLine(message);
    }

    internal static void LogStopwatchMessage(string message)
    {
        if(LoggingVerbosity.HasFlag(TallelorVerbosity.Performance))
            Console.WriteLine(message);
    }

    public static void StartMemoryLog(int intervalInMs, TallelorVerbosity logVerbosity)
    {
        // StartMemoryLog must run before StopMemoryLog, since this field is null until then.
        memoryCancelToken = new CancellationTokenSource();
        Task.Factory.StartNew(() =>
        {
            // The loop reads the static field each pass, so it checks whichever token source is
            // current.
            while (!memoryCancelToken.IsCancellationRequested)
            {
                var proc = Process.GetCurrentProcess();
                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("---------Memory Usage Info----------");
                // Bytes are divided by 1024 twice and shown with two decimals, e.g. 5242880 bytes
                // prints 5.00 MB.
                sb.AppendLine($"       GC Heap: {GC.GetGCMemoryInfo().HeapSizeBytes/1024.0/1024.0:F2} MB");
                sb.AppendLine($"       Working Set: {proc.WorkingSet64/1024.0/1024.0:F2} MB");
                sb.AppendLine("------------------------------------");
                sb.AppendLine();
                LogMessage(logVerbosity, sb.ToString());
                // The delay ignores the token, so a stop takes effect only after the current wait
                // ends.
                Task.Delay(intervalInMs).Wait();
            }

        }, memoryCancelToken.Token);
    }

    public static void StopMemoryLog()
    {
        memoryCancelToken.Cancel();
    }
}

using Tallelor.ServiceFramework;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Tallelor.Utility
{
    /// <summary>
    /// Wrapper class to allow a stopwatch to be used in a using statement. Depth is not thread safe, but it's only used for debugging so not really a concern.
    /// </summary>
    public class TallelorStopwatch : IDisposable
    {
        /// <summary>
        /// Static Stopwatch that keeps track of the time since the application was started
        /// </summary>
        static Stopwatch startTime = new Stopwatch();

        /// <summary>
        /// Instances nested deeper than this still time but log nothing. The default logs every
        /// level.
        /// </summary>
        public static int MaxDepth { get; set; } = int.MaxValue;
        static TallelorStopwatch()
        {
            // Started once, on first use of the class, so every log line also shows the time
            // elapsed since then.
            startTime.Start();
        }
        bool isEnabled = true;
        //track how many levels deep the stopwatch is
        static int currentDepth = 0;
        int myDepth = 0;
        //local timer for this instance
        Stopwatch watch = new Stopwatch();
        string watchName = String.Empty;
        //constructor - starts the timer
        public TallelorStopwatch([CallerMemberName] string watchName = "")
        {
            this.watchName = watchName;
            watch.Start();
            // Depth goes up here and only comes down in StopTiming, so an instance that is never
            // stopped shifts the indent of every later one.
            myDepth = currentDepth = currentDepth + 1;
            isEnabled = myDepth <= MaxDepth;
            // The indent is three spaces per level; for example, depth 2 gives six spaces.
            if (isEnabled) TallelorLogging.LogStopwatchMessage($"{"".PadLeft(myDepth * 3)} {watchName} Started at {startTime.ElapsedMilliseconds}ms");
        }

        public void Dispose()
        {
            // Skips a second depth decrement when StopTiming was already called directly.
            if(watch.IsRunning) StopTiming("");
        }

        /// <summary>
        /// Method to be called to reset the timer without destroying the object.
        /// </summary>
        /// <param name="description"></param>
        public void ResetTiming(string description)
        {
            watch.Stop();
            if (isEnabled) TallelorLogging.LogStopwatchMessage($"{"".PadLeft(myDepth * 3)} {watchName}:{description} Finished In: {watch.ElapsedMilliseconds}ms @ {startTime.ElapsedMilliseconds}ms");
            // Restarts the interval from zero. The depth is untouched, so later lines keep the
            // same indent.
            watch.Reset();
            watch.Start();
        }

        /// <summary>
        /// Method to be called to indicate processing is complete. Typically called to do a final log. 
        /// </summary>
        /// <param name="description"></param>
        public void StopTiming(string description)
        {
            currentDepth--;
            watch.Stop();

            if (isEnabled) TallelorLogging.LogStopwatchMessage($"{"".PadLeft(myDepth * 3)} {watchName}:{description} Finished In: {watch.ElapsedMilliseconds}ms @ {startTime.ElapsedMilliseconds}ms");
        }
    }
}

/*
 * Blocks the calling thread until a debugger attaches, checking every 100 ms with no timeout.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Tallelor.Utility
{
    public class DebugUtility
    {
        public static void WaitForDebugger()
        {
            Console.WriteLine("Waiting for Debugger to Attach");
            while (!Debugger.IsAttached)
                Thread.Sleep(100);
            Console.WriteLine("Debugger Attached");
        }
    }
}

/*
 * Unlike Progress<T>, Report calls the handler directly on the reporting thread, with no context
 * posting.
 */
using System;

namespace Tallelor.Utility
{
    public class LocalProgress<T> : IProgress<T>
    {
        readonly Action<T> handler;

        public LocalProgress(Action<T> handler) 
        {
            this.handler = handler;
        }
        public void Report(T value)
        {
            handler.Invoke(value);
        }
    }
}

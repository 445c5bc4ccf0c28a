/*
 * Declares one event through which an implementer raises dispatch messages to subscribers.
 */
using System;

namespace Tallelor.Dispatch
{
    public interface IDispatchSource
    {
        event EventHandler<EventArgs> HandleDispatchMessage;
    }
}

/*
 * Verbosity levels, plus client and service endpoint contracts that extend the common endpoint
 * interface.
 */
using System;
using Tallelor.Dispatch;
using Tallelor.System;
using Tallelor.Utility;
using NetMQ;
using ProtoBuf;

namespace Tallelor.ServiceFramework
{
    /// <summary>
    /// As a Flags enum, Medium, High and Performance are single bits that can be combined, for
    /// example Medium | Performance = 5. Low is the empty set, and VeryHigh is -1, which has every
    /// bit set.
    /// </summary>
    [Flags]
    public enum TallelorVerbosity
    {
        // Per-message traces: below every other level, so shown only when the logging verbosity is VeryHigh.
        VeryHigh = -1,
        Low = 0,
        Medium = (1 << 0),
        High = (1 << 1),
        Performance = (1 << 2)
    }
    
    public interface ITallelorClientEndpoint : ITallelorEndPoint, IDispatchSource
    {
        ITallelorServiceEndpoint CreateDefaultService();
        void NotificationDataReady();
    }

    public interface ITallelorServiceEndpoint : ITallelorEndPoint
    {
        int MessageReceiveCount { get; set; }
        int MessageSendCount { get; set; }
        void ServiceDataReady();
    }
}

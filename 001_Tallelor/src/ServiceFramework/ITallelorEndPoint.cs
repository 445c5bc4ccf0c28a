/*
 * Common endpoint contract: a read-only service configuration, a settable runtime reference, and
 * connect and disconnect calls.
 */
using Tallelor.Dispatch;
using Tallelor.System;
using Tallelor.Utility;
using ProtoBuf;

namespace Tallelor.ServiceFramework
{
    public interface ITallelorEndPoint
    {
        ServiceConfiguration ServiceConfig { get; }
        TallelorRuntime CurrentRuntime { get; set; }
        void Connect();
        void Disconnect();
    }
}

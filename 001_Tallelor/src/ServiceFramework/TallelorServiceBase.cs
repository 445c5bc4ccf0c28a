using Tallelor.Utility;

namespace Tallelor.ServiceFramework
{
    /// <summary>
    /// Tallelor Service Base class used to create a service
    /// </summary>
    /// <typeparam name="TTransportIds">Enumeration of transport ids</typeparam>
    public abstract class TallelorServiceBase<TTransportIds> : TallelorEndPoint<TTransportIds, ServiceSocket>, ITallelorServiceEndpoint
        where TTransportIds : Enum
    {
        /// <summary>
        /// Create an Tallelor Service Base instance
        /// </summary>
        /// <param name="config">The configuration to use</param>
        /// <param name="messages">The messages to use</param>
        protected TallelorServiceBase(Tallelor.System.ServiceConfiguration config, TallelorMessagesBase messages) : base(config, messages)
        {
        }

        /// <summary>
        /// Helper function for creating an TallelorMessageHeader that matches the request
        /// </summary>
        /// <param name="header">The client initiated header</param>
        /// <param name="transportId">The transport id of the reply</param>
        /// <returns>A header addressed to the client of the request</returns>
        protected TallelorMessageHeader CreateReplyMessageHeader(TallelorMessageHeader header, TTransportIds transportId)
        {
            // ClientId and ClientMessageId are copied from the request so the reply reaches the
            // same client and can be matched to its request. Only TransportId comes from the
            // reply.
            return new TallelorMessageHeader()
            {
                TransportId = transportId.EnumToInt(),
                ClientId = header.ClientId,
                ClientMessageId = header.ClientMessageId,
            };

        }

        /// <summary>
        /// On the service side, incoming messages are requests, so they are decoded as RequestType.
        /// </summary>
        protected override Type? GetReceiptType(ServiceMessageInfo value)
        {
            return value.RequestType;
        }

        void ITallelorServiceEndpoint.ServiceDataReady()
        {
            // This runs on the service poller thread. When nothing is received, no handler is
            // called.
            if (ReceiveMessage(out var header, out var data, false))
                OnHandleReceive(header, data);
        }
    }
}

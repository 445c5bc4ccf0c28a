/*
 * Service side of the transport, built on NetMQ. Connect binds a router socket to the listen
 * address and runs a poller whose ReceiveReady handler calls the endpoint's ServiceDataReady,
 * which reads the waiting request through ReceiveMessage. When a notification address is
 * configured, Connect also binds a publisher for broadcasts. Replies must carry the requesting
 * client's identity so the router can route them.
 */
using Tallelor.Utility;
using NetMQ;
using NetMQ.Sockets;
using System.Buffers.Text;

namespace Tallelor.ServiceFramework
{
    public sealed class ServiceSocket : TallelorSocket
    {
        private NetMQPoller? SocketPoller { get; set; }
        private RouterSocket? Socket { get; set; }

        private PublisherSocket? NotificationSocket { get; set; }

        // Configurations that give only the connection address bind that one.
        private string NotificationAddress => String.IsNullOrEmpty(EndPoint.ServiceConfig.NotificationListenAddress) ? EndPoint.ServiceConfig.NotificationConnectionAddress : EndPoint.ServiceConfig.NotificationListenAddress;


        internal override void Connect()
        {
            try
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "Starting Service " + EndPoint.ServiceConfig.ServiceName + " @ " + EndPoint.ServiceConfig.ListenAddress);

                SocketPoller = new NetMQPoller();

                Socket = new RouterSocket();
                Socket.Options.Linger = TimeSpan.FromSeconds(1);

                // Binding makes this the fixed end that the clients' dealer sockets connect to.
                Socket.Bind(EndPoint.ServiceConfig.ListenAddress);
                SocketPoller.Add(Socket);

                // The test is on the connection address, although the publisher binds
                // NotificationAddress; that address falls back to the connection address when no
                // listen address is set.
                if (!String.IsNullOrEmpty(EndPoint.ServiceConfig.NotificationConnectionAddress))
                {
                    TallelorLogging.LogMessage(TallelorVerbosity.Low, "    Starting Notification @ " + NotificationAddress);
                    NotificationSocket = new PublisherSocket();
                    NotificationSocket.Bind(NotificationAddress);
                }
                // Set before the handler is attached and the poller started, so ServiceDataReady
                // never runs while IsConnected is still false.
                IsConnected = true;
                Socket.ReceiveReady += (o, e) =>
                {
                    ((ITallelorServiceEndpoint)EndPoint).ServiceDataReady();
                };
                // From here on, the router is read on the poller thread named after the service
                // with a _Handler suffix.
                SocketPoller.RunAsync(EndPoint.ServiceConfig.ServiceName + "_Handler");
                TallelorLogging.LogMessage(TallelorVerbosity.Low, $"    Finished Starting Service {EndPoint.ServiceConfig.ServiceName} @ {EndPoint.ServiceConfig.ListenAddress} with Result {IsConnected}");
            }
            catch (Exception ex)
            {
                // A failure, such as an address that cannot be bound, is logged and leaves
                // IsConnected false without being rethrown.
                IsConnected = false;
                TallelorLogging.LogMessage(TallelorVerbosity.High, $"    Failed Starting Service {EndPoint.ServiceConfig.ServiceName} @ {EndPoint.ServiceConfig.ListenAddress}: {ex.Message}");
            }
        }

        internal override void Disconnect()
        {
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "Disconnecting " + EndPoint.ServiceConfig.ServiceName);
            // Unbinds only after a successful Connect; the poller is stopped and the router
            // disposed in either case.
            if (IsConnected)
            {
                Socket.Unbind(EndPoint.ServiceConfig.ListenAddress);
                NotificationSocket?.Unbind(NotificationAddress);
            }
            IsConnected = false;
            SocketPoller.Stop();
            SocketPoller.RemoveAndDispose(Socket);
            TallelorLogging.LogMessage(TallelorVerbosity.Low, "    Disconnected " + EndPoint.ServiceConfig.ServiceName);
        }

        internal override void SendMessage(byte[] header, byte[] data, byte[]? clientId, bool sendAsNotification)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.VeryHigh, $"Sending Service {(sendAsNotification ? "Notification" : "Message")} on {EndPoint.ServiceConfig.ServiceName} ");
            // A router can deliver a reply only to a named peer, so a plain message without a
            // client identity is rejected with an exception.
            if (clientId == null && !sendAsNotification) throw new ApplicationException("Services must include client id when sending messages");
            NetMQSocket? socket = sendAsNotification ? NotificationSocket : Socket;
            NetMQMessage message = new NetMQMessage(4);
            // Frames are clientId, header, data; the router consumes the first frame to choose the
            // peer. A notification has no identity frame, because the publisher sends header and
            // data to every subscriber.
            if (!sendAsNotification) message.Append(clientId);
            message.Append(header);
            message.Append(data);

            lock (socket) socket.SendMultipartMessage(message);
            TallelorLogging.LogMessage(TallelorVerbosity.VeryHigh, $"    Finished Sending Service {(sendAsNotification ? "Notification" : "Message")} on {EndPoint.ServiceConfig.ServiceName} ");
        }

        internal override bool ReceiveMessage(out byte[]? header, out byte[]? data, out byte[]? clientId, bool receiveAsNotification, int timeOutInMs = int.MaxValue)
        {
            if (timeOutInMs > maxTimeoutValue) timeOutInMs = maxTimeoutValue;
            TallelorLogging.LogMessage(TallelorVerbosity.VeryHigh, $"Receiving Service {(receiveAsNotification ? "Notification" : "Message")} on {EndPoint.ServiceConfig.ServiceName} ");
            data = header = clientId = null;
            NetMQSocket? socket = receiveAsNotification ? NotificationSocket : Socket;
            NetMQMessage message = new NetMQMessage(4);
            
            // Three frames: the sender's identity, prepended by the router, then the header and
            // data the client sent. No wait time is passed here, so this reads a message that is
            // already queued, as when ReceiveReady fires.
            if (socket.TryReceiveMultipartMessage(ref message, 3))
            {
                clientId = message.Pop().Buffer;
                header = message.Pop().Buffer;
                data = message.Pop().Buffer;
            }
            TallelorLogging.LogMessage(TallelorVerbosity.VeryHigh, $"    Recieved Service {(receiveAsNotification ? "Notification" : "Message")} on {EndPoint.ServiceConfig.ServiceName} ");
            // True only when a message was read; the clientId returned here is what SendMessage
            // needs to address the reply.
            return header != null;
        }

    }
}

/*
 * Client side of the messaging transport, built on NetMQ. Connect opens a dealer socket to the
 * service's connection address. When a notification address is configured, Connect also opens a
 * subscriber socket, watched by a poller thread that calls the endpoint's NotificationDataReady as
 * data arrives. Requests go out on the dealer, and replies come back on it, as two frames (header,
 * then data) through SendMessage and ReceiveMessage. Disconnect releases what Connect created, so
 * the two calls must alternate.
 */
using Tallelor.Utility;
using NetMQ;
using NetMQ.Sockets;
using System.Net;

namespace Tallelor.ServiceFramework
{
    public sealed class ClientSocket : TallelorSocket
    {

        /// <summary>
        /// Created only by Connect. The poller holds only the notification socket, because the
        /// dealer is read directly by ReceiveMessage and never joins it.
        /// </summary>
        private NetMQPoller? SocketPoller { get; set; }
        private DealerSocket? Socket { get; set; }
        private SubscriberSocket? NotificationSocket { get; set; }


        internal override void Connect()
        {
            try
            {
                TallelorLogging.LogMessage(TallelorVerbosity.Low, "Starting Client " + EndPoint.ServiceConfig.ServiceName + " @ " + EndPoint.ServiceConfig.ConnectionAddress);
                // A fresh random identity on each Connect, so after a reconnect the router sees a
                // new peer; replies addressed to the old identity do not reach this socket.
                var clientIdentifier = Guid.NewGuid().ToByteArray();
                SocketPoller = new NetMQPoller();
                Socket = new DealerSocket();
                // With a one second linger, messages still queued when the socket is disposed are
                // kept for at most one second.
                Socket.Options.Linger = TimeSpan.FromSeconds(1);
                Socket.Options.Identity = clientIdentifier;
                Socket.Connect(EndPoint.ServiceConfig.ConnectionAddress);
                if (!string.IsNullOrEmpty(EndPoint.ServiceConfig.NotificationConnectionAddress))
                {
                    TallelorLogging.LogMessage(TallelorVerbosity.Low, "    Starting Notification " + EndPoint.ServiceConfig.ServiceName + " @ " + EndPoint.ServiceConfig.NotificationConnectionAddress);
                    NotificationSocket = new SubscriberSocket();
                    NotificationSocket.Connect(EndPoint.ServiceConfig.NotificationConnectionAddress);
                    // An empty-prefix subscription, so every published message is received,
                    // whatever its first frame holds.
                    NotificationSocket.SubscribeToAnyTopic();
                    SocketPoller.Add(NotificationSocket);
                    // Runs on the poller thread started by RunAsync below, not on the caller's
                    // thread.
                    NotificationSocket.ReceiveReady += (o, e) =>
                    {
                        ((ITallelorClientEndpoint)EndPoint).NotificationDataReady();
                    };
                    SocketPoller.RunAsync(EndPoint.ServiceConfig.ServiceName + "_NotificationListener");
                }
                IsConnected = true;
            }
            catch
            {
                // Any failure leaves IsConnected false and is not rethrown; sockets created before
                // the failure stay in their properties.
                IsConnected = false;
            }

            TallelorLogging.LogMessage(TallelorVerbosity.Low, $"    Finished Starting Client {EndPoint.ServiceConfig.ServiceName} @ {EndPoint.ServiceConfig.ConnectionAddress} with Result {IsConnected}");
        }

        internal override void Disconnect()
        {
            // Does nothing when Connect failed or Disconnect has already run.
            if (IsConnected)
            {
                try
                {
                    TallelorLogging.LogMessage(TallelorVerbosity.Low, "Disconnecting " + EndPoint.ServiceConfig.ServiceName);
                    Socket.Disconnect(EndPoint.ServiceConfig.ConnectionAddress);
                    if (NotificationSocket != null)
                    {
                        try
                        {
                            // A failure here is swallowed, so the poller is still stopped and the
                            // subscriber disposed.
                            NotificationSocket.Disconnect(EndPoint.ServiceConfig.NotificationConnectionAddress);
                        }
                        catch
                        {
                        }
                        // Reached only when a notification socket exists, which is the same case
                        // in which Connect called RunAsync.
                        SocketPoller.Stop();
                        SocketPoller.RemoveAndDispose(NotificationSocket);
                    }
                    // Each Connect makes new sockets, so a reconnect must free these.
                    Socket.Dispose();
                    SocketPoller.Dispose();
                    TallelorLogging.LogMessage(TallelorVerbosity.Low, "    Disconnected " + EndPoint.ServiceConfig.ServiceName);
                }
                catch { }
                finally { IsConnected = false; }
            }
        }

        internal override void SendMessage(byte[] header, byte[] data, byte[]? clientId, bool sendAsNotification)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.VeryHigh, $"Sending Client {(sendAsNotification ? "Notification" : "Message")} from {EndPoint.ServiceConfig.ServiceName} ");
            NetMQSocket? socket = sendAsNotification ? NotificationSocket : Socket;
            // Only two frames, header then data; clientId is not used. The router on the service
            // side prepends this dealer's identity when the message is received.
            NetMQMessage message = new NetMQMessage(4);
            message.Append(header);
            message.Append(data);

            // NetMQ sockets are not thread safe, so the lock serializes callers that share this
            // socket.
            lock (socket) socket.SendMultipartMessage(message);
            TallelorLogging.LogMessage(TallelorVerbosity.VeryHigh, $"    Sent Client {(sendAsNotification ? "Notification" : "Message")} Completed from {EndPoint.ServiceConfig.ServiceName} ");
        }

        internal override bool ReceiveMessage(out byte[]? header, out byte[]? data, out byte[]? clientId, bool receiveAsNotification, int timeOutInMs = int.MaxValue)
        {
            // Clamps the default int.MaxValue down to maxTimeoutValue (10,080,000 ms) before it
            // becomes a TimeSpan.
            if (timeOutInMs > maxTimeoutValue) timeOutInMs = maxTimeoutValue;
            TallelorLogging.LogMessage(TallelorVerbosity.VeryHigh, $"Receiving Client {(receiveAsNotification ? "Notification" : "Message")} on {EndPoint.ServiceConfig.ServiceName} with Timeout {timeOutInMs}");

            // All outputs start null, so a timeout returns false with all three null. On the
            // client, clientId stays null because replies carry no identity frame.
            data = header = clientId = null;
            NetMQSocket? socket = receiveAsNotification ? NotificationSocket : Socket;

            NetMQMessage message = new NetMQMessage(4);
            // Expects exactly two frames, header then data, matching what the service's router
            // sends once it has used the identity frame for routing.
            if (socket.TryReceiveMultipartMessage(TimeSpan.FromMilliseconds(timeOutInMs), ref message, 2))
            {
                header = message.Pop().Buffer;
                data = message.Pop().Buffer;
            }
            TallelorLogging.LogMessage(TallelorVerbosity.VeryHigh, $"    Received Client {(receiveAsNotification ? "Notification" : "Message")} on {EndPoint.ServiceConfig.ServiceName} ");
            return header != null;
        }


    }
}

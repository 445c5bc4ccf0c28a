/*
 * Shared base for endpoints that move protobuf messages over a socket. Each message travels as two
 * buffers, a serialized header and a serialized body. On receipt the header's transport id is
 * looked up in the registered message table, and the body is decoded as whichever type the
 * subclass's GetReceiptType picks. Subclasses handle decoded messages through OnHandleReceive. The
 * endpoint creates its socket in the constructor and counts messages sent and received.
 */
using System;
using System.IO;
using Tallelor.System;
using Tallelor.Utility;
using ProtoBuf;

namespace Tallelor.ServiceFramework;

public abstract class TallelorEndPoint<TTransportIds, TTallelorSocket> : ITallelorEndPoint
    where TTransportIds : Enum
    where TTallelorSocket : TallelorSocket, new()
{
    private readonly TallelorMessagesBase serviceMessageInfo;

    protected TTallelorSocket Socket { get; init; }

    public TallelorRuntime CurrentRuntime { get; set; }

    public ServiceConfiguration ServiceConfig { get; private set; }


    public int MessageReceiveCount
    {
        get => messageReceiveCount;
        set => messageReceiveCount = value;
    }

    public int MessageSendCount
    {
        get => messageSendCount;
        set => messageSendCount = value;
    }

    public TallelorMessagesBase ServiceMessageInfo => serviceMessageInfo;

    public TallelorEndPoint(ServiceConfiguration config, TallelorMessagesBase messages)
    {
        messageReceiveCount = 0;
        messageSendCount = 0;
        // The socket is given a back reference to this endpoint.
        Socket = new TTallelorSocket {EndPoint = this};
        ServiceConfig = config;
        serviceMessageInfo = messages;

        // On Windows a wildcard host is rewritten, e.g. "*:5555" becomes "localhost:5555"; the
        // change is made on the config passed in.
        if (SystemInfo.CurrentPlatform == PlatformFamily.Windows64 ||
            SystemInfo.CurrentPlatform == PlatformFamily.Windows32)
            config.ListenAddress = config.ListenAddress.Replace("*", "localhost");
    }

    protected abstract Type GetReceiptType(ServiceMessageInfo value);

    protected abstract void OnHandleReceive(TallelorMessageHeader messageHeader, object message);

    void ITallelorEndPoint.Connect()
    {
        Socket.Connect();
    }

    void ITallelorEndPoint.Disconnect()
    {
        Socket.Disconnect();
    }

    public void UpdateConfiguration(ServiceConfiguration config)
    {
        // Disconnects before swapping the configuration and reconnects afterwards.
        Socket.Disconnect();
        ServiceConfig = config;
        Socket.Connect();
    }

    private int messageReceiveCount;
    private int messageSendCount;

    protected void SendMessageInternal(TallelorMessageHeader messageHeader, object messageObject = null,
        bool sendAsNotification = false)
    {
        // When the socket is not connected the message is dropped without error and not counted.
        if (Socket.IsConnected)
        {
            // A null body becomes an EmptyNotification; any body that is not a protobuf-net
            // IExtensible type raises ArgumentException.
            messageObject ??= new EmptyNotification();
            if(messageObject is not IExtensible)
                throw new ArgumentException("Message Object is Not Valid");
            using var headerStream = new MemoryStream();
            Serializer.Serialize(headerStream, messageHeader);
            using var messageStream = new MemoryStream();
            Serializer.Serialize(messageStream, messageObject);
            // The header's ClientId is handed to the socket alongside the two buffers.
            Socket.SendMessage(headerStream.ToArray(), messageStream.ToArray(), messageHeader.ClientId, sendAsNotification);
            messageSendCount++;
        }
    }

    protected bool ReceiveMessage(out TallelorMessageHeader messageHeader, out object messageObject, bool isOutOfBand, int timeoutInMs=int.MaxValue)
    {
        messageObject = null;
        messageHeader = null;
        // On false both outputs stay null and the count is unchanged.
        var result = Socket.ReceiveMessage(out var headerBuffer, out var messageBuffer, out var clientId, isOutOfBand, timeoutInMs);
        if (result)
        {
            messageReceiveCount++;
            using (var headerStream = new MemoryStream(headerBuffer))
            {
                messageHeader = Serializer.Deserialize<TallelorMessageHeader>(headerStream);
                // A client id reported by the socket overrides the one in the serialized header.
                if(clientId != null)
                    messageHeader.ClientId = clientId;
            }

            var transportType = messageHeader.TransportId.IntToEnum<TTransportIds>();
            var messageInfo = serviceMessageInfo.GetMessageInfo(transportType);
            // For a transport id with no registered info the header is still returned but the body
            // stays null.
            if (messageInfo != null)
            {
                using var messageStream = new MemoryStream(messageBuffer);
                messageObject = Serializer.Deserialize(GetReceiptType(messageInfo), messageStream);
            }
        }

        return result;
    }
}

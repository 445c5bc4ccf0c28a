/*
 * Client side of the service framework. A request gets its transport id and a per-instance
 * counter, goes out through the socket, and the caller blocks until a message with the same
 * transport id arrives. Any other message read while waiting, and any out-of-band data signalled
 * through NotificationDataReady, is raised as a NotificationReceived event. If no runtime is
 * attached when a request is sent, the client starts an in-process runtime and records that it did
 * so, so AutoStop shuts down only a runtime started that way. The socket object is the lock for
 * sends, waits and starts.
 */
using System;
using Tallelor.Dispatch;
using Tallelor.System;
using Tallelor.Utility;

namespace Tallelor.ServiceFramework;

/// <summary>
/// Class is used by connect generated code to connect to services - this is not directly instantiated
/// but is used by generated code
/// </summary>
public abstract class TallelorClientBase<TTransportIds> : 
    TallelorEndPoint<TTransportIds, ClientSocket>, 
    ITallelorClientEndpoint, ITallelorEndPoint, IDispatchSource, ICanAutoStart where TTransportIds : Enum
{
    protected TallelorClientBase(ServiceConfiguration config, TallelorMessagesBase messages) : base(config, messages)
    {
        // Registration happens only in the constructor, so changing AutoStartEnabled later does
        // not affect clients already built, though the flag is rechecked on each send.
        if(AutoStartEnabled)
            Dispatcher.Default.AddAutoStartInternal(this);
    }

    public static bool AutoStartEnabled { get; set; } = true;

    public event EventHandler<TallelorNotificationArgs> NotificationReceived;

    /// <summary>
    /// Adapts dispatcher handlers by subscribing their Invoke method; removal works because a new
    /// delegate over the same handler's Invoke compares equal to the one added.
    /// </summary>
    event EventHandler<EventArgs> IDispatchSource.HandleDispatchMessage
    {
        add => NotificationReceived += value.Invoke;
        remove => NotificationReceived -= value.Invoke;
    }

    void ITallelorClientEndpoint.NotificationDataReady()
    {
        // Passes true for the out-of-band flag, whereas WaitForResponse passes false.
        if (ReceiveMessage(out var messageHeader, out var messageObject, true))
            OnHandleReceive(messageHeader, messageObject);
    }

    private bool autoStartUsed = false;

    public class TallelorNotificationArgs : NotificationEventArgs<TTransportIds>
    {
    }

    /// <summary>
    /// The value is copied into ClientMessageId before it is incremented, so the first request
    /// carries 0, the next 1.
    /// </summary>
    private int messageId = 0;
    public void SendNotificationWithResponse(TTransportIds transportId, object requestObject=null, int timeoutInMs = int.MaxValue)
    {
        // Waits for the reply as EmptyNotification and discards it.
        SendNotificationWithResponse<EmptyNotification>(transportId, requestObject, timeoutInMs);
    }

    public T SendNotificationWithResponse<T>(TTransportIds transportId, object requestObject=null, int timeoutInMs = int.MaxValue) where T : class
    {
        var requestHeader = new TallelorMessageHeader();
        requestHeader.TransportId = transportId.EnumToInt();
        requestHeader.ClientMessageId = messageId++;
        // Holding the lock across send and wait keeps another request on this client from running
        // between them; AutoStart takes the same lock again, which the same thread may do.
        lock (Socket)
        {
            if (CurrentRuntime == null && AutoStartEnabled)
                ((ICanAutoStart)this).AutoStart(this);
            SendMessageInternal(requestHeader, requestObject);
            return WaitForResponse<T>(requestHeader, timeoutInMs);   
        }
    }

    private T WaitForResponse<T>(TallelorMessageHeader requestHeader, int timeoutInMs=int.MaxValue) where T : class
    {
        TallelorMessageHeader messageHeader = null;
        object messageObject = null;
        // With the default int.MaxValue the deadline is roughly 24.8 days ahead.
        var timeoutTime = DateTime.Now.Add(TimeSpan.FromMilliseconds(timeoutInMs));
        // Replies are matched by transport id only; ClientMessageId plays no part in the match.
        while ((messageHeader == null || messageHeader.TransportId != requestHeader.TransportId) &&
               timeoutTime > DateTime.Now)
        {
            if (ReceiveMessage(out messageHeader, out messageObject, false, timeoutInMs))
            {
                if (messageHeader.TransportId != requestHeader.TransportId)
                    OnHandleReceive(messageHeader, messageObject);
            }
        }

        // The as cast turns a body of another type, or a missing body, into null rather than
        // throwing.
        return messageObject as T;
    }

    protected override void OnHandleReceive(TallelorMessageHeader messageHeader, object message)
    {
        NotificationReceived?.Invoke(this,
            new TallelorNotificationArgs()
            {
                TransportId = messageHeader.TransportId.IntToEnum<TTransportIds>(),
                NotificationObject = message
            });
    }

    protected override Type GetReceiptType(ServiceMessageInfo value)
    {
        // Clients decode incoming bodies as the registered reply type, which for notifications
        // equals the request type.
        return value.ReplyType;
    }

    ITallelorServiceEndpoint ITallelorClientEndpoint.CreateDefaultService()
    {
        return OnCreateDefaultService();
    }

    public void StartInternalService()
    {
        lock (Socket)
        {
            // Nothing is started when a runtime is already attached.
            if(CurrentRuntime != null)
                return;
        
            TallelorRuntime.CreateBuilder()
                .AddClients(this)
                .StartWithInternalServices();
        }
    }

    void ICanAutoStart.AutoStop(object requester)
    {
        // Shutdown is requested and then awaited, and only after this client started the runtime
        // through AutoStart.
        if (autoStartUsed)
        {
            CurrentRuntime.RequestShutdown();
            CurrentRuntime.WaitForShutdown();
        }
    }

    void ICanAutoStart.AutoStart(object requester)
    {
        lock (Socket)
        {
            if (CurrentRuntime == null)
            {
                // The flag is set before starting so AutoStop will later shut this runtime down.
                autoStartUsed = true;
                StartInternalService();
            }
        }
    }
    
    /// <summary>
    /// Supplies the endpoint returned by CreateDefaultService.
    /// </summary>
    protected abstract ITallelorServiceEndpoint OnCreateDefaultService();
}

/// <summary>
/// Carries the transport id and decoded body of a received message.
/// </summary>
public class NotificationEventArgs<T> : EventArgs
{
    public T TransportId { get; set; }
    public object NotificationObject { get; set; }
}

/*
 * Registry mapping each transport id enum value to its request and reply types. Subclasses fill it
 * through the two protected register methods, and endpoints read it when decoding incoming
 * messages.
 */
using System;
using System.Collections.Generic;

namespace Tallelor.ServiceFramework;

public abstract class TallelorMessagesBase
{
    private readonly Dictionary<Enum, ServiceMessageInfo> info = new();

    protected void RegisterServiceRequest(Enum transportId, Type requestType, Type replyType)
    {
        // Dictionary.Add throws ArgumentException if the same transport id is registered twice.
        info.Add(transportId, new ServiceMessageInfo
        {
            TransportId = transportId,
            RequestType = requestType,
            ReplyType = replyType
        });
    }

    protected void RegisterServiceNotification(Enum transportId, Type notificationType)
    {
        // Notifications use one type for both directions.
        info.Add(transportId, new ServiceMessageInfo
        {
            TransportId = transportId,
            RequestType = notificationType,
            ReplyType = notificationType
        });
    }

    public ServiceMessageInfo GetMessageInfo(Enum transportType)
    {
        // An unregistered id yields null instead of throwing.
        info.TryGetValue(transportType, out var messageInfo);
        return messageInfo;
    }
}

public class ServiceMessageInfo
{
    public Enum TransportId;
    public Type RequestType { get; internal set; }

    /// <summary>
    /// Reply Type is the same as the request type in the case of notifications
    /// </summary>
    public Type ReplyType { get; internal set; }
}

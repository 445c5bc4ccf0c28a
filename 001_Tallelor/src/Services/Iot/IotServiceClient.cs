/*
 * Requester-side counterpart of IotService. Each public method sends one IoT request id with its
 * message through SendNotificationWithResponse and returns the reply typed as IotServiceMessages
 * registers it.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;

namespace Tallelor.Services.Iot;

public class IotServiceClient : TallelorClientBase<IotMessageTypes.Ids>
{
    public IotServiceClient() : this(ConfigurationLoader.GetServiceConfig("IoTService"))
    {
    }

    public IotServiceClient(ServiceConfiguration config)  : base(config, new IotServiceMessages())
    {
    }

    /// <summary>
    /// Supplies an in-process IotService built from the same ServiceConfig when the base class asks
    /// for a default service.
    /// </summary>
    protected override ITallelorServiceEndpoint OnCreateDefaultService()
    {
        return new IotService(ServiceConfig);
    }

    public ClientConnectionInfo CreateClient(ClientInfo clientInfo)
    {
        return SendNotificationWithResponse<ClientConnectionInfo>(IotMessageTypes.Ids.CreateClient, clientInfo);
    }
    /// <summary>
    /// Replies are typed ClientConnectionInfo, but the service sends a null message when the
    /// ClientId is unknown.
    /// </summary>
    public ClientConnectionInfo DestroyClient(ClientMessage clientInfo)
    {
        return SendNotificationWithResponse<ClientConnectionInfo>(IotMessageTypes.Ids.DestroyClient, clientInfo);
    }

    public TopicResult SubscribeTopic(TopicSubscription subscription)
    {
        return SendNotificationWithResponse<TopicResult>(IotMessageTypes.Ids.SubscribeTopic, subscription);
    }

    public TopicResult UnSubscribeTopic(TopicSubscription subscription)
    {
        return SendNotificationWithResponse<TopicResult>(IotMessageTypes.Ids.UnsubscribeTopic, subscription);
    }

    public TopicResult PublishTopic(TopicMessage message)
    {
        return SendNotificationWithResponse<TopicResult>(IotMessageTypes.Ids.PublishTopic, message);
    }
}

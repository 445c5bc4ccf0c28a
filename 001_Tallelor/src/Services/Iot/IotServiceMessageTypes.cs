/*
 * Defines the protobuf-net contracts for the IoT service's wire messages, the enum of transport
 * ids, and IotServiceMessages, which binds each request id to its request and reply type. Each
 * contract implements IExtensible with a private extension field where protobuf-net keeps fields
 * it does not recognise. The ProtoMember numbers and enum values form the wire format, so changing
 * them breaks exchange with existing peers.
 */
using Tallelor.ServiceFramework;
using ProtoBuf;

namespace Tallelor.Services.Iot;

[ProtoContract]
public class TopicMessage : IExtensible
{
    private IExtension __pbn__extensionData;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// Not a ProtoMember, so it is never serialized; it is a UTF-8 view of Payload. For example,
    /// setting 'hi' stores the bytes 0x68 0x69. Reading it while Payload is null throws, since
    /// Payload has no initializer.
    /// </summary>
    public string PayloadString
    {
        get => global::System.Text.Encoding.UTF8.GetString(this.Payload);
        set => this.Payload = global::System.Text.Encoding.UTF8.GetBytes(value);
    }
    /// <summary>
    /// With DefaultValue("") protobuf-net omits empty strings when writing, and the initializer
    /// supplies "" again when reading.
    /// </summary>
    [ProtoMember(1, Name = "client_id")] [global::System.ComponentModel.DefaultValue("")]
    public string ClientId { get; set; } = "";
    [ProtoMember(2, Name = "topic_name")] [global::System.ComponentModel.DefaultValue("")]
    public string TopicName { get; set; } = "";
    /// <summary>
    /// Field number 3 is unused in this message; Payload is field 4.
    /// </summary>
    [ProtoMember(4, Name = "payload")] public byte[] Payload { get; set; }
}

internal class IotServiceMessages : TallelorMessagesBase
{
    public IotServiceMessages()
    {
        // Each pair matches a handler in IotService. CreateClient and DestroyClient answer with
        // ClientConnectionInfo, and the topic requests answer with TopicResult; Subscribe and
        // Unsubscribe share one request type.
        RegisterServiceRequest(IotMessageTypes.Ids.CreateClient, typeof(ClientInfo), typeof(ClientConnectionInfo));
        RegisterServiceRequest(IotMessageTypes.Ids.DestroyClient, typeof(ClientMessage), typeof(ClientConnectionInfo));
        RegisterServiceRequest(IotMessageTypes.Ids.SubscribeTopic, typeof(TopicSubscription), typeof(TopicResult));
        RegisterServiceRequest(IotMessageTypes.Ids.UnsubscribeTopic, typeof(TopicSubscription), typeof(TopicResult));
        RegisterServiceRequest(IotMessageTypes.Ids.PublishTopic, typeof(TopicMessage), typeof (TopicResult));

        // A notification has no reply type; IotService sends one for each MQTT message a client
        // receives.
        RegisterServiceNotification(IotMessageTypes.Ids.TopicReceivedNotification, typeof(TopicMessage));
    }
}

[ProtoContract]
public class IotMessageTypes : IExtensible
{
    private IExtension __pbn__extensionData;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// These integers travel as the header's TransportId. The value 2 is not assigned, and the
    /// ProtoEnum names give the schema spellings.
    /// </summary>
    [ProtoContract()]
    public enum Ids
    {
        [ProtoEnum(Name = "NONE")] None = 0,
        [ProtoEnum(Name="CREATE_CLIENT")] CreateClient = 1,
        [ProtoEnum(Name = "DESTROY_CLIENT")] DestroyClient = 3,
        [ProtoEnum(Name = "SUBSCRIBE_TOPIC")] SubscribeTopic = 4,
        [ProtoEnum(Name = "UNSUBSCRIBE_TOPIC")] UnsubscribeTopic = 5,
        [ProtoEnum(Name = "PUBLISH_TOPIC")] PublishTopic = 6,
        [ProtoEnum(Name = "TOPIC_RECEIVED_NOTIFICATION")] TopicReceivedNotification = 7
    }
}

[ProtoContract]
public class ClientInfo : IExtensible
{
    private IExtension __pbn__extensionData;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    [ProtoMember(1, Name = "broker_address")] [global::System.ComponentModel.DefaultValue("")]
    public string BrokerAddress { get; set; } = "";
    [ProtoMember(2, Name = "broker_port")]
    public int BrokerPort { get; set; } = 0;
    [ProtoMember(3, Name = "device_user_name")] [global::System.ComponentModel.DefaultValue("")]
    public string DeviceUserName { get; set; } = "";
    [ProtoMember(4, Name = "device_password")] [global::System.ComponentModel.DefaultValue("")]
    public string DevicePassword { get; set; } = "";

    /// <summary>
    /// Chooses the custom-certificate path in HandleCreateClient; the three path fields below are
    /// read only when this is true.
    /// </summary>
    [ProtoMember(5, Name = "use_custom_tls_cert")]
    public bool UseCustomTlsCert { get; set; } = false;

    [ProtoMember(6, Name = "custom_tls_public_key_path")]
    [global::System.ComponentModel.DefaultValue("")]
    public string CustomTlsPublicKeyPath { get; set; } = "";

    [ProtoMember(7, Name = "custom_tls_cert_private_key_path")]
    [global::System.ComponentModel.DefaultValue("")]
    public string CustomTlsCertPrivateKeyPath { get; set; } = "";

    [ProtoMember(8, Name = "custom_tls_root_ca_path")]
    [global::System.ComponentModel.DefaultValue("")]
    public string CustomTlsRootCAPath { get; set; } = "";
}

[ProtoContract]
public class ClientMessage : IExtensible
{
    private IExtension __pbn__extensionData;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    [ProtoMember(1, Name = "client_id")] [global::System.ComponentModel.DefaultValue("")]
    public string ClientId { get; set; } = "";
}

[ProtoContract]
public class ClientConnectionInfo : IExtensible
{
    private IExtension __pbn__extensionData;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    [ProtoMember(1, Name="client_id")] [global::System.ComponentModel.DefaultValue("")]
    public string ClientId { get; set; } = "";

    [ProtoMember(2, Name = "client_state")]
    public ClientState ClientState { get; set; }

    [ProtoMember(3, Name = "broker_address")] [global::System.ComponentModel.DefaultValue("")]
    public string BrokerAddress { get; set; } = "";

    [ProtoMember(4, Name = "broker_port")]
    public int BrokerPort { get; set; } = 0;

    [ProtoMember(5, Name = "result_text")] [global::System.ComponentModel.DefaultValue("")]
    public string ResultText { get; set; } = "";
}

[ProtoContract]
public class TopicSubscription : IExtensible
{
    private IExtension __pbn__extensionData;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    [ProtoMember(1, Name = "client_id")] [global::System.ComponentModel.DefaultValue("")]
    public string ClientId { get; set; } = "";
    [ProtoMember(2, Name = "topic_name")] [global::System.ComponentModel.DefaultValue("")]
    public string TopicName { get; set; } = "";
    /// <summary>
    /// HandleTopic casts this to MqttQualityOfServiceLevel by number, so value n is sent to the
    /// broker as MQTT level n.
    /// </summary>
    [ProtoMember(3, Name = "quality_of_service")]
    public TopicQualityOfService QualityOfService { get; set; }
}

[ProtoContract]
public class TopicResult : IExtensible
{
    private IExtension __pbn__extensionData;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    [ProtoMember(1, Name = "client_id")] [global::System.ComponentModel.DefaultValue("")]
    public string ClientId { get; set; } = "";
    [ProtoMember(2, Name = "result_text")] [global::System.ComponentModel.DefaultValue("")]
    public string ResultText { get; set; } = "";
    /// <summary>
    /// Success or Error; on Error, ResultText carries the reason, such as 'Not Connected' or a
    /// broker result code.
    /// </summary>
    [ProtoMember(3, Name = "status")]
    public TopicResultStatus Status { get; set; }
}

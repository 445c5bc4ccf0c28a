/*
 * Keeps MQTT client connections for service-framework requesters in the clients dictionary, keyed
 * by a GUID string built from the creating request's header. A CreateClient request stores a
 * tracker and builds an MQTTnet client with TLS options. It then hooks a handler that forwards
 * each received application message as a TopicReceivedNotification, and connects; a failed connect
 * removes the tracker again. Subscribe, unsubscribe and publish requests find the tracker by the
 * message's ClientId and answer with a TopicResult, turning exceptions into Error results.
 * DestroyClient disconnects and drops the tracker, and every MQTT call is waited on synchronously,
 * so each handler blocks until the broker answers or the call throws.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Tallelor.ServiceFramework;
using Tallelor.System;
using Tallelor.Utility;
using MQTTnet;
using MQTTnet.Protocol;

namespace Tallelor.Services.Iot;

[TallelorService("IoTService")]
public class IotService : TallelorServiceBase<IotMessageTypes.Ids>
{
    public const string Name = "IoTService";

    public IotService() : this(ConfigurationLoader.GetServiceConfig("IoTService"))
    {
    }

    /// <summary>
    /// Trackers by ClientId string. CreateClientTracker adds one before connecting,
    /// HandleCreateClient removes it when the connect fails, and HandleDestroyClient removes it on
    /// request.
    /// </summary>
    private Dictionary<string, InternalClient> clients = new();

    internal class InternalClient
    {
        public string ClientId { get; set; }
        public ClientState State { get; set; }
        public ClientInfo ClientInfo { get; set; }
        public IMqttClient NativeClient { get; set; }
    }

    public IotService(ServiceConfiguration config) : base(config, new IotServiceMessages())
    {
    }

    protected override void OnHandleReceive(TallelorMessageHeader messageHeader, object message)
    {
        // Ids without a case, such as None or TopicReceivedNotification, are ignored and get no
        // reply.
        switch (EnumExtensions.IntToEnum<IotMessageTypes.Ids>(messageHeader.TransportId))
        {
            case IotMessageTypes.Ids.CreateClient:
                HandleCreateClient(messageHeader, message as ClientInfo);
                break;
            case IotMessageTypes.Ids.DestroyClient:
                HandleDestroyClient(messageHeader, message as ClientMessage);
                break;
            case IotMessageTypes.Ids.SubscribeTopic:
                HandleTopic(messageHeader, message as TopicSubscription, true);
                break;
            case IotMessageTypes.Ids.UnsubscribeTopic:
                HandleTopic(messageHeader, message as TopicSubscription, false);
                break;
            case IotMessageTypes.Ids.PublishTopic:
                HandlePublishTopic(messageHeader, message as TopicMessage);
                break;
        }
    }

    void HandlePublishTopic(TallelorMessageHeader messageHeader, TopicMessage topicMessage)
    {
        TopicResult result = null;
        // An unknown ClientId yields null. Using that null inside the try throws, and the
        // requester gets an Error result carrying the exception message.
        var client = this.GetClient(topicMessage.ClientId);
        try
        {
            // AtMostOnce publishes at QoS 0, so no broker acknowledgement is awaited. IsSuccess
            // and ReasonString come from the client's result object, and a null ReasonString
            // becomes empty text.
            var publishResult = client.NativeClient.PublishBinaryAsync(topicMessage.TopicName, topicMessage.Payload,
                MqttQualityOfServiceLevel.AtMostOnce).GetAwaiter().GetResult();
            result = new TopicResult
                { ClientId = topicMessage.ClientId, Status = publishResult.IsSuccess ? TopicResultStatus.Success : TopicResultStatus.Error, ResultText = publishResult.ReasonString ?? "" };
        }
        catch (Exception e)
        {
            result = new TopicResult
            {
                ClientId = topicMessage.ClientId, Status = TopicResultStatus.Error,
                ResultText = e.Message
            };
        }

        SendMessageInternal(messageHeader, result);
    }

    void HandleTopic(TallelorMessageHeader messageHeader, TopicSubscription topicSubscription,
        bool subscribe)
    {
        TopicResult result = null;

        var client = this.GetClient(topicSubscription.ClientId);
        try
        {
            // Only trackers whose State is Connected go to the broker; State is whatever
            // SendConnectionResult last recorded.
            if (client.State == ClientState.Connected)
            {
                // The broker answers each topic with a code: a granted QoS (0-2) or success (0), else an error code.
                int code;
                // Each call carries one topic, so the reply holds one item and First() reads its
                // result code.
                if (subscribe)
                    code = (int)client.NativeClient.SubscribeAsync(topicSubscription.TopicName, (MqttQualityOfServiceLevel)topicSubscription.QualityOfService).GetAwaiter().GetResult().Items.First().ResultCode;
                else
                    code = (int)client.NativeClient.UnsubscribeAsync(topicSubscription.TopicName).GetAwaiter().GetResult().Items.First().ResultCode;

                // Example: a subscribe granted at QoS 1 gives code 1 and Success, while a code of
                // 128 gives Error with the text 'Broker result code 128'.
                result = code <= 2
                    ? new TopicResult { ClientId = topicSubscription.ClientId, Status = TopicResultStatus.Success}
                    : new TopicResult { ClientId = topicSubscription.ClientId, Status = TopicResultStatus.Error, ResultText = "Broker result code " + code };
            }
    else
            {
                result = new TopicResult { ClientId = topicSubscription.ClientId, Status = TopicResultStatus.Error, ResultText="Not Connected"};
            }
        }
        catch (Exception e)
        {
            result = new TopicResult { ClientId = topicSubscription.ClientId, Status = TopicResultStatus.Error, ResultText = e.Message };
        }

        SendMessageInternal(messageHeader, result);
    }

    void HandleCreateClient(TallelorMessageHeader messageHeader, ClientInfo? clientInfo)
    {
        // The tracker is stored with State Connected before any connection is tried;
        // SendConnectionResult later overwrites State with the outcome.
        var client = CreateClientTracker(messageHeader, clientInfo);

        client.NativeClient = new MqttClientFactory().CreateMqttClient();

        // Clean session, credentials and broker endpoint come from ClientInfo, and MQTTnet's
        // communication timeout is set to 5 seconds.
        var optionsBuilder = new MqttClientOptionsBuilder()
            .WithClientId(client.ClientId)
            .WithCleanSession(true)
            .WithCredentials(client.ClientInfo.DeviceUserName, client.ClientInfo.DevicePassword)
            .WithTcpServer(client.ClientInfo.BrokerAddress, client.ClientInfo.BrokerPort)
            .WithTimeout(TimeSpan.FromSeconds(5));

        MqttClientOptions clientOptions;
        if (clientInfo.UseCustomTlsCert)
        {
            // All three files must exist. When one is missing, the requester gets ConnectionError
            // and the method returns before connecting, leaving the tracker in clients with that
            // state.
            if (!File.Exists(clientInfo.CustomTlsRootCAPath)
                || !File.Exists(clientInfo.CustomTlsPublicKeyPath)
                || !File.Exists(clientInfo.CustomTlsCertPrivateKeyPath))
            {
                SendConnectionResult(messageHeader, ClientState.ConnectionError, client,
                    "Missing Certificate Files, Please pass CAFile (.pem), CertPublic(.pem) and CertPrivateKey(.pvcks8");
                return;
            }

            // The root CA and the client's public certificate are loaded from their files, then
            // the RSA key is joined to the certificate with CopyWithPrivateKey. Exporting that
            // pair to PFX bytes and loading them back gives the certificate object that carries
            // the key.
            var caCert = new X509Certificate2(client.ClientInfo.CustomTlsRootCAPath);
            var publicKeyOnlyCert = new X509Certificate2(client.ClientInfo.CustomTlsPublicKeyPath);

            var customPrivateKey = RSA.Create();

            var privateKeyBytes = File.ReadAllBytes(client.ClientInfo.CustomTlsCertPrivateKeyPath);
            // ImportPkcs8PrivateKey reads an unencrypted PKCS#8 RSA key; the count of bytes read
            // is discarded.
            customPrivateKey.ImportPkcs8PrivateKey(privateKeyBytes, out int _);
            var certWithNewPrivateKey = publicKeyOnlyCert.CopyWithPrivateKey(customPrivateKey);
            var certificate = new X509Certificate2(certWithNewPrivateKey.Export(X509ContentType.Pfx));

            // Only TLS 1.2 is offered, and both the client certificate and the CA certificate are
            // passed as client certificates. The broker's certificate is judged by the handler
            // below.
            optionsBuilder = optionsBuilder.WithTlsOptions(tlsOptions => tlsOptions
                .UseTls()
                .WithSslProtocols(global::System.Security.Authentication.SslProtocols.Tls12)
                .WithClientCertificates(new List<X509Certificate2> { certificate, caCert })
                .WithCertificateValidationHandler(
                certContext =>
                {
                    // A fresh chain is built for each validation. Revocation is not checked, the
                    // zero UrlRetrievalTimeout leaves no time for downloading missing
                    // certificates, and validity is tested against the local current time.
                    X509Chain ch = new X509Chain();
                    ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    ch.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                    ch.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                    ch.ChainPolicy.VerificationTime = DateTime.Now;
                    ch.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 0);
                    // This part is very important. You are adding your known root here.
                    // It is not in the roots store in the Client.
                    // Normally you would do this when using self-signed certificates.
                    ch.ChainPolicy.CustomTrustStore.Add(caCert);
                    // CustomRootTrust makes the chain accept only roots in CustomTrustStore, so
                    // the system root store plays no part.
                    ch.ChainPolicy.TrustMode= X509ChainTrustMode.CustomRootTrust;
                    // The broker certificate from the handshake is wrapped in an X509Certificate2
                    // so Build can take it.
                    var cert = new X509Certificate2(certContext.Certificate);
                    var result = ch.Build(cert);
                    // The chain is checked against the custom root; the name must still match the broker.
                    return result && (certContext.SslPolicyErrors & global::System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) == 0;
                }));
        }
        else
        {
            // Without custom certificates, TLS is still used, with MQTTnet's default certificate
            // handling and no client certificate.
            optionsBuilder = optionsBuilder.WithTlsOptions(tlsOptions => tlsOptions.UseTls());
        }


        clientOptions = optionsBuilder.Build();
        
        // Registered before ConnectAsync, so the handler is in place before the connection opens.
        // Every notification header is derived from the CreateClient request header.
        client.NativeClient.ApplicationMessageReceivedAsync += e =>
        {
            var notificationHeader = this.CreateReplyMessageHeader(messageHeader,
                IotMessageTypes.Ids.TopicReceivedNotification);
            // ToArray copies the received payload sequence into a new byte array for the outgoing
            // message.
            var infoMessage = new TopicMessage()
            {
                ClientId = e.ClientId, TopicName = e.ApplicationMessage.Topic,
                Payload = e.ApplicationMessage.Payload.ToArray()
            };
            SendMessageInternal(notificationHeader, infoMessage, true);
            return Task.CompletedTask;
        };

        try
        {
            // A non-success result code reports ReasonString as the text and removes the tracker;
            // any exception does the same with the exception message.
            var connectResult = client.NativeClient.ConnectAsync(clientOptions).GetAwaiter().GetResult();
            if (connectResult.ResultCode == MqttClientConnectResultCode.Success)
                SendConnectionResult(messageHeader, ClientState.Connected, client);
            else
            {
                this.SendConnectionResult(messageHeader, ClientState.ConnectionError, client,
                    connectResult.ReasonString.ToString());
                clients.Remove(client.ClientId);
            }
        }
        catch (Exception ex)
        {
            this.SendConnectionResult(messageHeader, ClientState.ConnectionError, client, ex.Message);
            clients.Remove(client.ClientId);
        }
    }

    void HandleDestroyClient(TallelorMessageHeader messageHeader, ClientMessage clientMessage)
    {
        var currentClient = this.GetClient(clientMessage.ClientId);
        if (currentClient != null)
        {
            try
            {
                // Disconnect errors are swallowed, so the tracker is still removed and the
                // Disconnected reply is still sent.
                currentClient.NativeClient.DisconnectAsync().GetAwaiter().GetResult();
            }
            catch { }
            clients.Remove(currentClient.ClientId);
            SendConnectionResult(messageHeader, ClientState.Disconnected, currentClient);
        }
        else
        {
            // An unknown ClientId gets a reply with a null message.
            this.SendMessageInternal(messageHeader, null); //just send empty message to end request
        }
    }

    /// <summary>
    /// Also records the state on the tracker, which HandleTopic later checks. BrokerAddress and
    /// BrokerPort are echoed from the tracker's ClientInfo.
    /// </summary>
    void SendConnectionResult(TallelorMessageHeader header, ClientState state,
        InternalClient internalClient, string? resultText = null)
    {
        internalClient.State = state;

        var result = new ClientConnectionInfo
        {
            ClientId = internalClient.ClientId,
            ClientState = state,
            BrokerAddress = internalClient.ClientInfo.BrokerAddress,
            BrokerPort = internalClient.ClientInfo.BrokerPort,
            ResultText = resultText
        };

        SendMessageInternal(header, result);
    }

    private InternalClient? GetClient(string clientId)
    {
        return clients.GetValueOrDefault(clientId);
    }

    private InternalClient CreateClientTracker(TallelorMessageHeader header, ClientInfo clientInfo)
    {
        // The header's ClientId becomes a Guid written in its default hyphenated form, and that
        // string is the id used in every later request and reply.
        var newClient = new InternalClient
        {
            ClientId = new Guid(header.ClientId).ToString(),
            ClientInfo = clientInfo,
            NativeClient = null,
            State = ClientState.Connected
        };

        // Indexer assignment replaces any tracker already stored under the same id.
        clients[newClient.ClientId] = newClient;

        return newClient;
    }
}

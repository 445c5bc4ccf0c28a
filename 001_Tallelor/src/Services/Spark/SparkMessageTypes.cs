/*
 * Defines the numeric message ids that route Spark requests between SparkServiceClient and
 * SparkService, plus the SparkSubscription record a client sends to store the device's
 * subscription. SparkService converts each header's integer transport id into an Ids value and
 * switches on it. SparkServiceMessages pairs each id with its request and reply types. Because the
 * numbers are compared as integers, changing an existing value would route messages to a different
 * handler.
 */
using ProtoBuf;

namespace Tallelor.Services.Spark
{
    [ProtoContract()]
    public class SparkMessageTypes : ProtoBuf.IExtensible
    {
        /// <summary>
        /// Holds fields protobuf-net reads but does not map to a member, so they survive a read and
        /// rewrite through GetExtensionObject.
        /// </summary>
        private ProtoBuf.IExtension __pbn__extensionData;
        /// <summary>
        /// The enclosing class carries no data of its own and only groups these ids. The values are
        /// not contiguous, so a new id must not reuse a skipped number unless both sides agree on
        /// it.
        /// </summary>
        [ProtoContract()]
        public enum Ids
        {

            [ProtoEnum(Name = @"NONE")]
            None = 0,

            [ProtoEnum(Name = @"SET_SPARK_SUBSCRIPTION")]
            SetSparkSubscription = 1,

            [ProtoEnum(Name = @"GET_SPARK_SUBSCRIPTION")]
            GetSparkSubscription = 2,

            [ProtoEnum(Name = @"GET_AVAILABLE_RELEASES")]
            GetAvailableReleases = 4,

            [ProtoEnum(Name = @"GET_RELEASE")]
            GetRelease = 6,

            /// <summary>
            /// The only id the service sends without a matching request: each carries one download
            /// progress update during a GetRelease.
            /// </summary>
            [ProtoEnum(Name = @"GET_RELEASE_NOTIFICATION")]
            GetReleaseNotification = 7
        }

        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    [ProtoContract()]
    public class SparkSubscription : ProtoBuf.IExtensible
    {
        private ProtoBuf.IExtension __pbn__extensionData;
        /// <summary>
        /// HandleSetSparkSubscription saves this record as JSON, and GetSparkSubscription reads it
        /// back. DeviceId is stored but ignored on read, where the factory device id is used
        /// instead.
        /// </summary>
        [ProtoMember(1, Name = @"release_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ReleaseName { get; set; } = "";

        [ProtoMember(2, Name = @"channel_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ChannelName { get; set; } = "";

        [ProtoMember(3, Name = @"subscription_url")]
        [global::System.ComponentModel.DefaultValue("")]
        public string SubscriptionUrl { get; set; } = "";

        [ProtoMember(4, Name = @"device_id")]
        [global::System.ComponentModel.DefaultValue("")]
        public string DeviceId { get; set; } = "";

        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
}

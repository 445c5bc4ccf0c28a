/*
 * Protobuf contracts for the bodies exchanged by the Spark service: a download request, the
 * subscription reply, the release list and its entries, per-download progress notifications and
 * the final download result. ProtoMember numbers are the wire tags, so renaming a property is
 * harmless but changing a tag breaks compatibility with the other side. String members start as ""
 * and declare DefaultValue(""), so protobuf-net omits empty strings when writing, and a reader
 * that finds them absent keeps "". Each class keeps unknown fields through the same
 * extension-object pattern.
 */
using Tallelor.System;
using ProtoBuf;
using System.Collections.Generic;


namespace Tallelor.Services.Spark
{
    [ProtoContract()]
    public class SparkReleaseDownloadRequest : ProtoBuf.IExtensible
    {
        /// <summary>
        /// TimeoutInSeconds has no DefaultValue attribute, so protobuf-net treats 0 as its default
        /// and does not write it. A request sent with 0 therefore arrives as 15 once this
        /// constructor runs on the receiving side.
        /// </summary>
        public SparkReleaseDownloadRequest()
        {
            TimeoutInSeconds = 15;
        }

        private ProtoBuf.IExtension __pbn__extensionData;
        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Takes the ReleaseId of a SparkRelease returned by GetAvailableReleases; the service
        /// looks up that release's manifest with it.
        /// </summary>
        [ProtoMember(1, Name = @"release_id")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ReleaseId { get; set; } = "";

        /// <summary>
        /// A path on the service's own file system, where DownloadUtility writes the package.
        /// </summary>
        [ProtoMember(2, Name = @"path_to_file")]
        [global::System.ComponentModel.DefaultValue("")]
        public string PathToFile { get; set; } = "";

        /// <summary>
        /// HandleGetRelease turns this into a TimeSpan with TimeSpan.FromSeconds to bound the
        /// download, so 15 means a 15-second limit.
        /// </summary>
        [ProtoMember(3, Name = "timeout_in_seconds")]
        public int TimeoutInSeconds { get; set; }
    }

    /// <summary>
    /// Reply to GetSparkSubscription. Tags 1 to 4 come from the device's factory data and the
    /// signing key read at startup. Tags 10 to 12 come from the stored subscription file and stay
    /// "" when no file exists.
    /// </summary>
    [ProtoContract()]
    public class SparkSubscriptionInfo : ProtoBuf.IExtensible
    {
        private ProtoBuf.IExtension __pbn__extensionData;
        [ProtoMember(1, Name = @"device_id")]
        [global::System.ComponentModel.DefaultValue("")]
        public string DeviceId { get; set; } = "";

        /// <summary>
        /// Filled from the static key SparkService reads once, not from the private key each
        /// handler fetches.
        /// </summary>
        [ProtoMember(2, Name = @"device_key")]
        [global::System.ComponentModel.DefaultValue("")]
        public string DeviceKey { get; set; } = "";

        [ProtoMember(3, Name = @"part_number")]
        [global::System.ComponentModel.DefaultValue("")]
        public string PartNumber { get; set; } = "";

        [ProtoMember(4, Name = @"serial_number")]
        [global::System.ComponentModel.DefaultValue("")]
        public string SerialNumber { get; set; } = "";

        [ProtoMember(10, Name = @"release_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ReleaseName { get; set; } = "";

        [ProtoMember(11, Name = @"channel_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ChannelName { get; set; } = "";

        [ProtoMember(12, Name = @"subscription_url")]
        [global::System.ComponentModel.DefaultValue("")]
        public string SubscriptionUrl { get; set; } = "";

        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }


    /// <summary>
    /// Reply to GetAvailableReleases. On success Result is Success and Releases holds the matches,
    /// possibly none. On failure Result is Error, ResultText holds a fixed message and Releases is
    /// empty.
    /// </summary>
    [ProtoContract()]
    public class SparkReleaseInfo : ProtoBuf.IExtensible
    {
        private ProtoBuf.IExtension __pbn__extensionData;
        [ProtoMember(1, Name = @"result")]
        public MessageReplyStatus Result { get; set; } = default;

        [ProtoMember(2, Name = @"result_text")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ResultText { get; set; } = "";

        /// <summary>
        /// The list is readonly and exposed through a get-only property, so protobuf-net fills it
        /// by adding to this instance when deserializing, and callers add entries rather than
        /// replace the list.
        /// </summary>
        private readonly List<SparkRelease> _releases = new List<SparkRelease>();
        [ProtoMember(3, Name = @"releases")]
        public List<SparkRelease> Releases => _releases;

        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// One Spark container whose ReleaseName matched the subscribed release name, copied field by
    /// field in HandleGetSparkReleases.
    /// </summary>
    [ProtoContract()]
    public class SparkRelease : ProtoBuf.IExtensible
    {
        private ProtoBuf.IExtension __pbn__extensionData;
        /// <summary>
        /// The string form of the container's ReleaseID; callers send it back unchanged in
        /// SparkReleaseDownloadRequest.ReleaseId.
        /// </summary>
        [ProtoMember(1, Name = @"release_id")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ReleaseId { get; set; } = "";

        /// <summary>
        /// Cast directly from the container's TrackType, so the two enums must keep matching
        /// underlying values.
        /// </summary>
        [ProtoMember(2, Name = @"track")]
        public SparkTrack Track { get; set; } = default;

        [ProtoMember(3, Name = @"channel_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ChannelName { get; set; } = "";

        [ProtoMember(4, Name = @"release_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ReleaseName { get; set; } = "";

        [ProtoMember(5, Name = @"container_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ContainerName { get; set; } = "";

        [ProtoMember(6, Name = @"container_version")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ContainerVersion { get; set; } = "";

        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// Sent once per progress report while a release downloads. The service sets only
    /// PercentCompleted and Status (Continue), so ReleaseId arrives as "".
    /// </summary>
    [ProtoContract()]
    public class SparkReleaseDownloadNotification : ProtoBuf.IExtensible
    {
        private ProtoBuf.IExtension __pbn__extensionData;
        [ProtoMember(1, Name = @"release_id")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ReleaseId { get; set; } = "";

        /// <summary>
        /// Produced by casting the progress percentage to int, which truncates: 42.9 becomes 42.
        /// </summary>
        [ProtoMember(2, Name = @"percent_completed")]
        public int PercentCompleted { get; set; } = default;

        [ProtoMember(3, Name = @"status")]
        public MessageReplyStatus Status { get; set; } = default;

        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// Final reply to GetRelease. On success Status is Success and ResultText is "". On failure
    /// Status is Error and ResultText holds the exception message.
    /// </summary>
    [ProtoContract()]
    public class SparkReleaseDownloadCompleted : ProtoBuf.IExtensible
    {
        private ProtoBuf.IExtension __pbn__extensionData;
        [ProtoMember(1, Name = @"release_id")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ReleaseId { get; set; } = "";

        [ProtoMember(2, Name = @"result_text")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ResultText { get; set; } = "";

        [ProtoMember(3, Name = @"status")]
        public MessageReplyStatus Status { get; set; } = default;

        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
}

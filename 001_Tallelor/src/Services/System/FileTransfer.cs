/*
 * Protocol-buffer messages for a file upload handled by the system service: a start request with
 * the file's name, size, timeout and autoload flag, a reply that hands back an upload id, data
 * messages carrying bytes and a checksum under that id along with their replies, and a cancel
 * message. Each class implements IExtensible through protobuf-net, so fields with unknown tag
 * numbers are kept when a message is read and then written again.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;
using Tallelor.Utility;

using ProtoBuf;

using System;


namespace Tallelor.Services.System
{
    /// <summary>
    /// The LoadApplication message.
    /// </summary>
    [ProtoContract]
    public class LoadApplication : IFileTransmit, IExtensible
    {
        /// <summary>
        /// Backing store for protobuf-net's unknown-field data; GetExtensionObject creates it on
        /// first use only when createIfMissing is true.
        /// </summary>
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Tag numbers, not property names, identify fields on the wire, so renumbering breaks
        /// exchange with peers built from the same schema; the DefaultValue of "" lets protobuf-net
        /// leave an empty name unwritten.
        /// </summary>
        [ProtoMember(1, Name = "file_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public String FileName { get; set; } = "";

        [ProtoMember(2, Name = "file_size")]
        public int FileSize { get; set; }

        [ProtoMember(3, Name = "timeout_in_ms")]
        public int TimeoutInMs { get; set; }

        /// <summary>
        /// SystemServiceClient.LoadApplicationInternal sets this to true through
        /// LoadApplicationAsync.
        /// </summary>
        [ProtoMember(4, Name = "autoload")]
        public bool Autoload { get; set; }
    }

    /// <summary>
    /// The LoadApplicationReply message.
    /// </summary>
    [ProtoContract]
    public class LoadApplicationReply : IFileTransmitReply, IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Identifier that the data, data-reply and cancel messages each carry as their own field 1
        /// UploadId.
        /// </summary>
        [ProtoMember(1, Name = "upload_id")]
        public int UploadId { get; set; }

        [ProtoMember(2, Name = "file_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public String FileName { get; set; } = "";

        [ProtoMember(3, Name = "max_bytes_per_message")]
        public int MaxBytesPerMessage { get; set; }

        /// <summary>
        /// Tags jump from 3 to 5, so an incoming field 4 has no property here and lands in the
        /// extension data instead.
        /// </summary>
        [ProtoMember(5, Name = "reply_status")]
        public MessageReplyStatus ReplyStatus { get; set; }

        [ProtoMember(6, Name = "reply_reason")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ReplyReason { get; set; } = "";
    }

    /// <summary>
    /// The LoadApplicationData message.
    /// </summary>
    [ProtoContract]
    public class LoadApplicationData : IFileTransmitData, IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "upload_id")]
        public int UploadId { get; set; }

        /// <summary>
        /// No initializer, so this stays null until it is set or read from a message that contains
        /// the field.
        /// </summary>
        [ProtoMember(2, Name = "message_data")]
        public Byte[] MessageData { get; set; }

        [ProtoMember(4, Name = "crc32")]
        public int Crc32 { get; set; }
    }

    /// <summary>
    /// The LoadApplicationDataReply message.
    /// </summary>
    [ProtoContract]
    public class LoadApplicationDataReply : IFileTransmitDataReply, IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "upload_id")]
        public int UploadId { get; set; }

        /// <summary>
        /// Tags 2 and 3 are absent, so status and reason sit at 4 and 5 here but at 5 and 6 in
        /// LoadApplicationReply.
        /// </summary>
        [ProtoMember(4, Name = "reply_status")]
        public MessageReplyStatus ReplyStatus { get; set; }

        [ProtoMember(5, Name = "reply_reason")]
        [global::System.ComponentModel.DefaultValue("")]
        public string ReplyReason { get; set; } = "";
    }

    /// <summary>
    /// The LoadApplicationCancelled message.
    /// </summary>
    [ProtoContract]
    public class LoadApplicationCancelled : IFileTransmitCancelled, IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = "upload_id")]
        public int UploadId { get; set; }
    }

    /// <summary>
    /// Class to store LoadApplicationComplete event arguments.
    /// </summary>
    [ProtoContract]
    public class LoadApplicationCompleteEventArgs : EventArgs, IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Deriving from EventArgs while also being a ProtoContract lets one object serve as event
        /// data and as a serialized message.
        /// </summary>
        [ProtoMember(1, Name = "autoload")]
        public bool Autoload { get; set; } = false;

        [ProtoMember(2, Name = "file_name")]
        [global::System.ComponentModel.DefaultValue("")]
        public string FileName { get; set; } = "";
    }

}

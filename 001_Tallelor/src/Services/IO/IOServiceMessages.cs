/*
 * Maps the IO service's request ids to their request and reply message types, and defines the
 * protobuf-net contracts for the list and result replies. The constructor registers eight pairs
 * with TallelorMessagesBase: four single-pin reads and writes, and four whole-list retrievals.
 * Each contract class implements IExtensible. Its private extension slot holds fields that the
 * contract does not declare, so those fields can survive a read-modify-write.
 */
using Tallelor.ServiceFramework;

using ProtoBuf;


using System.Diagnostics.CodeAnalysis;

using System.Collections.Generic;

namespace Tallelor.Services.IO
{
    /// <summary>
    /// Each registration gives the body type for the id and the type sent back. Both output setters
    /// share SetOutputResponse, and both input readers share GetInputResponse.
    /// </summary>
    internal class IOServiceMessages : TallelorMessagesBase
        {
        public IOServiceMessages()
        {
            RegisterServiceRequest(IOMessageTypes.Ids.SetDigitalOutput, typeof(DigitalOutput), typeof(SetOutputResponse));
            RegisterServiceRequest(IOMessageTypes.Ids.SetAnalogOutput, typeof(AnalogOutput), typeof(SetOutputResponse));
            RegisterServiceRequest(IOMessageTypes.Ids.GetAnalogInput, typeof(AnalogInput), typeof(GetInputResponse));
            RegisterServiceRequest(IOMessageTypes.Ids.GetDigitalInput, typeof(DigitalInput), typeof(GetInputResponse));

            // The retrieval requests carry EmptyNotification because they have no parameters. The
            // reply is the complete list of configured pins of that kind.
            RegisterServiceRequest(IOMessageTypes.Ids.RetrieveDigitalInputs, typeof(EmptyNotification), typeof(DigitalInputList));
            RegisterServiceRequest(IOMessageTypes.Ids.RetrieveAnalogInputs, typeof(EmptyNotification), typeof(AnalogInputList));
            RegisterServiceRequest(IOMessageTypes.Ids.RetrieveDigitalOutputs, typeof(EmptyNotification), typeof(DigitalOutputList));
            RegisterServiceRequest(IOMessageTypes.Ids.RetrieveAnalogOutputs, typeof(EmptyNotification), typeof(AnalogOutputList));
        }
    }
    /// <summary>
    /// Field 1 on the wire is the repeated element list. The property has no setter, so
    /// protobuf-net adds decoded items to the list created by the initializer.
    /// </summary>
    [ProtoContract()]
    public class AnalogInputList : IExtensible
    {
        [ProtoMember(1, Name = @"analog_inputs")]
        public List<AnalogInput> AnalogInputs { get; } = new List<AnalogInput>();

        /// <summary>
        /// This is created lazily by Extensible.GetExtensionObject, and only when createIfMissing
        /// is true. Until then it stays null.
        /// </summary>
        private IExtension? __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
            Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    }

    [ProtoContract()]
    public class DigitalInputList : IExtensible
    {
        [ProtoMember(1, Name = @"digital_inputs")]
        public List<DigitalInput> DigitalInputs { get; } = new List<DigitalInput>();

        private IExtension? __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
            Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    }

    [ProtoContract()]
    public class DigitalOutputList : IExtensible
    {
        [ProtoMember(1, Name = @"digital_outputs")]
        public List<DigitalOutput> DigitalOutputs { get; } = new List<DigitalOutput>();

        private IExtension? __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
            Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    }

    [ProtoContract()]
    public class AnalogOutputList : IExtensible
    {
        [ProtoMember(1, Name = @"analog_outputs")]
        public List<AnalogOutput> AnalogOutputs { get; } = new List<AnalogOutput>();

        private IExtension? __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
            Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    }

	/// <summary>
	/// A reading result holds the value, a return code and error text. In the platform
	/// implementations, a pin that is not found sets only ErrorDescription, so Value stays 0 and
	/// Ret keeps the enum's zero value.
	/// </summary>
	[ProtoContract()]
	public class GetInputResponse : IExtensible
	{
		[ProtoMember(1, Name = @"value")]
		public double Value { get; set; }

		[ProtoMember(2, Name = @"ret")]
		public ReturnCode Ret { get; set; }

		/// <summary>
		/// The initializer matches the declared default. A message that lacks field 3 therefore
		/// yields an empty string rather than null.
		/// </summary>
		[ProtoMember(3, Name = @"error_description")]
		[global::System.ComponentModel.DefaultValue("")]
		public string ErrorDescription { get; set; } = "";
		private IExtension? __pbn__extensionData;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
			Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}

	/// <summary>
	/// On the not-found path of the platform setters, Pin is left at 0. Callers must read
	/// ErrorDescription, not Pin, to tell that no output matched.
	/// </summary>
	[ProtoContract()]
	public class SetOutputResponse : IExtensible
	{
		[ProtoMember(1, Name = @"pin")]
		public int Pin { get; set; }

		[ProtoMember(2, Name = @"ret")]
		public ReturnCode Ret { get; set; }

		[ProtoMember(3, Name = @"error_description")]
		[global::System.ComponentModel.DefaultValue("")]
		public string ErrorDescription { get; set; } = "";
		private IExtension? __pbn__extensionData;
		IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
			Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
	}
}

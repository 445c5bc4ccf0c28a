/*
 * Protobuf-net message with startup arguments, a Storyboard project path and input and output
 * channel names; IExtensible keeps unrecognised fields across a read and rewrite.
 */
using ProtoBuf;
using System.ComponentModel;


namespace Tallelor.Storyboard
{
  [ProtoContract]
  public class StartupConfiguration : IExtensible
  {
    private IExtension __pbn__extensionData;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

    /// <summary>
    /// The empty initial values match DefaultValue, so protobuf-net leaves unset strings out of the
    /// output.
    /// </summary>
    [ProtoMember(2)]
    [DefaultValue("")]
    public string? StartupArguements { get; set; } = "";

    [ProtoMember(3)]
    [DefaultValue("")]
    public string? StoryboardProjectPath { get; set; } = "";

    [ProtoMember(4)]
    [DefaultValue("")]
    public string? StoryboardInputChannel { get; set; } = "";

    [ProtoMember(5)]
    [DefaultValue("")]
    public string? StoryboardOutputChannel { get; set; } = "";
  }
}

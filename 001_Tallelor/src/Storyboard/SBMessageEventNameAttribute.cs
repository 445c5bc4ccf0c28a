using System;

namespace Tallelor.Storyboard
{
  /// <summary>
  /// Attribute to encapsulate a Storyboard Event Name.
  /// <example>
  /// <code><para/>
  /// using Tallelor.Storyboard;<para/>
  /// using System;<para/>
  /// <para/>
  /// namespace vmsSDK;<para/>
  /// <para/>
  /// <para>[SBMessageEventName("OBD_MSG_RX")]</para>
  /// public partial class OBD_MSG_RX : StoryboardViewModel<para/>
  /// {<para/>
  /// }
  /// </code>
  /// Example class that uses this attribute.
  /// The event name will be used by the serializer to determine what type to create from storyboard uplink messages.
  /// </example>
  /// </summary>
  public class SBMessageEventName : Attribute
  {
    public string EventName { get; internal set; }
    /// <summary>
    /// Without an argument, EventName stays null. Generated classes always pass the raw Storyboard
    /// event name.
    /// </summary>
    public SBMessageEventName(string eventName=null)
    {
      EventName = eventName;
    }
  }
}

using System;
using System.Runtime.CompilerServices;

namespace Tallelor.Storyboard
{
  /// <summary>
  /// Sets which Storyboard Variables correspond to Class Properties.
  /// For arrays, the type will automatically be treated as an array.
  /// <example>
  /// <code><para/>
  /// [SBField(2, 1, "heartBeat")]<para/>
  /// public bool HeartBeat<para/>
  /// {<para/>
  ///  get { return _heartBeat; }<para/>
  ///  set { OnSetValue<bool>(ref _heartBeat, value); }<para/>
  /// }<para/>
  /// </code>
  /// Example class that uses this attribute.
  /// The event property will be used by the serializer to determine what type to create from storyboard uplink messages.
  /// </example>
  /// </summary>
  public class SBFieldAttribute : Attribute
  {
    public int Ordinal { get; private set; }
    public int Count { get; internal set; }
    public string FieldName { get; private set; }
    public SBFieldType FieldType { get; internal set; }

    /// <summary>
    /// This constructor automatically gets the variable name and sets it to the FieldName.
    /// It simply saves some typing if the class variable is the same as the storyboard variable name.
    /// </summary>
    /// <param name="ordinal">The index of the property</param>
    /// <param name="fieldName">If null, captures the variable name of the property</param>
    /// <param name="count">How many of the variable are available to the class</param>
    public SBFieldAttribute(int ordinal,
    int count = 1,    
    [CallerMemberName] string fieldName = null)
    {
      Ordinal = ordinal;
      // Falls back to "variable" plus the ordinal when no name arrives, e.g. ordinal 3 gives
      // "variable3".
      if (fieldName == null) FieldName = $"variable{ordinal}";
      else FieldName = fieldName;
      // Count defaults to 1. Generated code passes counts above 1 for array properties.
      Count = count;
    }
  }
}

/*
 * Generates C# message classes from a Storyboard XML event definitions file.
 * GenerateMessageClasses clears and recreates the destination folder, then for each event element
 * with one of two accepted type values builds a StoryboardMessage and hands it to GenerateClass,
 * which writes one file per event. Each event's format string is read as pairs of a type-and-count
 * token and a variable name. WriteEventProperty emits a backing field and an SBField-tagged
 * property for each pair, while GetValueFromDescription maps the two-character type code to an
 * SBFieldType.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Tallelor.Storyboard
{
  /// <summary>
  /// This class is used to automatically generate message classes for Storyboard events.
  /// </summary>
  class StoryboardTools
  {
    /// <summary>
    /// Generates .cs class files from a Storyboard .xml event definitions file.
    /// </summary>
    /// <param name="pathToSource">Path to the Storyboard event definitions file</param>
    /// <param name="pathToDestination">Destination path for .cs files</param>
    public static void GenerateMessageClasses(string pathToSource, string pathToDestination, string nameSpace, string baseClass)
    {
      string myXMLPath = pathToSource;
      XDocument xDocument = null;

      // Wipes everything already in the destination, even when the source file turns out not to
      // exist.
      if (Directory.Exists(pathToDestination)) Directory.Delete(pathToDestination, true);
      Directory.CreateDirectory(pathToDestination);

      // A missing source file leaves an empty destination folder and raises no error.
      if (File.Exists(myXMLPath))
      {
        xDocument = XDocument.Load(myXMLPath);

        if (xDocument != null) // Parse definitions
        {
          foreach (XElement currentElement in xDocument.Descendants("event"))
          {
            try
            {
              string name = currentElement.Attribute("name").Value;
              string systemType = currentElement.Attribute("type").Value;
              // An event without a format attribute gets an empty format, which produces a class
              // with no fields.
              string format = currentElement.Attribute("format")?.Value ?? string.Empty;

              // Only events whose type attribute is exactly one of these two strings produce a
              // class; the others are skipped silently.
              if (systemType == "0x20" || systemType == "0x40")
              {
                var sbEvent = new StoryboardMessage(name, format, null);
                GenerateClass(sbEvent, pathToDestination, nameSpace, baseClass);
              }
            }
            catch (Exception x)
            {
              Console.WriteLine($"Error Importing Item: {currentElement} with error {x.Message}");
              // Rethrowing stops the whole import at the first bad event; files already written
              // stay, and the new exception carries only the message.
              throw new Exception(x.Message);
            }
          }
        }
      }
    }

    /// <summary>
    /// Generates .cs class file from StoryboardMessage.
    /// </summary>
    /// <param name="storyboardEvent">Storyboard Message object</param>
    /// <param name="pathToDestination">Destination path for .cs files</param>
    private static void GenerateClass(StoryboardMessage storyboardEvent, string pathToDestination, string nameSpace, string baseClass)
    {
      if (string.IsNullOrEmpty(baseClass)) baseClass = "StoryboardViewModel";
      var className = FormatName(storyboardEvent.Name);
      var file = Path.Combine(pathToDestination, className) + ".cs";

      using (StreamWriter writer = new StreamWriter(file))
      {
        writer.WriteLine("using Tallelor.Storyboard;");
        writer.WriteLine("using System;");
        writer.WriteLine();
        writer.WriteLine("namespace " + nameSpace + ";");
        writer.WriteLine();
        writer.WriteLine("[SBMessageEventName(\"" + storyboardEvent.Name + "\")]");
        writer.WriteLine("public partial class " + className + " : " + baseClass);
        writer.WriteLine("{");

        string[] splitFormat = storyboardEvent.Format.Split(' ');

        var fields = new StringWriter();
        var properties = new StringWriter();

        // Steps through (type token, name) pairs, e.g. "ab4 speed" gives code "ab" and count 4; a
        // trailing unpaired token is ignored, and because splitting is on single spaces, a double
        // space shifts the pairing.
        for (int i = 0; i < splitFormat.Length - 1; i += 2)
        {
          var variableName = splitFormat[i + 1];
          var typePart = splitFormat[i].Substring(0, 2);
          var countPart = splitFormat[i].Substring(2);
          int count = int.Parse(countPart);

          // A count of 0 means a string; otherwise the code is turned into an SBFieldType, which
          // throws ArgumentException if unknown, and the matching type's name from the
          // serializer's table is used.
          string type = count == 0 ? "string" : StoryboardMessageSerializer.TypeTranslation.FirstOrDefault(x => x.Value == GetValueFromDescription<SBFieldType>(typePart)).Key.Name;

          // Only Single is rewritten to a C# keyword; other types are emitted under their CLR type
          // name.
          if (type == "Single") type = "float";

          // The loop index is passed as the ordinal, and WriteEventProperty adds one, so
          // successive fields get ordinals 1, 3, 5.
          WriteEventProperty(fields, properties, i, variableName, type, count, count>1 ? true : false);
        }

        writer.WriteLine("	#region Auto Generated Fields");
        writer.Write(fields.ToString());
        writer.WriteLine("	#endregion");
        writer.WriteLine();
        writer.WriteLine("	#region Auto Generated Properties");
        writer.WriteLine(properties.ToString());
        writer.WriteLine("	#endregion");
        writer.WriteLine("}");
      }
    }

    /// <summary>
    /// Properly formats property names for readability (PascalCase).
    /// </summary>
    /// <param name="input">Name to format</param>
    /// <returns></returns>
    static string FormatName(string input)
    {
      string result = input;

      // Each underscore is removed and the following letter uppercased, while leading and trailing
      // underscores are simply dropped, e.g. "heart_beat" becomes "heartBeat" and then "HeartBeat"
      // below.
      while (result.IndexOf("_") >= 0)
      {
        int start = result.IndexOf("_");
        if (start == 0) result = result.Substring(1);
        else if (start == result.Length - 1) result = result.Substring(0, start);
        else result = result.Substring(0, start) + result.Substring(start + 1, 1).ToUpper() + result.Substring(start + 2);
      }

      // An input made only of underscores is empty by now, and Substring throws on it.
      result = result.Substring(0, 1).ToUpper() + result.Substring(1); //make first letter capital
      return result;
    }

    static void WriteEventProperty(StringWriter fieldWriter, StringWriter propertyWriter, int index, string name, string type, int arrayLength, bool isArray)
    {
      string arrayString = isArray ? "[]" : "";
      fieldWriter.WriteLine($"\tprivate {type}{arrayString} _{name};");
      string getter = @"get { return _" + name + ";}";
      // Strings and arrays are set through OnSetObject, other types through OnSetValue.
      string setter = type == "string" | isArray ? $@"set {{ OnSetObject<{type}{arrayString}>(ref _{name}, value);}}" : $@"set {{ OnSetValue<{type}{arrayString}>(ref _{name}, value);}}";
      // The attribute records the raw variable name while the property gets the PascalCase form,
      // e.g. [SBField(1, 1, "heart_beat")] above HeartBeat.
      propertyWriter.Write($"\r\n\t[SBField({index+1}, {arrayLength}, \"{name}\")]");
      propertyWriter.WriteLine($"\r\n\tpublic {type}{arrayString} {FormatName(name)} \r\n\t{{\r\n\t\t{getter}\r\n\t\t{setter} \r\n\t}}");
    }

    public static T GetValueFromDescription<T>(string description) where T : Enum
    {
      foreach (var field in typeof(T).GetFields())
      {
        // Enum members with a Description are matched on that text only; members without one are
        // matched on their name.
        if (Attribute.GetCustomAttribute(field,
            typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
        {
          if (attribute.Description == description)
            return (T)field.GetValue(null);
        }
        else
        {
          if (field.Name == description)
            return (T)field.GetValue(null);
        }
      }

      // Propagates to the per-event catch in GenerateMessageClasses, which rethrows and ends the
      // import.
      throw new ArgumentException("Not found.", nameof(description));
    }
  }

}

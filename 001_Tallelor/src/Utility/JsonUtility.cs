/*
 * Serializes and deserializes JSON with Newtonsoft. The static constructor sets the global
 * JsonConvert.DefaultSettings to indented, camelCase, string enums and no nulls; this happens the
 * first time JsonUtility is touched, and from then on it also governs JsonConvert calls made
 * elsewhere. Types deriving from ICanDeserializeBase are not built by Newtonsoft. Instead a token
 * walk creates the root, asks each object for its nested objects through CreatePropertyObject and
 * hands it scalar values through SetProperty.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace Tallelor.Utility
{
    public static class JsonUtility
    {
        static JsonUtility()
        {
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters = { new StringEnumConverter() },
                NullValueHandling = NullValueHandling.Ignore
            };
        }


        public static T Deserialize<T>(string json)
             where T : class, new()
        {
            // True when T is ICanDeserializeBase or any subclass.
            bool customDeserial = typeof(ICanDeserializeBase).IsAssignableFrom(typeof(T));
            if (customDeserial)
            {
                // The new() constraint lets the root exist before reading, so the walk fills it in
                // place.
                T rootObject = new T();
                DeserializeWithReader<T>(json, rootObject);
                return rootObject;
            }
            else
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
        }
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        static void DeserializeWithReader<T>(string jsonText, T rootObj)
        {
            ICanDeserializeBase currentObject = rootObj as ICanDeserializeBase;

            // The two stacks stay in step: each StartObject pushes the enclosing object and its
            // property name, and each EndObject pops both, so values after a nested object go back
            // to the parent.
            Stack<ICanDeserializeBase> objStack = new Stack<ICanDeserializeBase>();
            Stack<string> propStack = new Stack<string>();

            var strReader = new StringReader(jsonText);
            var jsonReader = new JsonTextReader(strReader);

            string propertyName = string.Empty;
            int indentLevel = 0;
            while (jsonReader.Read())
            {

                if (jsonReader.TokenType == JsonToken.PropertyName)
                {
                    // The name persists across array elements, so "tags":["a","b"] calls
                    // SetProperty("tags","a") and then SetProperty("tags","b"), and each object
                    // inside that array gets CreatePropertyObject("tags").
                    propertyName = jsonReader.Value?.ToString();
                }
                else if (jsonReader.TokenType == JsonToken.StartObject)
                {
                    objStack.Push(currentObject);
                    propStack.Push(propertyName);

                    // The root's StartObject has an empty name, so currentObject stays the root
                    // object.
                    if (!string.IsNullOrEmpty(propertyName))
                    {
                        // Inside a property whose parent created no object, nested ones stay null.
                        currentObject = currentObject?.CreatePropertyObject(propertyName);
                    }
                        Tallelor.ServiceFramework.TallelorLogging.LogMessage(Tallelor.ServiceFramework.TallelorVerbosity.Low, new string(' ', indentLevel) + "Start Object: " + propertyName);
                    ++indentLevel;
                }
                else if (jsonReader.TokenType == JsonToken.EndObject)
                {
                    --indentLevel;

                    currentObject = objStack.Pop();
                    propertyName = propStack.Pop();
                    Tallelor.ServiceFramework.TallelorLogging.LogMessage(Tallelor.ServiceFramework.TallelorVerbosity.Low,new string(' ', indentLevel) + "End Object");

                }
                else if (jsonReader.TokenType == JsonToken.StartArray)
                {
                    Tallelor.ServiceFramework.TallelorLogging.LogMessage(Tallelor.ServiceFramework.TallelorVerbosity.Low,new string(' ', indentLevel) + "Start Array: " + propertyName);
                    ++indentLevel;
                }
                else if (jsonReader.TokenType == JsonToken.EndArray)
                {
                    --indentLevel;
                    Tallelor.ServiceFramework.TallelorLogging.LogMessage(Tallelor.ServiceFramework.TallelorVerbosity.Low,new string(' ', indentLevel) + "End Array");

                }
                else if (jsonReader.TokenType != JsonToken.Null)
                {
                    // Scalar tokens of any kind reach SetProperty as text; Null tokens are
                    // skipped.
                    if (currentObject != null)
                        currentObject.SetProperty(propertyName, jsonReader.Value.ToString());
                    Tallelor.ServiceFramework.TallelorLogging.LogMessage(Tallelor.ServiceFramework.TallelorVerbosity.Low,$"{new string(' ', indentLevel)}Property: {propertyName}, Value: {jsonReader.TokenType}:{jsonReader.Value}");

                }

            }
        }
    }

    /// <summary>
    /// The base maps nothing: it creates no nested objects and ignores values, so subclasses
    /// override both to take data.
    /// </summary>
    public class ICanDeserializeBase
    {
        internal virtual ICanDeserializeBase CreatePropertyObject(string propertyName)
        {
            return null;
        }
        internal virtual void SetProperty(string propertyName, string value) { }
    }
}

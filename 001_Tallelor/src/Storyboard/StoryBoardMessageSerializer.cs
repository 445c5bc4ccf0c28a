/*
 * Converts message objects to and from the flat byte payload carried in StoryboardMessage. A
 * static constructor maps the supported CLR types to SBFieldType codes and builds one serializer
 * per class carrying SBMessageEventName, indexed both by type and by event name. Each serializer
 * reflects the class's SBField properties once, sorted by Ordinal, and derives its Format string
 * from them. ObjectToData and DataToObject walk that same ordered list, so writing and reading
 * agree field by field: scalars in machine byte order, fixed-count arrays element by element,
 * strings as UTF-8 with a trailing zero.
 */
using Tallelor.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Tallelor.Storyboard;

internal class StoryboardMessageSerializer
{
    /// <summary>
    /// A class registered twice makes Dictionary.Add throw inside the static constructor, which
    /// then surfaces as TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly Dictionary<Type, StoryboardMessageSerializer> eventMap;
    private static readonly Dictionary<string, StoryboardMessageSerializer> nameMap;
    private static readonly Dictionary<Type, SBFieldType> typeTranslation;
    private static object syncRoot;

    static StoryboardMessageSerializer()
    {
        eventMap = new Dictionary<Type, StoryboardMessageSerializer>();
        nameMap = new Dictionary<string, StoryboardMessageSerializer>();
        typeTranslation = new Dictionary<Type, SBFieldType>();
        syncRoot = new object();

        lock (syncRoot)
        {
            // Only these ten CLR types can back an SBField property, directly or as an array
            // element; bool, double, decimal and the rest make GetSBType throw while the
            // serializers are built.
            typeTranslation.Add(typeof(Single), SBFieldType.Float_4f);
            typeTranslation.Add(typeof(UInt64), SBFieldType.Int64_8u);
            typeTranslation.Add(typeof(UInt32), SBFieldType.Int32_4u);
            typeTranslation.Add(typeof(UInt16), SBFieldType.Int16_2u);
            typeTranslation.Add(typeof(Byte), SBFieldType.Int8_1u);
            typeTranslation.Add(typeof(Int64), SBFieldType.SignedInt64_8s);
            typeTranslation.Add(typeof(Int32), SBFieldType.SignedInt32_4s);
            typeTranslation.Add(typeof(Int16), SBFieldType.SignedInt16_2s);
            typeTranslation.Add(typeof(SByte), SBFieldType.SignedInt8_1s);
            typeTranslation.Add(typeof(String), SBFieldType.String_1s);

            // Each item pairs the attribute (Key) with the class carrying it (Value); with no
            // event name, the class's simple name is written into the attribute, so a class
            // OrderUpdate registers as "OrderUpdate".
            foreach (var item in ClassLoader.GetItemsWithAttribute<SBMessageEventName>())
            {
                var sbEvent = item.Key;
                if (sbEvent.EventName == null)
                    sbEvent.EventName = item.Value.Name;
                var serializer = new StoryboardMessageSerializer(item.Value, sbEvent.EventName);
                eventMap.Add(item.Value, serializer);
                // Event names must be unique across all registered classes; two classes with the
                // same simple name and no explicit name also collide and throw here.
                nameMap.Add(sbEvent.EventName, serializer);
            }
        }
    }

    public static StoryboardMessageSerializer GetMessageHandler(Type messageType)
    {
        StoryboardMessageSerializer serializer = null;
        eventMap.TryGetValue(messageType, out serializer);
        return serializer;
    }

    public static StoryboardMessageSerializer GetMessageHandler(string messageName)
    {
        StoryboardMessageSerializer serializer = null;
        nameMap.TryGetValue(messageName, out serializer);
        return serializer;
    }

    /// <summary>
    /// Each field's property paired with its attribute, held in wire order once construction ends;
    /// both encoding and decoding iterate this list.
    /// </summary>
    private readonly List<KeyValuePair<PropertyInfo, SBFieldAttribute>> propertyData = new List<KeyValuePair<PropertyInfo, SBFieldAttribute>>();

    private StoryboardMessageSerializer(Type type, string eventName)
    {
        this.Type = type;
        this.Name = eventName;

        foreach (var prop in type.GetProperties())
        {
            var attr = prop.GetCustomAttribute<SBFieldAttribute>();
            if (attr != null)
            {
                attr.FieldType = GetSBType(prop.PropertyType);
                attr.Count = attr.FieldType == SBFieldType.String_1s ? 0 : attr.Count; //strings are unknonw length, need NULL at the end and sbgw repects 0 as indicator of where to end
                propertyData.Add(new KeyValuePair<PropertyInfo, SBFieldAttribute>(prop, attr));
            }
        }

        // List.Sort is not stable, so two fields with the same Ordinal may land in either order;
        // ordinals need to be distinct.
        propertyData.Sort((a, b) => a.Value.Ordinal.CompareTo(b.Value.Ordinal));
        // Each field contributes description, count and name, so fields A then B give "<A
        // description><A count> A <B description><B count> B"; a string field always shows count
        // 0.
        Format = String.Join(" ", propertyData.Select(x => $"{x.Value.FieldType.GetDescription()}{x.Value.Count} {x.Value.FieldName}"));
    }

    private SBFieldType GetSBType(Type propertyType)
    {
        // An array maps by its element type, so UInt16[] maps like UInt16; the element count comes
        // from the attribute, not from the array.
        if (propertyType.IsArray)
            propertyType = propertyType.GetElementType();
        if (!typeTranslation.TryGetValue(propertyType, out SBFieldType fieldType))
            throw new ApplicationException("Could not determine SBField Type for Object");
        return fieldType;
    }

    public string Name { get; private set; }
    public Type Type { get; private set; }
    public string Format { get; private set; }
    public static Dictionary<Type, SBFieldType> TypeTranslation { get => typeTranslation; }

    /// <summary>
    /// Appends each field in propertyData order with no padding or separators; an Int32 of 258
    /// followed by the string "Hi" gives 02 01 00 00 48 69 00 on a little-endian machine.
    /// </summary>
    public byte[] ObjectToData(object messageToSerialize)
    {
        List<byte> bytes = new List<byte>();

        foreach (var fieldData in propertyData)
        {
            // A null string is sent as an empty one and a null array as zeros, so every later
            // field keeps its place.
            var propertyValue = fieldData.Key.GetValue(messageToSerialize) ?? (fieldData.Value.FieldType == SBFieldType.String_1s ? (object)"" : Array.CreateInstance(fieldData.Key.PropertyType.GetElementType(), fieldData.Value.Count));
            if (propertyValue != null)
            {
                // Count 0 or 1 writes one value; a larger count writes exactly Count elements, so
                // an array shorter than Count throws on indexing and extra elements are dropped.
                if (fieldData.Value.Count <= 1)
                    AddBytes(bytes, fieldData.Value.FieldType, propertyValue);
                else if (fieldData.Value.Count > 1)
                    AddBytesArray(bytes, fieldData.Value.FieldType, fieldData.Value.Count, (propertyValue as Array));
            }
        }

        return bytes.ToArray();
    }

    private static void AddBytesArray(List<byte> bytes, SBFieldType fieldType, int count, Array value)
    {
        for (int i = 0; i < count; i++)
            AddBytes(bytes, fieldType, value.GetValue(i));
    }

    /// <summary>
    /// Each cast unboxes to the exact CLR type, so the property type must match its SBFieldType;
    /// BitConverter emits the machine's native byte order.
    /// </summary>
    private static void AddBytes(List<byte> bytes, SBFieldType fieldtype, object propVal)
    {
        switch (fieldtype)
        {
            case SBFieldType.Float_4f:
                bytes.AddRange(BitConverter.GetBytes((Single)propVal));
                break;
            case SBFieldType.Int64_8u:
                bytes.AddRange(BitConverter.GetBytes((UInt64)propVal));
                break;
            case SBFieldType.Int32_4u:
                bytes.AddRange(BitConverter.GetBytes((UInt32)propVal));
                break;
            case SBFieldType.Int16_2u:
                bytes.AddRange(BitConverter.GetBytes((UInt16)propVal));
                break;
            case SBFieldType.Int8_1u:
                bytes.Add((Byte)propVal);
                break;
            case SBFieldType.SignedInt64_8s:
                bytes.AddRange(BitConverter.GetBytes((Int64)propVal));
                break;
            case SBFieldType.SignedInt32_4s:
                bytes.AddRange(BitConverter.GetBytes((Int32)propVal));
                break;
            case SBFieldType.SignedInt16_2s:
                bytes.AddRange(BitConverter.GetBytes((Int16)propVal));
                break;
            // Keeps the two's-complement bit pattern, so -1 is written as 0xFF and reads back as
            // -1.
            case SBFieldType.SignedInt8_1s:
                bytes.Add((Byte)Convert.ToSByte(propVal));
                break;
            // A string containing a NUL character is cut short on reading, because decoding stops
            // at the first zero byte.
            case SBFieldType.String_1s:
                bytes.AddRange(Encoding.UTF8.GetBytes((String)propVal));
                bytes.Add((Byte)0);
                break;
        }
    }

    /// <summary>
    /// Needs a public parameterless constructor on Type; reads the fields in the order ObjectToData
    /// wrote them, with index marking the next unread byte.
    /// </summary>
    public object DataToObject(byte[] data)
    {
        var messageObj = Activator.CreateInstance(this.Type);

        int index = 0;
        foreach (var fieldData in propertyData)
        {
            object propVal = null;
            if (fieldData.Value.Count <= 1)
                propVal = GetValue(data, ref index, fieldData.Value.FieldType);
            else if (fieldData.Value.Count > 1)
                propVal = GetValueArray(data, ref index, fieldData.Value.FieldType, fieldData.Value.Count, fieldData.Key.PropertyType.GetElementType());

            fieldData.Key.SetValue(messageObj, propVal);
        }

        return messageObj;
    }

    /// <summary>
    /// Builds an array of the property's element type from consecutive values; a UInt16 field with
    /// count 3 consumes 6 bytes.
    /// </summary>
    private object GetValueArray(byte[] bytes, ref int position, SBFieldType fieldType, int count, Type propType)
    {
        var arrayObj = Array.CreateInstance(propType, count);
        for (int i = 0; i < count; i++)
            arrayObj.SetValue(GetValue(bytes, ref position, fieldType), i);
        return arrayObj;
    }

    /// <summary>
    /// Returns the value boxed as the exact CLR type so SetValue accepts it, and advances position
    /// by the field's width; data too short for the field makes BitConverter or the indexer throw.
    /// </summary>
    private object GetValue(byte[] bytes, ref int position, SBFieldType fieldType)
    {
        object value = null;
        switch (fieldType)
        {
            case SBFieldType.Float_4f:
                value = BitConverter.ToSingle(bytes, position);
                position += 4;
                break;
            case SBFieldType.Int64_8u:
                value = BitConverter.ToUInt64(bytes, position);
                position += 8;
                break;
            case SBFieldType.Int32_4u:
                value = BitConverter.ToUInt32(bytes, position);
                position += 4;
                break;
            case SBFieldType.Int16_2u:
                value = BitConverter.ToUInt16(bytes, position);
                position += 2;
                break;
            case SBFieldType.Int8_1u:
                value = bytes[position];
                position += 1;
                break;
            case SBFieldType.SignedInt64_8s:
                value = BitConverter.ToInt64(bytes, position);
                position += 8;
                break;
            case SBFieldType.SignedInt32_4s:
                value = BitConverter.ToInt32(bytes, position);
                position += 4;
                break;
            case SBFieldType.SignedInt16_2s:
                value = BitConverter.ToInt16(bytes, position);
                position += 2;
                break;
            case SBFieldType.SignedInt8_1s:
                value = (SByte)bytes[position];
                position += 1;
                break;
            case SBFieldType.String_1s:
                // Takes the bytes up to the string's NUL terminator; the next field starts after it.
                int end = Array.IndexOf(bytes, (byte)0, position);
                // With no terminator, IndexOf returns -1 and the negative length throws
                // ArgumentOutOfRangeException; "Hi" starting at position 4 finds end 6 and moves
                // position to 7.
                value = Encoding.UTF8.GetString(bytes, position, end - position);
                position = end + 1;
                break;
        }

        return value;
    }
}

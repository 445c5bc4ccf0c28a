using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Tallelor.Installer;
using Tallelor.System;
using Tallelor.Utility;

namespace Tallelor.Services.Can;

/// <summary>
/// Turns a Vector DBC file into a CAN calibration, and a calibration into model classes.
/// </summary>
public static class CanMetadataTools
{
    const uint ExtendedIdFlag = 0x80000000;

    static readonly Regex NodesLine = new(@"^BU_\s*:(.*)$");
    static readonly Regex MessageLine = new(@"^BO_\s+(\d+)\s+(\w+)\s*:\s*(\d+)\s+(\w+)");
    static readonly Regex SignalLine = new(@"^SG_\s+(\w+)\s*(M|m\d+M?)?\s*:\s*(\d+)\|(\d+)@([01])([+-])\s*\(([^,]+),([^)]+)\)\s*\[([^|]*)\|([^\]]*)\]\s*""([^""]*)""\s*(.*)$");
    static readonly Regex CommentLine = new(@"^CM_\s+(?:BU_\s+(?<node>\w+)|BO_\s+(?<msg>\d+)|SG_\s+(?<msg>\d+)\s+(?<sig>\w+))?\s*""(?<text>(?:[^""\\]|\\.)*)""\s*;", RegexOptions.Singleline);
    static readonly Regex AttributeLine = new(@"^BA_\s+""(?<name>\w+)""\s+(?:BO_\s+(?<msg>\d+)\s+|SG_\s+(?<msg>\d+)\s+(?<sig>\w+)\s+|BU_\s+\w+\s+)?""?(?<value>[^"";]*)""?\s*;");
    static readonly Regex ValueLine = new(@"^VAL_\s+(\d+)\s+(\w+)\s+(.*);");
    static readonly Regex ValuePair = new(@"(-?\d+)\s+""([^""]*)""");
    static readonly Regex ValueTypeLine = new(@"^SIG_VALTYPE_\s+(\d+)\s+(\w+)\s*:?\s*([12])\s*;");

    /// <summary>
    /// Reads the nodes (BU_), messages (BO_, bit 31 of the id meaning extended), signals (SG_),
    /// comments (CM_), value descriptions (VAL_), float types (SIG_VALTYPE_) and the GenMsgCycleTime,
    /// GenSigStartValue, Baudrate and ProtocolType attributes of a DBC file, and writes them as a
    /// CanClientCalibration in JSON. Node ids count from 1 in BU_ order; 0 is "no node" (Vector__XXX).
    /// </summary>
    public static void GenerateCalibrationFromDBC(string pathToDBC, string pathToDestinationFile)
    {
        var calibration = new CanClientCalibration() { Name = Path.GetFileNameWithoutExtension(pathToDBC) };
        var messages = new Dictionary<uint, MessageDefinition>();
        var startValues = new List<(MessageSignalDefinition Signal, double Raw)>();
        bool j1939 = false;
        MessageDefinition current = null;

        var lines = File.ReadAllLines(pathToDBC);
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // Comments and value descriptions may run over several lines until their ';'.
            if ((line.StartsWith("CM_ ") || line.StartsWith("VAL_ ") || line.StartsWith("BA_ ")) && !line.EndsWith(";"))
            {
                var statement = new StringBuilder(line);
                while (++i < lines.Length && !statement.ToString().TrimEnd().EndsWith(";")) statement.Append('\n').Append(lines[i]);
                i--;
                line = statement.ToString().TrimEnd();
            }

            Match m;
            if ((m = NodesLine.Match(line)).Success)
            {
                foreach (var name in m.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    calibration.Nodes.Add(new NodeDefinition() { Id = calibration.Nodes.Count + 1, Name = name });
            }
            else if ((m = MessageLine.Match(line)).Success)
            {
                var dbcId = uint.Parse(m.Groups[1].Value);
                current = new MessageDefinition()
                {
                    Id = dbcId & ~ExtendedIdFlag,
                    Name = m.Groups[2].Value,
                    Dlc = uint.Parse(m.Groups[3].Value),
                    MessageType = (dbcId & ExtendedIdFlag) != 0 ? MessageType.RawExtendedFrame : MessageType.RawStandardFrame,
                    TransmitterNodeId = NodeId(calibration, m.Groups[4].Value)
                };
                messages[dbcId] = current;
                calibration.Messages.Add(current);
            }
            else if ((m = SignalLine.Match(line)).Success)
            {
                var mux = m.Groups[2].Value;
                var signal = new MessageSignalDefinition()
                {
                    Id = (uint)current.Signals.Count + 1,
                    Name = m.Groups[1].Value,
                    StartBit = uint.Parse(m.Groups[3].Value),
                    BitLength = uint.Parse(m.Groups[4].Value),
                    ByteOrder = m.Groups[5].Value == "1" ? ByteOrder.LittleEndian : ByteOrder.BigEndian,
                    ValueType = m.Groups[6].Value == "-" ? ValueType.Signed : ValueType.Unsigned,
                    Scale = Number(m.Groups[7].Value),
                    Offset = Number(m.Groups[8].Value),
                    Minimum = Number(m.Groups[9].Value),
                    Maximum = Number(m.Groups[10].Value),
                    Unit = m.Groups[11].Value,
                    MuxRole = mux == "M" ? MuxRole.Multiplexor : mux.StartsWith("m") ? MuxRole.Multiplexed : MuxRole.NotMultiplexed,
                    MuxGroup = mux.StartsWith("m") ? uint.Parse(mux.Substring(1).TrimEnd('M')) : 0,
                    ReceiverNodeIds = m.Groups[12].Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => NodeId(calibration, x)).Where(x => x != 0).ToArray()
                };
                current.Signals.Add(signal);
            }
            else if ((m = CommentLine.Match(line)).Success)
            {
                var text = m.Groups["text"].Value.Replace("\\\"", "\"");
                if (m.Groups["node"].Success) calibration.Nodes.First(x => x.Name == m.Groups["node"].Value).Comment = text;
                else if (m.Groups["sig"].Success) Signal(messages, m).Comment = text;
                else if (m.Groups["msg"].Success) messages[uint.Parse(m.Groups["msg"].Value)].Comment = text;
            }
            else if ((m = AttributeLine.Match(line)).Success)
            {
                var value = m.Groups["value"].Value.Trim();
                switch (m.Groups["name"].Value)
                {
                    case "GenMsgCycleTime" when m.Groups["msg"].Success:
                        messages[uint.Parse(m.Groups["msg"].Value)].CycleTime = (uint)Number(value);
                        break;
                    case "GenSigStartValue" when m.Groups["sig"].Success:
                        startValues.Add((Signal(messages, m), Number(value)));
                        break;
                    case "Baudrate":
                        calibration.BaudRate = value == "1000000" ? CanBaudRate.Baud1mb : value == "500000" ? CanBaudRate.Baud500kb : CanBaudRate.Baud250kb;
                        break;
                    case "ProtocolType":
                        j1939 = value == "J1939";
                        break;
                }
            }
            else if ((m = ValueLine.Match(line)).Success)
            {
                var signal = messages[uint.Parse(m.Groups[1].Value)].Signals.First(x => x.Name == m.Groups[2].Value);
                foreach (Match pair in ValuePair.Matches(m.Groups[3].Value))
                    signal.Values[int.Parse(pair.Groups[1].Value)] = pair.Groups[2].Value;
                if (signal.ValueType != ValueType.Float && signal.ValueType != ValueType.Double) signal.ValueType = ValueType.Enum;
            }
            else if ((m = ValueTypeLine.Match(line)).Success)
            {
                messages[uint.Parse(m.Groups[1].Value)].Signals.First(x => x.Name == m.Groups[2].Value).ValueType = m.Groups[3].Value == "1" ? ValueType.Float : ValueType.Double;
            }
        }

        // GenSigStartValue is a raw value; the calibration holds physical values like Minimum/Maximum.
        foreach (var (signal, raw) in startValues) signal.DefaultValue = raw * signal.Scale + signal.Offset;
        if (j1939)
            foreach (var message in calibration.Messages.Where(x => x.MessageType == MessageType.RawExtendedFrame)) message.MessageType = MessageType.J1939ExtendedFrame;

        File.WriteAllText(pathToDestinationFile, JsonUtility.Serialize(calibration));
    }

    static double Number(string text) => double.Parse(text.Trim(), CultureInfo.InvariantCulture);

    static int NodeId(CanClientCalibration calibration, string name) => calibration.Nodes.FirstOrDefault(x => x.Name == name)?.Id ?? 0;

    static MessageSignalDefinition Signal(Dictionary<uint, MessageDefinition> messages, Match m) =>
        messages[uint.Parse(m.Groups["msg"].Value)].Signals.First(x => x.Name == m.Groups["sig"].Value);

    /// <summary>
    /// Writes one model per message of the calibration into a recreated folder: a C# class
    /// implementing IHasCanData for Dotnet, a header with a Pack method for Cpp.
    /// </summary>
    public static void GenerateMessageClasses(string pathToCalibrationFile, string pathToOutputFolder, string nameSpace, string baseClass, ApplicationType applicationType)
    {
        var calibration = JsonUtility.Deserialize<CanClientCalibration>(File.ReadAllText(pathToCalibrationFile));

        // As with the Storyboard classes, the folder is deleted first and everything in it goes.
        if (Directory.Exists(pathToOutputFolder)) Directory.Delete(pathToOutputFolder, true);
        Directory.CreateDirectory(pathToOutputFolder);

        foreach (var message in calibration.Messages)
        {
            if (applicationType == ApplicationType.Dotnet) GenerateClass(message, pathToOutputFolder, nameSpace, baseClass);
            else if (applicationType == ApplicationType.Cpp) GenerateHeader(message, pathToOutputFolder, nameSpace, baseClass);
            else throw new NotSupportedException($"CAN classes are generated for Dotnet or Cpp, not {applicationType}");
        }
    }

    static void GenerateClass(MessageDefinition message, string pathToOutputFolder, string nameSpace, string baseClass)
    {
        if (string.IsNullOrEmpty(baseClass)) baseClass = "ViewModelBase";
        var className = FormatName(message.Name);
        var fields = new StringWriter();
        var properties = new StringWriter();
        var packing = new StringWriter();
        var multiplexor = message.Signals.FirstOrDefault(x => x.MuxRole == MuxRole.Multiplexor);

        foreach (var signal in message.Signals)
        {
            var name = FormatName(signal.Name);
            var field = "_" + char.ToLower(name[0]) + name.Substring(1);
            fields.WriteLine($"\tprivate double {field} = {Literal(signal.DefaultValue)};");
            if (signal.Values.Count > 0) properties.WriteLine($"\t// {string.Join(", ", signal.Values.Select(x => $"{x.Key} = {x.Value}"))}");
            properties.WriteLine($"\tpublic double {name}\n\t{{\n\t\tget {{ return {field}; }}\n\t\tset {{ OnSetValue<double>(ref {field}, value); }}\n\t}}\n");

            var call = $"CanMetadataTools.SetSignal(data, {signal.StartBit}, {signal.BitLength}, Tallelor.System.ByteOrder.{signal.ByteOrder}, Tallelor.Services.Can.ValueType.{signal.ValueType}, {Literal(signal.Scale)}, {Literal(signal.Offset)}, {name});";
            // A multiplexed signal is only on the bus while the multiplexor holds its group.
            if (signal.MuxRole == MuxRole.Multiplexor) packing.WriteLine($"\t\tvar mux = {call}");
            else if (signal.MuxRole == MuxRole.Multiplexed && multiplexor != null) packing.WriteLine($"\t\tif (mux == {signal.MuxGroup}) {call}");
            else packing.WriteLine($"\t\t{call}");
        }

        using var writer = new StreamWriter(Path.Combine(pathToOutputFolder, className + ".cs"));
        writer.WriteLine("using Tallelor.Services.Can;");
        writer.WriteLine("using Tallelor.Utility;");
        writer.WriteLine();
        writer.WriteLine("namespace " + nameSpace + ";");
        writer.WriteLine();
        writer.WriteLine("public partial class " + className + " : " + baseClass + ", IHasCanData");
        writer.WriteLine("{");
        // Extended frames carry bit 31 in the id, as SocketCAN and DBC files do.
        writer.WriteLine($"\tpublic const uint MessageId = 0x{(message.MessageType == MessageType.RawStandardFrame ? message.Id : message.Id | ExtendedIdFlag):X};");
        writer.WriteLine($"\tpublic const uint MessageDlc = {message.Dlc};");
        writer.WriteLine();
        writer.WriteLine("\t#region Auto Generated Fields");
        writer.Write(fields.ToString());
        writer.WriteLine("\t#endregion");
        writer.WriteLine();
        writer.WriteLine("\t#region Auto Generated Properties");
        writer.Write(properties.ToString());
        writer.WriteLine("\t#endregion");
        writer.WriteLine();
        writer.WriteLine("\tpublic CanMessageData CreateCanMessageData()");
        writer.WriteLine("\t{");
        writer.WriteLine("\t\tvar data = new byte[MessageDlc];");
        writer.Write(packing.ToString());
        writer.WriteLine("\t\treturn new CanMessageData() { Id = MessageId, Dlc = MessageDlc, Data = data };");
        writer.WriteLine("\t}");
        writer.WriteLine("}");
    }

    static void GenerateHeader(MessageDefinition message, string pathToOutputFolder, string nameSpace, string baseClass)
    {
        var className = FormatName(message.Name);
        using var writer = new StreamWriter(Path.Combine(pathToOutputFolder, className + ".h"));
        writer.WriteLine("#pragma once");
        writer.WriteLine("#include <cstdint>");
        writer.WriteLine("#include <cstring>");
        writer.WriteLine("#include <cmath>");
        writer.WriteLine();
        writer.WriteLine(CppSetSignal);
        writer.WriteLine();
        writer.WriteLine($"namespace {nameSpace.Replace(".", "::")}\n{{");
        writer.WriteLine($"struct {className}{(string.IsNullOrEmpty(baseClass) ? "" : " : public " + baseClass)}\n{{");
        writer.WriteLine($"    static constexpr uint32_t MessageId = 0x{(message.MessageType == MessageType.RawStandardFrame ? message.Id : message.Id | ExtendedIdFlag):X}u;");
        writer.WriteLine($"    static constexpr uint32_t MessageDlc = {message.Dlc};");
        foreach (var signal in message.Signals)
        {
            if (signal.Values.Count > 0) writer.WriteLine($"    // {string.Join(", ", signal.Values.Select(x => $"{x.Key} = {x.Value}"))}");
            writer.WriteLine($"    double {FormatName(signal.Name)} = {Literal(signal.DefaultValue)};");
        }
        writer.WriteLine();
        writer.WriteLine("    void Pack(uint8_t* data) const\n    {");
        writer.WriteLine("        std::memset(data, 0, MessageDlc);");
        foreach (var signal in message.Signals)
        {
            var call = $"TallelorCanSetSignal(data, {signal.StartBit}, {signal.BitLength}, {(signal.ByteOrder == ByteOrder.BigEndian ? "true" : "false")}, {(int)signal.ValueType}, {Literal(signal.Scale)}, {Literal(signal.Offset)}, {FormatName(signal.Name)});";
            if (signal.MuxRole == MuxRole.Multiplexor) writer.WriteLine($"        const int64_t mux = {call}");
            else if (signal.MuxRole == MuxRole.Multiplexed && message.Signals.Any(x => x.MuxRole == MuxRole.Multiplexor)) writer.WriteLine($"        if (mux == {signal.MuxGroup}) {call}");
            else writer.WriteLine($"        {call}");
        }
        writer.WriteLine("    }\n};\n}");
    }

    // The C++ twin of SetSignal; valueType uses the ValueType numbers (3 float, 4 double).
    const string CppSetSignal = @"#ifndef TALLELOR_CAN_SET_SIGNAL
#define TALLELOR_CAN_SET_SIGNAL
inline int64_t TallelorCanSetSignal(uint8_t* data, int startBit, int bitLength, bool motorola, int valueType, double scale, double offset, double value)
{
    double scaled = (value - offset) / scale;
    int64_t raw = (int64_t)std::llround(scaled);
    if (valueType == 3) { float f = (float)scaled; uint32_t u; std::memcpy(&u, &f, 4); raw = u; }
    if (valueType == 4) std::memcpy(&raw, &scaled, 8);
    int pos = startBit;
    for (int i = 0; i < bitLength; i++)
    {
        int bit = motorola ? bitLength - 1 - i : i;
        uint8_t mask = (uint8_t)(1u << (pos % 8));
        if ((raw >> bit) & 1) data[pos / 8] |= mask; else data[pos / 8] &= (uint8_t)~mask;
        pos = !motorola ? pos + 1 : (pos % 8 == 0 ? pos + 15 : pos - 1);
    }
    return raw;
}
#endif";

    /// <summary>
    /// Puts one physical value into a frame's data as DBC describes it: Intel (LittleEndian) start
    /// bits name the least significant bit and count upwards; Motorola (BigEndian) start bits name
    /// the most significant bit and go down through each byte, then on to the next byte's bit 7.
    /// Returns the raw value written (for signed signals, negative; the bits are two's complement).
    /// </summary>
    public static long SetSignal(byte[] data, uint startBit, uint bitLength, ByteOrder byteOrder, ValueType valueType, double scale, double offset, double value)
    {
        double scaled = (value - offset) / scale;
        long raw = valueType == ValueType.Float ? BitConverter.SingleToUInt32Bits((float)scaled)
            : valueType == ValueType.Double ? BitConverter.DoubleToInt64Bits(scaled)
            : (long)Math.Round(scaled);
        int pos = (int)startBit;
        for (int i = 0; i < bitLength; i++)
        {
            int bit = byteOrder == ByteOrder.BigEndian ? (int)bitLength - 1 - i : i;
            var mask = (byte)(1 << (pos % 8));
            if (((raw >> bit) & 1) != 0) data[pos / 8] |= mask; else data[pos / 8] &= (byte)~mask;
            pos = byteOrder == ByteOrder.LittleEndian ? pos + 1 : (pos % 8 == 0 ? pos + 15 : pos - 1);
        }
        return raw;
    }

    static string Literal(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// PascalCase as in StoryboardTools: "engine_speed" gives "EngineSpeed".
    /// </summary>
    static string FormatName(string input)
    {
        return string.Concat(input.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(x => char.ToUpper(x[0]) + x.Substring(1)));
    }
}

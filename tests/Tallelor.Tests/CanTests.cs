/*
 * Tests CAN support end to end through the command line: converting the DBC text below into a
 * calibration JSON, generating model classes from that calibration, and putting the calibration
 * into a package. WriteCalibration runs --GenerateCalibrationFromDBC in a new temp folder; the
 * other tests start from its output. The C# classes are generated, compiled in memory with Roslyn
 * and loaded once through a Lazy, and the theory uses them to pack known signal values and compare
 * the frame bytes. The package test reads the CAN part back from the .opv file with the install
 * engine and protobuf.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using ProtoBuf;
using Tallelor.Installer.Components;
using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Can;
using Tallelor.System;
using Tallelor.Utility;

namespace Tallelor.Tests;

/// <summary>
/// CAN jobs: DBC to calibration, calibration to model classes, calibration in packages.
/// </summary>
public class CanTests
{
    // Two nodes; an Intel message with a signed signal and a value table, an extended Motorola
    // message, and a multiplexed message.
    internal const string Dbc = @"VERSION """"

NS_ :
	CM_
	BA_DEF_
	VAL_

BS_:

BU_: Engine Dash

BO_ 100 EngineData: 8 Engine
 SG_ Engine_Speed : 0|16@1+ (0.125,0) [0|8191.875] ""rpm"" Dash
 SG_ CoolantTemp : 16|8@1- (1,-40) [-40|87] ""degC"" Dash
 SG_ Gear : 24|3@1+ (1,0) [0|7] """" Dash

BO_ 2364540160 EEC1: 8 Engine
 SG_ Torque : 7|16@0+ (0.5,-100) [-100|32667] ""Nm"" Dash,Engine
 SG_ Pressure : 23|12@0- (0.1,0) [-204.8|204.7] ""kPa"" Dash

BO_ 1280 DashStatus: 4 Dash
 SG_ Page M : 0|8@1+ (1,0) [0|255] """" Engine
 SG_ FuelLevel m0 : 8|8@1+ (0.5,0) [0|100] ""%"" Engine
 SG_ OilLevel m1 : 8|16@1+ (0.1,0) [0|100] ""%"" Engine

CM_ BU_ Engine ""Engine controller"";
CM_ BO_ 100 ""Engine state
on two lines"";
CM_ SG_ 100 Engine_Speed ""Crankshaft speed"";
BA_DEF_ BO_ ""GenMsgCycleTime"" INT 0 10000;
BA_DEF_ ""Baudrate"" INT 0 1000000;
BA_ ""Baudrate"" 500000;
BA_ ""GenMsgCycleTime"" BO_ 100 20;
BA_ ""GenSigStartValue"" SG_ 100 CoolantTemp 50;
VAL_ 100 Gear 0 ""Park"" 1 ""Reverse"" 2 ""Neutral"" 3 ""Drive"" ;
";

    /// <summary>
    /// Writes the DBC beside the output and converts it; the command's output becomes the failure
    /// message if no calibration file appears.
    /// </summary>
    static string WriteCalibration(string folder)
    {
        File.WriteAllText(Path.Combine(folder, "Vehicle.dbc"), Dbc);
        var (_, output) = Cli.Run(folder, "--GenerateCalibrationFromDBC", "Vehicle.dbc", "Vehicle.0.cancalibration.json");
        var path = Path.Combine(folder, "Vehicle.0.cancalibration.json");
        Assert.True(File.Exists(path), output);
        return path;
    }

    [Fact]
    public void DbcBecomesCalibrationJson()
    {
        var calibration = JsonUtility.Deserialize<CanClientCalibration>(File.ReadAllText(WriteCalibration(Cli.TempFolder())));

        Assert.Equal(new[] { "Engine", "Dash" }, calibration.Nodes.Select(x => x.Name));
        Assert.Equal("Engine controller", calibration.Nodes[0].Comment);
        Assert.Equal(CanBaudRate.Baud500kb, calibration.BaudRate);

        var engine = calibration.Messages.Single(x => x.Name == "EngineData");
        // Node ids start at 1 in DBC order, so the transmitter Engine is 1; CycleTime 20 comes
        // from GenMsgCycleTime and the two-line comment keeps its newline.
        Assert.Equal((100u, MessageType.RawStandardFrame, 20u, 1, "Engine state\non two lines"), (engine.Id, engine.MessageType, engine.CycleTime, engine.TransmitterNodeId, engine.Comment));
        var (speed, temp, gear) = (engine.Signals[0], engine.Signals[1], engine.Signals[2]);
        Assert.Equal((0u, 16u, ByteOrder.LittleEndian, Tallelor.Services.Can.ValueType.Unsigned, 0.125, "rpm", "Crankshaft speed"), (speed.StartBit, speed.BitLength, speed.ByteOrder, speed.ValueType, speed.Scale, speed.Unit, speed.Comment));
        Assert.Equal(new[] { 2 }, speed.ReceiverNodeIds);
        // DefaultValue is the raw GenSigStartValue put through scale and offset: 50 * 1 + (-40) =
        // 10.
        Assert.Equal((Tallelor.Services.Can.ValueType.Signed, -40.0, -40.0, 10.0), (temp.ValueType, temp.Offset, temp.Minimum, temp.DefaultValue));
        Assert.Equal((Tallelor.Services.Can.ValueType.Enum, "Drive"), (gear.ValueType, gear.Values[3]));

        // Bit 31 of the DBC id marks an extended frame; the calibration keeps the 29-bit id.
        var eec1 = calibration.Messages.Single(x => x.Name == "EEC1");
        // 2364540160 is 0x8CF00500; with bit 31 (0x80000000) cleared this leaves 0x0CF00500.
        Assert.Equal((0x0CF00500u, MessageType.RawExtendedFrame), (eec1.Id, eec1.MessageType));
        Assert.Equal((7u, ByteOrder.BigEndian, Tallelor.Services.Can.ValueType.Unsigned), (eec1.Signals[0].StartBit, eec1.Signals[0].ByteOrder, eec1.Signals[0].ValueType));
        // The receivers "Dash,Engine" map in the order listed to node ids 2 and 1.
        Assert.Equal(new[] { 2, 1 }, eec1.Signals[0].ReceiverNodeIds);
        Assert.Equal((23u, 12u, ByteOrder.BigEndian, Tallelor.Services.Can.ValueType.Signed), (eec1.Signals[1].StartBit, eec1.Signals[1].BitLength, eec1.Signals[1].ByteOrder, eec1.Signals[1].ValueType));

        var dash = calibration.Messages.Single(x => x.Name == "DashStatus").Signals;
        // "M" marks the multiplexor and "m0" and "m1" mark multiplexed signals with their group
        // numbers.
        Assert.Equal(new[] { (MuxRole.Multiplexor, 0u), (MuxRole.Multiplexed, 0u), (MuxRole.Multiplexed, 1u) }, dash.Select(x => (x.MuxRole, x.MuxGroup)));
    }

    /// <summary>
    /// Built once and shared by the tests that use it: generates C# classes from a fresh
    /// calibration and compiles them against all platform assemblies and the assembly that defines
    /// CanMessageData.
    /// </summary>
    static readonly Lazy<Assembly> GeneratedClasses = new(() =>
    {
        var folder = Cli.TempFolder();
        var calibration = WriteCalibration(folder);
        Cli.Run(folder, "--GenerateCANClasses", calibration, "cs", "MyApp.Can", "ViewModelBase", "Dotnet");

        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
            .Append(typeof(CanMessageData).Assembly.Location).Distinct().Select(x => MetadataReference.CreateFromFile(x));
        var compilation = CSharpCompilation.Create("CanClasses", Directory.GetFiles(Path.Combine(folder, "cs")).Select(x => CSharpSyntaxTree.ParseText(File.ReadAllText(x))),
            references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        using var image = new MemoryStream();
        var result = compilation.Emit(image);
        // Any compile error fails the test and lists every diagnostic.
        Assert.True(result.Success, string.Join("\n", result.Diagnostics));
        return Assembly.Load(image.ToArray());
    });

    [Fact]
    public void CalibrationBecomesOneClassOrHeaderPerMessage()
    {
        var folder = Cli.TempFolder();
        var calibration = WriteCalibration(folder);
        Cli.Run(folder, "--GenerateCANClasses", calibration, "cpp", "MyApp.Can", "", "Cpp");

        // The C++ run writes one header per message, and the sorted file names are compared.
        Assert.Equal(new[] { "DashStatus.h", "EEC1.h", "EngineData.h" }, Directory.GetFiles(Path.Combine(folder, "cpp")).Select(Path.GetFileName).Order());
        Assert.Contains("struct EngineData", File.ReadAllText(Path.Combine(folder, "cpp", "EngineData.h")));
        // The generated C# types that implement IHasCanData are exactly the three messages.
        Assert.Equal(new[] { "DashStatus", "EEC1", "EngineData" }, GeneratedClasses.Value.GetTypes().Where(x => typeof(IHasCanData).IsAssignableFrom(x)).Select(x => x.Name).Order());
    }

    // Intel with a signed signal; Motorola with a signed 12-bit signal and an extended id; a
    // multiplexed signal is packed only while the multiplexor holds its group.
    [Theory]
    [InlineData("EngineData", "EngineSpeed=1000 CoolantTemp=-50 Gear=3", 0x64u, "40-1F-F6-03-00-00-00-00")]
    [InlineData("EEC1", "Torque=412.5 Pressure=-0.3", 0x8CF00500u, "04-01-FF-D0-00-00-00-00")]
    [InlineData("DashStatus", "Page=0 FuelLevel=50 OilLevel=12.3", 0x500u, "00-64-00-00")]
    [InlineData("DashStatus", "Page=1 FuelLevel=50 OilLevel=12.3", 0x500u, "01-7B-00-00")]
    public void GeneratedClassesPackSignalsAsTheDbcSays(string message, string values, uint id, string data)
    {
        var type = GeneratedClasses.Value.GetType("MyApp.Can." + message);
        var model = Activator.CreateInstance(type);
        // Each "Name=value" pair is set as a double property, parsed with the invariant culture so
        // that "412.5" reads the same in every locale.
        foreach (var pair in values.Split(' ').Select(x => x.Split('=')))
            type.GetProperty(pair[0]).SetValue(model, double.Parse(pair[1], CultureInfo.InvariantCulture));

        var frame = ((IHasCanData)model).CreateCanMessageData();

        // Worked check for EngineData: 1000 / 0.125 = 8000 = 0x1F40, which is 40-1F in Intel
        // order; -50 - (-40) = -10 gives F6; Gear 3 gives 03. For EEC1, (412.5 + 100) / 0.5 = 1025
        // = 04-01, and -0.3 / 0.1 = -3 is 12-bit FFD, packed as FF then D0. The extended frame id
        // is expected with bit 31 set.
        Assert.Equal((id, data), (frame.Id, BitConverter.ToString(frame.Data)));
    }

    [Fact]
    public void PackageCarriesTheCanCalibration()
    {
        // Creates an application whose settings map port 0 to the calibration file that
        // WriteCalibration writes into the same folder.
        var folder = PackageTests.CreateApplication(",\"canCalibrationFiles\":{\"0\":\"Vehicle.0.cancalibration.json\"}");
        WriteCalibration(folder);

        var (_, output) = Cli.Run(null, "--Package", folder);

        // The packaging report must list a Can entry with its size in bytes.
        Assert.Matches(@"\nCan +\d+b", output);
        using var stream = File.OpenRead(Path.Combine(folder, "pkg", "MyApp.opv"));
        var part = new MemoryStream();
        InstallEngineBase.GetInstallEngine(stream).ExtractPackage(CanInstallerComponent.CanComponentType, part);
        part.Position = 0;
        // The extracted CAN part is protobuf, and port 0 keeps the DBC's baud rate and its
        // messages in DBC order.
        var port = Serializer.Deserialize<CanApplicationCalibration>(part).CanPortConfigurations[0];
        Assert.Equal(CanBaudRate.Baud500kb, port.CommunicationConfiguration.CanBaudRate);
        Assert.Equal(new[] { "EngineData", "EEC1", "DashStatus" }, port.MessageConfiguration.Messages.Select(x => x.Name));
    }
}

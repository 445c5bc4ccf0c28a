/*
 * Drives each CAN setup job of the desktop app on a fresh package: building a calibration from a
 * DBC file, picking an existing calibration, editing nodes and signals, removing the
 * configuration, and opening a calibration that cannot be read. Each test opens the app with
 * ShowApp, creates a package with NewPackage and takes CanSetups[0], the editor for port 0. Most
 * tests then save, call PromptSave and reopen the package, and read the editor again from the
 * reopened package, so each check covers what reached disk. Node removal asks for confirmation, so
 * those tests accept the dialog and then wait until the list shrinks.
 */
using Avalonia.Headless.XUnit;
using Tallelor.CustomerTools;
using Tallelor.CustomerTools.Views;
using Tallelor.Services.Can;
using Tallelor.Utility;
using static Tallelor.Tests.PackageEditorTests;

namespace Tallelor.Tests;

/// <summary>
/// Customer Tools CAN jobs on an open package, through the CanSetupViewModel its PackageViewModel makes for port 0.
/// </summary>
public class CanSetupTests
{
    [AvaloniaFact]
    public async Task CreateFromDbcListsNodesAndMessages()
    {
        var main = ShowApp();
        // The command line the app runs, here the built one inside the device stand-in.
        var commandLine = main.GetCommandLinePath();
        Directory.CreateDirectory(Path.GetDirectoryName(commandLine));
        File.WriteAllText(commandLine, $"#!/bin/sh\nexec '{Cli.DeviceRun}' '{Cli.ExePath}' \"$@\"\n");
        var folder = Cli.TempFolder();
        NewPackage(main, "Truck", folder: folder);
        File.WriteAllText(Path.Combine(folder, "Vehicle.dbc"), CanTests.Dbc);
        var can = main.SelectedPackage.CanSetups[0];

        // The returned task is discarded; the test polls until the nodes appear instead, with a
        // limit of 120 passed to Until.
        _ = can.CreateFromDBC(Path.Combine(folder, "Vehicle.dbc"));
        await Until(() => can.Nodes.Count > 0, 120);

        // The calibration is named after the package and the port ("Truck" and 0) and is stored
        // relative to the package folder, which the next line checks on disk.
        Assert.Equal("Truck.0.cancalibration.json", can.CalibrationPath);
        Assert.True(File.Exists(Path.Combine(folder, "Truck.0.cancalibration.json")));
        Assert.Equal(new[] { "Engine", "Dash" }, can.Nodes.Select(x => x.Name));
        Assert.Equal(new[] { "EngineData", "DashStatus", "EEC1" }, can.Messages.Select(x => x.Name));
        // The baud rate comes from the DBC's Baudrate attribute of 500000.
        Assert.Equal(CanBaudRate.Baud500kb, can.BaudRate);
    }

    [AvaloniaFact]
    public void PickCalibrationThenChooseInterfaceAndBaudRate()
    {
        var main = ShowApp();
        var folder = Cli.TempFolder();
        var path = NewPackage(main, "Pick", folder: folder);
        var calibration = new CanClientCalibration();
        calibration.Nodes.Add(new NodeDefinition { Id = 4, Name = "Pump" });
        Directory.CreateDirectory(Path.Combine(folder, "can"));
        // The calibration sits in a subfolder, so the test can check that the stored path keeps
        // that relative part.
        File.WriteAllText(Path.Combine(folder, "can", "pump.cancalibration.json"), JsonUtility.Serialize(calibration));
        var can = main.SelectedPackage.CanSetups[0];

        can.SetConfiguration(Path.Combine(folder, "can", "pump.cancalibration.json"));
        can.CanInterface = CanInterface.SocketCan;
        can.BaudRate = CanBaudRate.Baud1mb;
        main.SavePackage();
        main.PromptSave();
        // Reopening reads everything back from disk, so the editor fetched below holds only what
        // was saved.
        main.OpenProject(path);

        can = main.SelectedPackage.CanSetups[0];
        Assert.Equal(Path.Combine("can", "pump.cancalibration.json"), can.CalibrationPath);
        Assert.Equal("Pump", Assert.Single(can.Nodes).Name);
        // With SocketCan on port 0 the test expects the calibration's port to read "can0".
        Assert.Equal((CanInterface.SocketCan, CanBaudRate.Baud1mb, "can0"), (can.CanInterface, can.BaudRate, can.CanClientCalibration.CanPort));
    }

    [AvaloniaFact]
    public async Task EditNodesAndMessagesThenSaveAndReopen()
    {
        var main = ShowApp();
        var path = NewPackage(main, "Edit");
        var can = main.SelectedPackage.CanSetups[0];

        // The first tab (nodes) is the default, so both adds create nodes.
        can.AddItem();
        can.AddItem();
        can.Nodes[0].Name = "Engine";
        can.SelectedNode = can.Nodes[1];
        can.RemoveItem();
        // Removal waits for confirmation; accepting the dialog lets the removal finish
        // asynchronously, hence the wait on the next line.
        main.Dialog.AcceptMessage();
        await Until(() => can.Nodes.Count == 1);

        // On tab 1 AddItem adds a message instead of a node.
        can.SelectedTab = 1;
        can.AddItem();
        can.SelectedMessage = can.Messages[0];
        var message = can.SelectedMessage;
        message.Name = "Status";
        // The property sets that follow act on the message view model after a signal has been
        // added; the checks after reopening find them on that signal.
        message.AddSignal();
        (message.StartBit, message.BitLength, message.ByteOrder, message.Scale, message.Unit) = (8, 4, Tallelor.System.ByteOrder.BigEndian, 0.5, "bar");
        (message.ValueType, message.Values, message.Receivers) = (Tallelor.Services.Can.ValueType.Enum, "0=Off\n1=On", "1");
        (message.MuxRole, message.MuxGroup) = (MuxRole.Multiplexed, 2);
        main.SavePackage();
        // Saving writes the calibration file and references it by name from the package file.
        Assert.Contains("Edit.0.cancalibration.json", File.ReadAllText(path));
        main.PromptSave();
        main.OpenProject(path);

        can = main.SelectedPackage.CanSetups[0];
        Assert.Equal("Engine", Assert.Single(can.Nodes).Name);
        var signal = Assert.Single(Assert.Single(can.Messages).MessageDefinition.Signals);
        Assert.Equal((8u, 4u, Tallelor.System.ByteOrder.BigEndian, 0.5, "bar"), (signal.StartBit, signal.BitLength, signal.ByteOrder, signal.Scale, signal.Unit));
        // "0=Off\n1=On" is parsed into a value table, so Values[1] is "On", and the receiver text
        // "1" becomes the single node id 1.
        Assert.Equal(("On", 1, MuxRole.Multiplexed, 2u), (signal.Values[1], signal.ReceiverNodeIds.Single(), signal.MuxRole, signal.MuxGroup));
    }

    [AvaloniaFact]
    public void RemoveConfigurationLeavesThePortWithNoneAndTheEditorUsable()
    {
        var main = ShowApp();
        var path = NewPackage(main, "Drop");
        var can = main.SelectedPackage.CanSetups[0];
        can.AddItem();
        main.SavePackage();
        // Adding a node and saving is enough to create the calibration under the default name.
        Assert.Equal("Drop.0.cancalibration.json", can.CalibrationPath);

        can.RemoveConfiguration();
        Assert.Null(can.CalibrationPath);
        Assert.Empty(can.Nodes);
        // Removing the configuration also resets the interface to NoUsed.
        Assert.Equal(CanInterface.NoUsed, can.CanInterface);
        main.SavePackage();
        // After the removal the saved package no longer mentions any calibration file.
        Assert.DoesNotContain("cancalibration", File.ReadAllText(path));

        // The editor still accepts new nodes, which go into a fresh CanClientCalibration.
        can.AddItem();
        Assert.Single(can.CanClientCalibration.Nodes);
    }

    [AvaloniaFact]
    public async Task AfterARemoveTheNodeThatANextRemoveTakesIsShownSelected()
    {
        var main = ShowApp();
        NewPackage(main, "Nodes");
        var can = main.SelectedPackage.CanSetups[0];
        can.AddItem();
        can.AddItem();
        // Selecting the last of two nodes means the remaining node is at index 0 after the
        // removal.
        can.SelectedNode = can.Nodes[1];

        can.RemoveItem();
        main.Dialog.AcceptMessage();
        await Until(() => can.Nodes.Count == 1);
        Assert.Same(can.Nodes[0], can.SelectedNode);
        // The surviving node is both the SelectedNode and flagged IsSelected, so the list shows it
        // highlighted.
        Assert.True(can.Nodes[0].IsSelected);
    }

    [AvaloniaFact]
    public void ACalibrationThatCannotBeReadIsShownAsAnErrorAndNotOverwritten()
    {
        var main = ShowApp();
        var folder = Cli.TempFolder();
        var path = NewPackage(main, "Broken", folder: folder);
        main.SelectedPackage.CanSetups[0].AddItem();
        main.SavePackage();
        var calibration = Path.Combine(folder, "Broken.0.cancalibration.json");
        // The file is replaced with invalid JSON after the first save, so the reopen below cannot
        // parse it.
        File.WriteAllText(calibration, "{ not json");
        main.PromptSave();

        main.OpenProject(path);
        // The parse failure shows a dialog, and the port opens with no nodes.
        Assert.True(main.Dialog.DialogVisible);
        Assert.Empty(main.SelectedPackage.CanSetups[0].Nodes);
        main.Dialog.AcceptMessage();
        main.SavePackage();
        // Saving after the error leaves the unreadable file as it was, byte for byte.
        Assert.Equal("{ not json", File.ReadAllText(calibration));
    }
}

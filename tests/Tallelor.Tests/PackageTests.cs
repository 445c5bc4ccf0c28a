/*
 * Runs the built program's command-line jobs (--Package, --PrintManifest, --Verify, hardware
 * queries and Storyboard class generation) against an application written by CreateApplication. It
 * also opens the resulting .opv files directly through InstallEngineBase to check pass keys and
 * header damage. MarkerEngine and CancelAt plug into engine selection and progress reporting to
 * cover family-specific engines and cancellation. Each test gets its own temporary folder, while
 * the PlatformSupport tree beside the test binaries is rewritten on every call and shared by all
 * tests.
 */
using System.Diagnostics;
using Tallelor.Installer;
using Tallelor.Installer.Components;
using Tallelor.Installer.InstallEngine;
using Tallelor.Services.Install;
using Tallelor.System;

namespace Tallelor.Tests;

/// <summary>
/// Packaging, manifest, verify and hardware identity jobs, run through the built program.
/// </summary>
public class PackageTests
{
    /// <summary>
    /// Writes an Ubuntu64 application and its PackageInfo.json into a new folder, and a
    /// PlatformSupport tree beside the program under test, as the README tells a user to.
    /// </summary>
    public static string CreateApplication(string extraJson = "")
    {
        // The CommandLine support file is rewritten on each call at one shared location beside the
        // test binaries.
        var commandLineSupport = Path.Combine(AppContext.BaseDirectory, "PlatformSupport", "Ubuntu64_TargetSupport", "CommandLine");
        Directory.CreateDirectory(commandLineSupport);
        File.WriteAllText(Path.Combine(commandLineSupport, "Tallelor.CommandLine"), "target command line");

        var folder = Cli.TempFolder();
        Directory.CreateDirectory(Path.Combine(folder, "out"));
        File.WriteAllText(Path.Combine(folder, "out", "MyApp"), "application");
        // extraJson is inserted just before the closing brace, so it has to begin with a comma.
        // The package contents come from out, and the result is pkg/MyApp.opv.
        File.WriteAllText(Path.Combine(folder, "MyApp.PackageInfo.json"), "{\"packageType\":\"opvEncrypted\",\"platformFamily\":\"Ubuntu64\",\"platformQualifier\":\"Desktop\"," +
            "\"applicationType\":\"Dotnet\",\"packageName\":\"MyApp\",\"execCommand\":\"MyApp\",\"packageApplicationFolder\":\"out\",\"packageOutputDirectory\":\"pkg\"," +
            "\"applicationVersion\":\"1.2.3\",\"applicationId\":\"7b9d5f0c-2a8e-4a55-9d61-0c6f5d2d1b11\"" + extraJson + "}");
        return folder;
    }

    [Fact]
    public void PackageInFolderModeWritesOpvAndPrintsItsManifest()
    {
        var folder = CreateApplication();

        // Only the folder is passed here. The pass-key test instead passes a working folder, the
        // folder and the PackageInfo file name.
        var (_, output) = Cli.Run(null, "--Package", folder);

        var package = Path.Combine(folder, "pkg", "MyApp.opv");
        // The program's output doubles as the failure message.
        Assert.True(File.Exists(package), output);
        Assert.Contains("Signature Is Valid:    True", output);
        Assert.Contains("Application ", output);

        var (_, manifest) = Cli.Run(null, "--PrintManifest", package);
        Assert.Contains("ApplicationID:         7b9d5f0c-2a8e-4a55-9d61-0c6f5d2d1b11", manifest);
        Assert.Contains("Platform Family:       Ubuntu64", manifest);
        Assert.Contains("CommandLine", manifest);
    }

    [Fact]
    public void ManifestOfAReadOnlyPackageIsPrinted()
    {
        var folder = CreateApplication();
        Cli.Run(null, "--Package", folder);
        var package = Path.Combine(folder, "pkg", "MyApp.opv");
        // Immutable: not even root may open it for writing.
        Process.Start("chattr", ["+i", package]).WaitForExit();
        try
        {
            Assert.Contains("ApplicationID:         7b9d5f0c-2a8e-4a55-9d61-0c6f5d2d1b11", Cli.Run(null, "--PrintManifest", package).Output);
        }
        finally
        {
            Process.Start("chattr", ["-i", package]).WaitForExit();
        }
    }

    [Fact]
    public void ProtectedPackageTakesOnlyItsPassKey()
    {
        var folder = CreateApplication(",\"securityMode\":\"PassKeyOnInstall\",\"securityPassKey\":\"open sesame\"");
        Cli.Run(folder, "--Package", folder, "MyApp.PackageInfo.json");

        using var stream = File.OpenRead(Path.Combine(folder, "pkg", "MyApp.opv"));
        var engine = InstallEngineBase.GetInstallEngine(stream);

        Assert.Equal(InstallResult.Success, engine.ValidatePackages("open sesame"));
        Assert.Equal(InstallResult.PassKeyIncorrect, engine.ValidatePackages("wrong"));
        // A null pass key is rejected just like a wrong one.
        Assert.Equal(InstallResult.PassKeyIncorrect, engine.ValidatePackages(null));
    }

    [Fact]
    public void PackageWithADamagedHeaderIsRefused()
    {
        var folder = CreateApplication();
        Cli.Run(null, "--Package", folder);
        var package = File.ReadAllBytes(Path.Combine(folder, "pkg", "MyApp.opv"));
        // The qualifier "Desktop" in the header becomes "Desktoq", as a damaged copy might.
        var qualifier = package.AsSpan(4, BitConverter.ToInt32(package, 0)).IndexOf("Desktop"u8) + 4;
        package[qualifier + 6] = (byte)'q';

        using var stream = new MemoryStream(package);
        var engine = InstallEngineBase.GetInstallEngine(stream);

        // Changing a single header byte is enough to invalidate the signature. ValidatePackages
        // then refuses the file as invalid.
        Assert.False(engine.PackageContents.IsSignatureValid);
        Assert.Equal(InstallResult.InvalidFile, engine.ValidatePackages());
    }

    [Fact]
    public void PackageInfoWithoutOutputFolderHasNoRelativeOutputPath()
    {
        var folder = CreateApplication();
        var file = Path.Combine(folder, "MyApp.PackageInfo.json");
        // Removing the key leaves the output directory unset. Both path getters then return an
        // empty string, not null.
        File.WriteAllText(file, File.ReadAllText(file).Replace(",\"packageOutputDirectory\":\"pkg\"", ""));

        var info = PackageInformation.LoadPackageInformation(file);

        Assert.Equal("", info.GetOutputFullPath());
        Assert.Equal("", info.GetOutputRelativePath());
    }

    [Fact]
    public void PackageWithStoryboardInfoButNoDotNetInfoIsWritten()
    {
        // The storyboardInfo object is empty and no dotnet info is given at all.
        var folder = CreateApplication(",\"storyboardInfo\":{}");

        var (_, output) = Cli.Run(null, "--Package", folder);

        Assert.True(File.Exists(Path.Combine(folder, "pkg", "MyApp.opv")), output);
    }

    /// <summary>An install engine of one platform family, which packs only the begin and end markers.</summary>
    [PlatformFamily(PlatformFamily.RaspberryPiOS32)]
    public class MarkerEngine(PackageHeader header) : InstallEngineBase(header)
    {
        /// <summary>
        /// Whatever components were unpacked are discarded, and only the begin and end markers are
        /// kept.
        /// </summary>
        internal override void LoadComponents(PackageHeader packedComponentData, List<InstallEngineComponent> components)
        {
            components.Clear();
            components.Add(new BeginInstallEngineComponent());
            components.Add(new EndInstallEngineComponent());
        }
    }

    [Fact]
    public void AnEngineForTheFamilyIsChosenOverTheGeneralOne()
    {
        var info = PackageInformation.LoadPackageInformation(Path.Combine(CreateApplication(), "MyApp.PackageInfo.json"));
        // The family is changed in memory only, after the file has been loaded.
        info.PlatformFamily = PlatformFamily.RaspberryPiOS32;

        // For RaspberryPiOS32, GetPackagingEngine returns this test's MarkerEngine, which carries
        // that family in its attribute.
        Assert.IsType<MarkerEngine>(InstallEngineBase.GetPackagingEngine(info));
    }

    class CancelAt(string message, Action cancel) : IProgress<PackageProgressInfo>
    {
        /// <summary>
        /// Only an exact message match triggers cancellation, including leading spaces. Every other
        /// report is ignored.
        /// </summary>
        public void Report(PackageProgressInfo value) { if (value.Message == message) cancel(); }
    }

    [Fact]
    public void PackagingCancelledWhileEncryptingLeavesNoPackage()
    {
        var info = PackageInformation.LoadPackageInformation(Path.Combine(CreateApplication(), "MyApp.PackageInfo.json"));
        var engine = new MarkerEngine(info);

        // Cancelling at "  Finished End Install" must produce the "Process Cancelled" result and
        // leave no file at the output path.
        var result = engine.CreateInstallPackage(null, new CancelAt("  Finished End Install", engine.Cancel));

        Assert.Equal("Process Cancelled", result);
        Assert.False(File.Exists(info.GetOutputFullPath()));
    }

    [Fact]
    public void VerifyReportsAnUnpreparedFactoryFolder()
    {
        var (_, output) = Cli.Run(null, "--Verify");

        // The factory folder is not prepared on this machine, so verification reports it as not
        // valid.
        Assert.Contains("Platform Folder /usr/local/Tallelor/factory is Not Valid", output);
    }

    [Fact]
    public void HardwareIdentityOnUbuntu64()
    {
        Assert.Contains("HardwareModel:Not Supported Hardware Model", Cli.Run(null, "--GetHardwareModel").Output);
        Assert.Contains("HardwareSerialNumber:Not Supported Serial Number", Cli.Run(null, "--GetHardwareSerialNumber").Output);
    }

    [Fact]
    public void StoryboardEventsBecomePartialClasses()
    {
        var folder = Cli.TempFolder();
        var events = Path.Combine(folder, "CustomEvents.evt");
        // One event has a format and one has none. Only a single generated file is expected, so
        // the event without a format yields no class.
        File.WriteAllText(events, "<events><event name=\"engine_status\" type=\"0x20\" format=\"4s1 rpm 1u4 flags 1s0 label\"/><event name=\"ignored\" type=\"0x10\"/></events>");

        Cli.Run(null, "--GenerateStoryboardClasses", events, Path.Combine(folder, "Generated"), "MyApp.Events");

        var files = Directory.GetFiles(Path.Combine(folder, "Generated"));
        var source = File.ReadAllText(Assert.Single(files));
        Assert.Contains("namespace MyApp.Events;", source);
        // The snake_case name engine_status becomes the PascalCase class EngineStatus.
        Assert.Contains("partial class EngineStatus : StoryboardViewModel", source);
        // The expected types follow the format fields: rpm as Int32, flags as Byte[] and label as
        // string.
        Assert.Contains("public Int32 Rpm", source);
        Assert.Contains("public Byte[] Flags", source);
        Assert.Contains("public string Label", source);
    }
}

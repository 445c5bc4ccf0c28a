namespace Tallelor.System;

/// <summary>
/// One bundled third-party package, filled from the embedded license JSON.
/// </summary>
public class LicenseInfo
{
    public string PackageName { get; set; }
    public string PackageVersion { get; set; }
    public string LicenseUrl { get; set; }
    public string LicenseType { get; set; }
    public string Copyright { get; set; }
}

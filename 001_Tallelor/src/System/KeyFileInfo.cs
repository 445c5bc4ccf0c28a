using Tallelor.Utility;

namespace Tallelor.System;

/// <summary>
///     This class provides information about a X.509 Key Pair.
/// </summary>
public class KeyFileInfo
{
    /// <summary>
    /// Derived, not stored: the public key is always expected beside the private key, with ".pub"
    /// appended to its path.
    /// </summary>
    public string PublicKeyPath => PrivateKeyPath + ".pub";

    public string ConfigPath { get; init; }
    public string Name { get; init; }
    public string PrivateKeyPath { get; init; }
}

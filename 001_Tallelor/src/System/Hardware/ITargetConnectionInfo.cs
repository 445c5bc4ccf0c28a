/*
 * Extends IConnectionInfo with the target's platform family and qualifier.
 */
using System;


namespace Tallelor.System.Hardware
{

    public interface ITargetConnectionInfo : IConnectionInfo
    {
        PlatformFamily PlatformFamily { get; set; }
        String PlatformQualifier { get; set; }
    }
}

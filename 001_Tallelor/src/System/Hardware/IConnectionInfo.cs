/*
 * Connection settings as read-write strings: host, user and private key file.
 */
using System;

namespace Tallelor.System.Hardware
{

    public interface IConnectionInfo
    {
        String HostName { get; set; }
        String UserName { get; set; }
        String PrivateKeyFile { get; set; }
    }
}

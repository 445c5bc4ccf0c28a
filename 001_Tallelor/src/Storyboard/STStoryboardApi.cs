/*
 * Declares the native gre_io entry points for the Linux build, used as the type argument of
 * STStoryboardInterop; handles and buffers cross as native-sized integers.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Tallelor.Storyboard;

[ExcludeFromCodeCoverage]
internal class STStoryboardApi : IStoryboardIO
{
    /// <summary>
    /// Resolved relative to the application, so the shared object must ship under TallelorLib next to
    /// the binaries.
    /// </summary>
    private const string NativeLibraryName = "TallelorLib/Tallelor.Storyboard.Linux.ST.so";

    /// <summary>
    /// String arguments use default DllImport marshaling, which on Linux passes them as
    /// NUL-terminated UTF-8.
    /// </summary>
    [DllImport(NativeLibraryName)]
    public static extern nint gre_io_open(string name, int flag);

    [DllImport(NativeLibraryName)]
    public static extern void gre_io_close(nint handle);

    [DllImport(NativeLibraryName)]
    public static extern int gre_io_send(nint handle, nint buffer);

    /// <summary>
    /// The buffer argument is the address of a caller variable, so callers need an unsafe context.
    /// </summary>
    [DllImport(NativeLibraryName)]
    public static extern unsafe int gre_io_receive(nint handle, nint* buffer);

    /// <summary>
    /// event_nbytes carries the payload length, because a byte array reaches native code as a bare
    /// pointer.
    /// </summary>
    [DllImport(NativeLibraryName)]
    public static extern nint gre_io_serialize(nint buffer, string event_addr, string event_name, string event_format, byte[] event_data,
        int event_nbytes);

    [DllImport(NativeLibraryName)]
    public static extern int gre_io_unserialize(nint buffer, ref nint event_addr, ref nint event_name, ref nint event_format, ref nint event_data);

    [DllImport(NativeLibraryName)]
    public static extern void gre_io_free_buffer(nint buffer);
}

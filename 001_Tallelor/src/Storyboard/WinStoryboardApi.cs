/*
 * Declares the same native gre_io entry points for the Windows build, used as the type argument of
 * WinStoryboardInterop; handles and buffers cross as IntPtr.
 */
using System;
using System.Runtime.InteropServices;

namespace Tallelor.Storyboard;

internal class WinStoryboardApi : IStoryboardIO
{
    /// <summary>
    /// Loaded from TallelorLib relative to the application, so the DLL must be deployed there.
    /// </summary>
    private const string NativeLibraryName = "TallelorLib/Tallelor.Storyboard.Windows.dll";

    /// <summary>
    /// Strings use default ANSI marshaling, which on Windows converts through the system code page
    /// rather than UTF-8.
    /// </summary>
    [DllImport(NativeLibraryName)]
    public static extern IntPtr gre_io_open(string name, int flag);

    [DllImport(NativeLibraryName)]
    public static extern void gre_io_close(IntPtr handle);

    [DllImport(NativeLibraryName)]
    public static extern int gre_io_send(IntPtr handle, IntPtr buffer);

    /// <summary>
    /// The buffer argument is the address of a caller variable, so callers need an unsafe context.
    /// </summary>
    [DllImport(NativeLibraryName)]
    public static extern unsafe int gre_io_receive(IntPtr handle, IntPtr* buffer);

    [DllImport(NativeLibraryName)]
    public static extern IntPtr gre_io_serialize(IntPtr buffer, string event_addr, string event_name, string event_format, byte[] event_data,
        int event_nbytes);

    [DllImport(NativeLibraryName)]
    public static extern int gre_io_unserialize(IntPtr buffer, ref IntPtr event_addr, ref IntPtr event_name, ref IntPtr event_format, ref IntPtr event_data);

    [DllImport(NativeLibraryName)]
    public static extern void gre_io_free_buffer(IntPtr buffer);
}

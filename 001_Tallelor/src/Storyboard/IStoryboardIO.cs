/*
 * Declares the native channel I/O calls as static abstract interface members, so an implementing
 * type supplies them and generic code reaches them through a type parameter. ChannelData records
 * one opened channel's name, native handle, type and destroyed flag. Handles and buffers are
 * passed as raw nint pointers.
 */
namespace Tallelor.Storyboard
{
    internal struct ChannelData
    {
        public string name;
        public nint handle;
        public int type;
        public bool destroyed;
    }

    internal interface IStoryboardIO
    {
        static abstract nint gre_io_open(string name, int flag);

        static abstract void gre_io_close(nint handle);

        static abstract int gre_io_send(nint handle, nint buffer);

        /// <summary>
        /// Marked unsafe because the received buffer pointer is written back through the nint*
        /// argument.
        /// </summary>
        static abstract unsafe int gre_io_receive(nint handle, nint* buffer);

        static abstract nint gre_io_serialize(nint buffer, string event_addr,
                                              string event_name, string event_format,
                                              byte[] event_data, int event_nbytes);

        static abstract int gre_io_unserialize(nint buffer,
                                               ref nint event_addr,
                                               ref nint event_name,
                                               ref nint event_format,
                                               ref nint event_data);

        static abstract void gre_io_free_buffer(nint buffer);
    }
}

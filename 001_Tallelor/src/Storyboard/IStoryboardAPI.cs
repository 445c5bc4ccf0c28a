using System.Runtime.InteropServices;

namespace Tallelor.Storyboard;

/// <summary>
/// Channel based messaging with the GUI engine; the ints returned by the create calls are the
/// ids passed to SendEvent, ReceiveEvent and DestroyChannel.
/// </summary>
public interface IStoryboardAPI
{
    /// <summary>
    /// Creates a GRE inbound channel with given name to recieve StoryboardMessage.
    /// Created channel will be soft mounted on target platform using service’s tcp port and given channel name.
    /// </summary>
    /// <param name="channelName">Name of the channel to create.</param>
    int CreateInboundChannel(string channelName);

    /// <summary>
    /// Creates a GRE outbound channel with given name to send StoryboardMessage.
    /// </summary>
    /// <param name="channelName">Name of the channel to create. Usually adas.</param>
    int CreateOutboundChannel(string channelName);

    /// <summary>
    /// This function tries to send given StoryboardMessage via given outbound channel. When channel is not initialized yet, internal repeat timer will try to initialize the channel until send is success.
    /// </summary>
    int SendEvent(int id, StoryboardMessage message);

    /// <summary>
    /// Receives a StoryboardMessage from specified channelID.
    /// If no event is received in timeout -> wait for timeoutms msec to event. Use noWait to poll
    /// Receive thread is created for each created channel.
    /// Creates new StoryboardMessage into ObjectPool and posts it through Service Message queue.
    /// Buffer will be automatically freed.
    /// </summary>
    /// <param name="id">Channel ID</param>
    /// <param name="timeoutInMs">Receive timeout in milliseconds</param>
    StoryboardMessage ReceiveEvent(int id, int timeoutInMs = 5000);

    /// <summary>
    /// Destroys given channel.
    /// </summary>
    void DestroyChannel(int channel);

    /// <summary>
    /// Return path to root of active engine.
    /// This should be used as the starting point for specifying paths to file for providing additional data to the data stream handler.
    /// </summary>
    string EngineRootPath();
}

/// <summary>
/// Default implementations route the inbound and outbound channel calls to CreateChannel with the
/// read-only or write-only type.
/// </summary>
interface IStoryboardAPI<StoryboardIO> : IStoryboardAPI where StoryboardIO : IStoryboardIO
{
    int IStoryboardAPI.CreateInboundChannel(string channelName)
    {
        return CreateChannel(channelName, GRE_IO_TYPE_RDONLY);
    }

    int IStoryboardAPI.CreateOutboundChannel(string channelName)
    {
        return CreateChannel(channelName, GRE_IO_TYPE_WRONLY);
    }

    /// <summary>
    /// Opens a channel through the native library; the id returned is the channel's index in Channels,
    /// or -1 when the library cannot open it.
    /// </summary>
    int CreateChannel(string channelName, int type)
    {
        var handle = StoryboardIO.gre_io_open(channelName, type);
        if (handle == 0)
            return -1;

        Channels.Add(new ChannelData() { name = channelName, handle = handle, type = type });
        return Channels.Count - 1;
    }

    /// <summary>
    /// Returns -1 for a channel that is not a valid open outbound channel, else the library's result.
    /// </summary>
    int IStoryboardAPI.SendEvent(int id, StoryboardMessage message)
    {
        if (!ValidateChannel(id))
            return -1;

        var data = message.Data ?? [];
        var buffer = StoryboardIO.gre_io_serialize(0, message.Target, message.Name, message.Format, data, data.Length);
        var result = StoryboardIO.gre_io_send(Channels[id].handle, buffer);
        StoryboardIO.gre_io_free_buffer(buffer);
        return result;
    }

    /// <summary>
    /// Blocks until the library hands over an event; null when the receive fails.
    /// </summary>
    unsafe StoryboardMessage IStoryboardAPI.ReceiveEvent(int id, int timeoutInMs)
    {
        nint buffer = 0;
        if (StoryboardIO.gre_io_receive(Channels[id].handle, &buffer) < 0)
            return null;

        nint target = 0, name = 0, format = 0, data = 0;
        var size = StoryboardIO.gre_io_unserialize(buffer, ref target, ref name, ref format, ref data);
        var bytes = new byte[Math.Max(size, 0)];
        if (size > 0)
            Marshal.Copy(data, bytes, 0, size);

        var message = new StoryboardMessage(Marshal.PtrToStringAnsi(name), Marshal.PtrToStringAnsi(format), bytes, Marshal.PtrToStringAnsi(target));
        StoryboardIO.gre_io_free_buffer(buffer);
        return message;
    }

    /// <summary>
    /// Closes the native channel once; the entry stays in Channels, marked destroyed, so ids keep their meaning.
    /// </summary>
    void IStoryboardAPI.DestroyChannel(int channel)
    {
        var channelData = Channels[channel];
        if (channelData.destroyed)
            return;

        StoryboardIO.gre_io_close(channelData.handle);
        channelData.destroyed = true;
        Channels[channel] = channelData;
    }

    /**
     * @brief read only channel type
     */
    static readonly int GRE_IO_TYPE_RDONLY = 0;
    
    /**
     * @brief dest channel, it can be used to read data from a channel (read only)
     */
    static readonly int GRE_IO_TYPE_XRDONLY = 1;
    
    /**
     * @brief write only channel type
     */
    static readonly int GRE_IO_TYPE_WRONLY = 2;
    
    /**
     * @brief channel type mask
     */
    static readonly int GRE_IO_TYPE_MASK = 0xf;
    
    /**
     * @brief writing is non-blocking (only for writing channels)
     */
    static readonly int GRE_IO_FLAG_NONBLOCK = 0x10;
    
    /**
     * @brief channel flags mask
     */
    static readonly int GRE_IO_FLAG_MASK = 0xfff0;
    
    /**
     * @brief maximum channel name length
     */
     static readonly int GRE_IO_MAX_NAME_LEN = 25;
    
    /**
     * @brief channel queue not limited (writer blocks until slot for message becomes available for write)
     */
    static readonly int GRE_IO_MAX_MSG_UNLIMITED = 0;

    /// <summary>
    /// A channel id is its index in this list, so entries must not be removed or reordered.
    /// </summary>
    List<ChannelData> Channels
    {
        get;
        set;
    }

    /// <summary>
    /// True only for an in-range id of a write-only channel that has not been destroyed. Read-only
    /// channels are rejected.
    /// </summary>
    public bool ValidateChannel(int id)
    {
        if (id < 0 || id >= Channels.Count)
            return false;

        if (Channels[id].type != GRE_IO_TYPE_WRONLY)
            return false;

        if (Channels[id].destroyed == true)
            return false;

        return true;
    }
}

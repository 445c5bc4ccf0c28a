namespace Tallelor.Storyboard;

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

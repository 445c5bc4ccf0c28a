/*
 * Provides the open-and-retry logic for a named channel: subclasses supply OnOpenChannel, which
 * returns a channel ID or -1, and OpenChannel calls it every 100 ms until it returns something
 * else.
 */
using System;
using Tallelor.ServiceFramework;
using System.Threading;
using System.Collections.Generic;
using Tallelor.Dispatch;

namespace Tallelor.Storyboard;

internal abstract class StoryboardChannelBase : IDisposable
{
    /// <summary>
    /// Shared by every channel instance; the constructor rejects a name already present as a key,
    /// and Dispose removes that name.
    /// </summary>
    private static readonly Dictionary<string, StoryboardChannelBase> openChannels = new Dictionary<string, StoryboardChannelBase>();
    private int m_channelId = -1;

    protected abstract int OnOpenChannel(string channelName);

    public StoryboardChannelBase(string channelName, IStoryboardAPI api)
    {
        Api = api;
        this.ChannelName = channelName;

        if (openChannels.ContainsKey(channelName))
            throw new ApplicationException("You must specify a unique channel name to open this channel");
    }

    public string ChannelName { get; private set; }

    internal IStoryboardAPI Api { get; private set; }

    protected int ChannelId { get { return m_channelId; } set { m_channelId = value; } }

    public void Dispose()
    {
        openChannels.Remove(ChannelName);
        GC.SuppressFinalize(this);

    }

    public void OpenChannel()
    {
        TallelorLogging.LogMessage(TallelorVerbosity.Low, "Opening Channel " + ChannelName);

        // There is no retry limit, so a channel that never opens blocks the calling thread
        // indefinitely; a channel that already holds an ID returns at once.
        while (ChannelId == -1)
        {
            ChannelId = OnOpenChannel(ChannelName);
            if (ChannelId == -1)
                Thread.Sleep(100);
        }

        TallelorLogging.LogMessage(TallelorVerbosity.Low, $"Opened Channel {ChannelName} with Channel ID {ChannelId}");
    }
}

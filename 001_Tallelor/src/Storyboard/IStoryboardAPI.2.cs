namespace Tallelor.Storyboard
{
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
}

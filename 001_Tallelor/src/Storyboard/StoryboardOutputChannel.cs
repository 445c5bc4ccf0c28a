/*
 * Outbound side of a storyboard channel: opening asks the API for an outbound channel, and each
 * send passes the stored ChannelId with the message to the API.
 */
namespace Tallelor.Storyboard
{
    internal class StoryboardOutputChannel : StoryboardChannelBase
    {
        public StoryboardOutputChannel(string channelName, IStoryboardAPI api) : base(channelName, api)
        {
        }

        protected override int OnOpenChannel(string channelName)
        {
            return this.Api.CreateOutboundChannel(channelName);
        }

        public int SendEvent(StoryboardMessage message) => Api.SendEvent(ChannelId, message);
        /// <summary>
        /// Wraps any object and optional target in a new StoryboardMessage before sending.
        /// </summary>
        public int SendEvent(object message, string target = null) => Api.SendEvent(ChannelId, new StoryboardMessage(message, target));

    }
}

namespace Tallelor.Storyboard
{
    internal class StoryboardInputChannel : StoryboardChannelBase
    {
        public StoryboardInputChannel(string channelName, IStoryboardAPI api) : base(channelName, api)
        {
        }

        protected override int OnOpenChannel(string channelName)
        {
            return this.Api.CreateInboundChannel(channelName);
        }

        /// <summary>
        /// The timeout, five seconds unless given, goes to the API together with this channel's
        /// ChannelId.
        /// </summary>
        public StoryboardMessage ReceiveMessage(int timeoutInMs = 5000) => Api.ReceiveEvent(this.ChannelId, timeoutInMs);

        internal void CloseChannel()
        {
            // Releases the channel through the API, if open; a cleared ChannelId lets OpenChannel open
            // it again.
            if (ChannelId == -1) return;
            Api.DestroyChannel(this.ChannelId);
            ChannelId = -1;
        }
    }
}

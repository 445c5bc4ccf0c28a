/*
 * Supplies the Linux engine root under the application's base directory, plus a mutable channel
 * list, for the STStoryboardApi bindings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Path = System.IO.Path;

namespace Tallelor.Storyboard;

internal class STStoryboardInterop : IStoryboardAPI<STStoryboardApi>
{
    public string EngineRootPath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Storyboard/OpenViewLinux/");
    }

    public List<ChannelData> Channels { get; set; } = new List<ChannelData>();
}

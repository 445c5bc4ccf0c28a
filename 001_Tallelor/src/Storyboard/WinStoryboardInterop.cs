/*
 * Supplies a Windows engine root that is relative to the current working directory, not to the
 * application's base directory.
 */
using System.Collections.Generic;
using System.IO;
using Path = System.IO.Path;

namespace Tallelor.Storyboard;

internal class WinStoryboardInterop : IStoryboardAPI<WinStoryboardApi>
{
    public string EngineRootPath()
    {
        return $".\\Storyboard\\Windows64\\";
    }

    public List<ChannelData> Channels { get; set; } = new List<ChannelData>();
}

namespace Tallelor.CustomerTools
{
    /// <summary>
    /// What a tool download reports its progress to (PluginsViewModel, ConnectionsViewModel).
    /// </summary>
    internal interface IToolViewModel
    {
        MainViewModel MainViewModel { get; }
        int DownloadPercent { get; set; }
        string PercentStatus { get; set; }
    }
}

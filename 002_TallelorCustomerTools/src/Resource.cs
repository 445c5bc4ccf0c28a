/*
 * Holds one download location fetched by TorviNixToolBase.ExecuteDownload.
 */
namespace Tallelor.CustomerTools
{
    public class Resource
    {
        public string DownloadPath { get; set; }
    }
}

/*
 * Carries an optional message and a percent value, with no range check.
 */
namespace Tallelor.Utility
{
    public class FileTransmitProgressInfo
    {
        public string? Message { get; set; }
        public int PercentComplete { get; set; }
    }
}

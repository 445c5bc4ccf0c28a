/*
 * Track kinds. Local is -1 and None is 99, outside the 0–5 tracks.
 */
namespace Tallelor.Spark
{
    public enum SparkTrackType
    {
        Development = 0,
        Canary = 1,
        Beta = 2,
        Release = 3,
        Submission = 4,
        Experimental = 5,
        Local = -1,
        None = 99
    }
}

namespace Tallelor.System.Hardware
{
    /// <summary>
    /// Represents an enum of all paths that are supported for context specific service data, which will be stored in a json file 
    /// </summary>
    public enum ServiceDataPaths
    {
        NetworkProfileFolder,
        CoProcessorApplicationPath,
    }
}

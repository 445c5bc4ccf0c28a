namespace Tallelor.CustomerTools.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Tallelor.CustomerTools.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static string docker_run_shell {
            get {
                return ResourceManager.GetString("docker_run_shell");
            }
        }
        
        internal static string docker_run_ui {
            get {
                return ResourceManager.GetString("docker_run_ui");
            }
        }
        
        internal static string OpenViewPlatformSupport {
            get {
                return ResourceManager.GetString("OpenViewPlatformSupport");
            }
        }
        
        internal static string OpenViewProPlatformSupport {
            get {
                return ResourceManager.GetString("OpenViewProPlatformSupport");
            }
        }
    }
}

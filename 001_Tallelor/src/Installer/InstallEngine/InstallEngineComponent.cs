/*
 * Base class for the installable parts of a package, with template methods that wrap the subclass
 * hooks. Pack calls OnCreatePackageStream and checks its result. InstallComponent calls
 * OnInstallComponent between two progress reports and logs the result, and Cleanup passes straight
 * through to OnCleanup.
 */
using System;
using Tallelor.Services;
using Tallelor.Services.Install;

namespace Tallelor.Installer.InstallEngine
{
    abstract class InstallEngineComponent 
    {
        public abstract Guid ComponentType { get; }

        public abstract string ComponentName { get; }

        /// <summary>
        /// Returns flag indicating if this component is required for the installation to succeed
        /// </summary>
        public abstract bool IsRequiredComponent { get; }

        /// <summary>
        /// Returns flag indicating if this component is required for a factory install operation
        /// </summary>
        public virtual bool IsFactoryComponent => false;
        
        public PackageComponent Pack(string buildLocation, PackageInformation info,
            IProgress<PackageProgressInfo> progress = null)
        {
            // Progress is optional, and every report goes through a null-conditional call.
            progress?.Report(new PackageProgressInfo() { Message = "  Packing " + ComponentName});
            
            var retVal = OnCreatePackageStream(buildLocation, info,progress);
            
            if (retVal != null)
            {
                // A returned component must carry this component's own GUID, or packing stops with
                // an exception.
                if (retVal.ComponentType != this.ComponentType)
                    throw new ApplicationException("Component Type was not set on the Package Component");
            }
            else if (IsRequiredComponent)
            {
                // A null result throws for a required component; for an optional one, null is
                // returned to the caller unchanged.
                throw new ApplicationException("The component " + this.ComponentName + " is required and was not found.");
            }
            
            progress?.Report(new PackageProgressInfo() { Message =  "  Finished " + ComponentName});

            return retVal;
        }

        public void Cleanup(string buildLocation, PackageComponent componentData, PackageInformation info,
            IProgress<PackageProgressInfo> progress = null)
        {
            OnCleanup(buildLocation, componentData, info, progress);
        }

        public InstallResult InstallComponent(InstallContext context, PackageComponent item)
        {
            // Progress is set to 0 before the hook and 100 after it. An exception from
            // OnInstallComponent propagates and skips both the 100% report and the completion log.
            context.Progress?.Report(new InstallProgressInfo() {Message = "Installing " + ComponentName, PercentComplete = 0});
            
            var retVal =  OnInstallComponent(context, item);
            
            context.Progress?.Report(new InstallProgressInfo() {Message = "Installing " + ComponentName, PercentComplete = 100});
            // The log receives the result as enum text, for example "Install 'Dependency'
            // Completed with Result: Success".
            context.Log?.Report(new InstallLogInfo()
            {
                LogMessage = $"Install '{ComponentName}' Completed with Result: {retVal}", 
                LogMessageType = LogMessageType.Information
            });

            return retVal;
        }

        protected abstract PackageComponent OnCreatePackageStream(string buildLocation, PackageInformation info,
            IProgress<PackageProgressInfo> progress = null);

        protected abstract void OnCleanup(string buildLocation, PackageComponent componentData, PackageInformation info,
            IProgress<PackageProgressInfo> progress = null);

        protected abstract InstallResult OnInstallComponent(InstallContext context, PackageComponent item);
    }
}

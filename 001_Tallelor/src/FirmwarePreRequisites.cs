/*
 * Maps a platform family to the firmware prerequisites it needs: a filter string, a minimum
 * version and a required code name. GetBSPInfo builds a new object on each call. The setters are
 * private, so only this factory fills them.
 */
using Tallelor.System;

namespace Tallelor
{
    public class FirmwarePreRequisites
    {
        public string MinVersion { get; private set; }
        public string FirmwareFilter { get; private set; }
        public string RequiredCodeName { get; private set; }

        public static FirmwarePreRequisites GetBSPInfo(PlatformFamily family)
        {
            switch (family)
            {
                case PlatformFamily.OpenViewLinux:
                    return new FirmwarePreRequisites()
                    {
                        FirmwareFilter = "2023-06-09",
                        MinVersion = "2023-05-10T084040.kirkstone.a172aa1",
                        RequiredCodeName = "kirkstone"
                    };
                // OpenViewLinuxPro returns the same values as the default branch used for any
                // other family.
                case PlatformFamily.OpenViewLinuxPro:
                    return new FirmwarePreRequisites()
                    {
                        FirmwareFilter = "2099-0.0",
                        MinVersion = "2099-0.0",
                        RequiredCodeName = "unknown"
                    };
                default:
                    return new FirmwarePreRequisites()
                    {
                        FirmwareFilter = "2099-0.0",
                        MinVersion = "2099-0.0",
                        RequiredCodeName = "unknown"
                    };
            }
        }
    }
}

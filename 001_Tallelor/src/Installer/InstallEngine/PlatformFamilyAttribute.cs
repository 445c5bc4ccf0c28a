/*
 * Tags a class with the platform family it targets and an optional qualifier that defaults to
 * null. The setters are internal, so only this assembly can change them.
 */
using System;

namespace Tallelor.Installer.InstallEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PlatformFamilyAttribute : Attribute
    {
        public Tallelor.System.PlatformFamily PlatformFamily { get; internal set; }

        public string PlatformQualifier { get; internal set; }

        public PlatformFamilyAttribute(Tallelor.System.PlatformFamily platformFamily, string platformQualifier = null)
        {
            PlatformFamily = platformFamily;
            PlatformQualifier = platformQualifier;
        }
    }
}

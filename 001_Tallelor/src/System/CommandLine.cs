/*
 * Defines the attributes that mark command classes and methods for reflection-based discovery. It
 * also defines the record pairing a found method with its attribute and a plugin label.
 */
using System.Reflection;
using Tallelor.Utility;

namespace Tallelor.System
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommandLinePlugin : Attribute
    {
        public CommandLinePlugin() { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandLineMethod : Attribute
    {
        public string HelpText { get; init; }

        public CommandLineMethod(string helpText)
        {
            HelpText = helpText;
        }
    }

    internal class CommandInfo
    {
        public CommandLineMethod MethodAttribute { get; set; }
        public MethodInfo Method { get; set; }
        /// <summary>
        /// Label of the form "TypeName (AssemblyName)", compared by the help output to group
        /// commands.
        /// </summary>
        public string Plugin { get; set; }
    }
}

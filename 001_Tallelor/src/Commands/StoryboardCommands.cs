/*
 * Exposes one command-line handler that turns a Storyboard events file into generated message
 * classes, passing the source path, output folder, namespace and base class unchanged to
 * StoryboardTools.
 */
using Tallelor.Spark;
using Tallelor.Storyboard;
using Tallelor.System;

namespace Tallelor.Commands
{
    [CommandLinePlugin]
    static class StoryboardCommands
    {
        [CommandLineMethod(@"     --GenerateStoryboardClasses: Generate Classes for a Storyboard Project
            [PathToSource] Path to Storyboard CustomEvents.evt file
            [PathToDestinationFolder] Folder where Class Definitions will be created
            [NameSpace] NameSpace for Output Classes
            [BaseClass] Base Class (or View Model) for Output Classes")]
        static void GenerateStoryboardClasses(string pathToSource, string pathToDestinationFolder, string nameSpace, string baseClass)
        {
            StoryboardTools.GenerateMessageClasses(pathToSource, pathToDestinationFolder, nameSpace, baseClass);
        }
    }
}

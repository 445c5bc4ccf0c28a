/*
 * Runs one command named on the command line, found by reflection. Execute echoes the process
 * path, version and arguments, takes the first argument as the command name and the rest as its
 * arguments, and passes them to ExecuteCommand. GetCommands builds a name-to-method table from
 * classes marked CommandLinePlugin, in this assembly and in DLLs in a Commands folder beside the
 * executable, keeping methods marked CommandLineMethod. When no command matches, PrintHelp lists
 * each command's help text grouped by plugin.
 */
using System.Reflection;
using Tallelor.System;
using Tallelor.Utility;

namespace Tallelor
{
    [CommandLinePlugin]
    public static class CommandLine
    {
        public static void Execute(string[] args)
        {
            // Executable Path
            var executable = Environment.ProcessPath;

            // Executable's Version
            var appversion = VersionUtility.GetAppVersionString();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine();
            Console.WriteLine($"Executing Tallelor.CommandLine ({appversion}) from...");
            Console.ResetColor();
            Console.WriteLine($"    {executable}");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"With Arguments...");
            Console.ResetColor();
            Console.Write($"    ");

            if (args.Length > 0)
            {
                foreach (var arg in args)
                    Console.Write($"{arg} ");
            }
            else Console.WriteLine("<No Arguements Received>");

            Console.WriteLine();
            Console.WriteLine();

            string command = string.Empty;
            string[] commandArgs = [];

            // All leading dashes are removed, so "--flash a.bin" and "-flash a.bin" both give
            // command "flash" with arguments ["a.bin"]. An empty command matches no method name,
            // so running with no arguments shows help.
            if (args.Length > 0)
                command = args[0].TrimStart('-');

            if (args.Length > 1)
                commandArgs = args[1..];

            bool executed = ExecuteCommand(command, commandArgs);

            if (!executed)
            {
                PrintHelp();
            }
        }

        /// <summary>
        /// Looks the command up by exact, case-sensitive method name and invokes it as a static
        /// method. A method whose first parameter is string[] gets all arguments as that one array.
        /// Otherwise each argument fills one parameter in order: extra arguments make CopyTo throw,
        /// and missing ones leave null in the remaining slots.
        /// </summary>
        private static bool ExecuteCommand(string command, string[] commandArgs)
        {
            var commands = GetCommands();

            if (commands.TryGetValue(command, out var commandInfo))
            {
                var parameters = commandInfo.Method.GetParameters();
                var methodInvokeArgs = new object[parameters.Length];

                if (parameters.Length > 0 && parameters[0].ParameterType == typeof(string[]))
                {
                    methodInvokeArgs[0] = commandArgs;
                }
                else
                {
                    commandArgs.CopyTo(methodInvokeArgs, 0);
                }

                commandInfo.Method.Invoke(null, methodInvokeArgs);
            }

            // TryGetValue leaves commandInfo null on a miss, so this reports whether a command
            // ran.
            return commandInfo is not null;
        }

        /// <summary>
        /// The table is rebuilt by scanning on every call. The same method name in two plugin
        /// classes makes Add throw.
        /// </summary>
        private static Dictionary<string, CommandInfo> GetCommands()
        {
            Dictionary<string, CommandInfo> commands = [];

            var assemblies = new List<Assembly>() { Assembly.GetExecutingAssembly() };

            var pluginsDirectory = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), "Commands");
            if (Directory.Exists(pluginsDirectory))
            {
                var pluginFiles = Directory.GetFiles(pluginsDirectory, "*.dll");
                foreach (var pluginFile in pluginFiles)
                {
                    try
                    {
                        var assembly = Assembly.LoadFrom(pluginFile);
                        // Each loaded plugin goes to the front, so plugins are scanned before this
                        // assembly, the most recently loaded first. A file that fails to load is
                        // skipped without notice.
                        assemblies.Insert(0, assembly);
                    }
                    catch { }
                }
            }

            foreach (var assembly in assemblies)
            {
                foreach (var type in assembly.DefinedTypes)
                {
                    var pluginAttr = type.GetCustomAttribute<CommandLinePlugin>();

                    if (pluginAttr is not null)
                    {
                        // Non-public methods qualify too, but only static ones, since
                        // ExecuteCommand invokes them with a null target.
                        foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
                        {
                            var methodAttr = method.GetCustomAttribute<CommandLineMethod>();

                            if (methodAttr is not null)
                                commands.Add(method.Name, new CommandInfo() { MethodAttribute = methodAttr, Method = method, Plugin = $"{type.Name} ({assembly.GetName().Name})" });
                        }
                    }
                }
            }

            return commands;
        }

        private static void PrintHelp()
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Usage: Tallelor.CommandLine --COMMAND [<ARGS>]");
            Console.ResetColor();

            var commands = GetCommands();

            var plugin = "";
            foreach (var cmd in commands.Values)
            {
                // A heading prints whenever the plugin label differs from the previous entry's, so
                // commands group under one heading only when they come consecutively.
                if (plugin != cmd.Plugin)
                {
                    Console.ForegroundColor = ConsoleColor.Blue;
                    Console.WriteLine();
                    Console.WriteLine($"Available in {cmd.Plugin}");
                    plugin = cmd.Plugin;
                    Console.ResetColor();
                }

                Console.WriteLine();
                Console.WriteLine(cmd.MethodAttribute.HelpText);
            }
        }
    }
}

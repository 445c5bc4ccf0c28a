/*
 * Launches the Storyboard engine process and moves messages between it and the application over
 * two named channels. The constructor picks the platform bindings and builds an output and an
 * input channel. StartStoryboardUI starts the engine and then opens both channels, while
 * StartEventListenerAsync opens them if needed and pumps received messages into MessageReceived on
 * a background task. StopEventListener cancels that task, ends the engine, closes the input
 * channel and waits for the loop to finish. StoryboardMessage pairs an event name and format with
 * payload bytes, converting typed objects through the registered serializers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading;
using Tallelor.ServiceFramework;
using Tallelor.Utility;
using System.Reflection;
using System.Threading.Tasks;
using Tallelor.Dispatch;
using Tallelor.System;
using System.Diagnostics;

namespace Tallelor.Storyboard;

public class StoryboardClient : IDispatchSource, ICanAutoStart
{
    private const string c_sbenginePath = "sbengine/bin/sbengine";
    private const string c_launchHelper = "start_ui_helper.sh";

    private Process sbProcess;
    public delegate void StoryboardMessageReceived(object sender, StoryboardEventArgs e);
    public event StoryboardMessageReceived MessageReceived;

    /// <summary>
    /// Lets dispatch subscribers use EventHandler&lt;EventArgs&gt;: value.Invoke converts to the
    /// message delegate because StoryboardEventArgs derives from EventArgs, and removal matches
    /// because delegates built from the same handler instance and method compare equal.
    /// </summary>
    event EventHandler<EventArgs> IDispatchSource.HandleDispatchMessage
    {
        add
        {
            MessageReceived += value.Invoke;
        }

        remove
        {
            MessageReceived -= value.Invoke;
        }
    }

    private CancellationTokenSource cancelToken = new CancellationTokenSource();
    private readonly StoryboardOutputChannel outputChannel;
    private readonly StoryboardInputChannel inputChannel;
    private readonly StartupConfiguration configuration;
    private readonly IStoryboardAPI sbioAPI;
    /// <summary>
    /// Created signalled; StartEventListenerAsync resets it and its loop sets it again on exit.
    /// </summary>
    private readonly ManualResetEvent shutDownEvent = new ManualResetEvent(true);
    private bool uiStarted = false, channelsOpen = false;

    /// <summary>
    /// Without a configuration, the input channel is named "backend" and the output channel
    /// "frontend"; without an API, GetInterop supplies the platform bindings.
    /// </summary>
    public StoryboardClient(StartupConfiguration sbConfig = null, IStoryboardAPI api = null)
    {
        if (api == null)
            api = GetInterop();

        this.sbioAPI = api;

        sbConfig ??= new StartupConfiguration { StoryboardInputChannel = "backend", StoryboardOutputChannel = "frontend" };
        this.configuration = sbConfig;
        outputChannel = new StoryboardOutputChannel(sbConfig.StoryboardOutputChannel, sbioAPI);
        inputChannel = new StoryboardInputChannel(sbConfig.StoryboardInputChannel, sbioAPI);
    }

    /// <summary>
    /// Only Windows64 and OpenViewLinux are handled; any other platform throws
    /// PlatformNotSupportedException, which escapes the constructor.
    /// </summary>
    internal static IStoryboardAPI GetInterop()
    {
        switch (SystemInfo.CurrentPlatform)
        {
            case PlatformFamily.Windows64:
                return new WinStoryboardInterop();
            case PlatformFamily.OpenViewLinux:
                return new STStoryboardInterop();
            default:
                throw new PlatformNotSupportedException();
        }
    }

    public void StartStoryboardUI()
    {
        using var stopwatch = new TallelorStopwatch("SBEngine");
        if (uiStarted) return;

        var executablePath = GetSBEnginePath();
        var projectPath = GetSBProjectPath();
        if (!File.Exists(executablePath) && !File.Exists(executablePath + ".exe"))
            throw new ApplicationException("Could not find sbengine at " + executablePath);
        if (!File.Exists(projectPath))
            throw new ApplicationException("Could not find storyboard project at " + projectPath);

        // GREIONAME hands the output channel's name to the engine through its environment.
        var output = new KeyValuePair<string, string>("GREIONAME", this.outputChannel.ChannelName);
        TallelorLogging.LogMessage(TallelorVerbosity.Low, "Storyboard GREIONAME=" + output.Value);

        var pathSeparator = OperatingSystem.IsWindows() ? ";" : ":"; //these include the ; or : at the beginning to account for appending to existing ones

        // An existing value of /usr/lib becomes /usr/lib:<root>/sbengine/lib; when the variable is
        // unset, the result starts with the separator.
        var libpath = new KeyValuePair<string, string>("LD_LIBRARY_PATH", Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") + pathSeparator + Path.Combine(GetSBPath(), "lib"));
        TallelorLogging.LogMessage(TallelorVerbosity.Low, "Storyboard LD_LIBRARY_PATH=" + libpath.Value);

        var plugins = new KeyValuePair<string, string>("SB_PLUGINS", Path.Combine(GetSBPath(), "plugins") ?? "");
        TallelorLogging.LogMessage(TallelorVerbosity.Low, "Storyboard SB_PLUGINS=" + plugins.Value);


        // On Windows the variables are set on this process, and the started engine inherits them.
        if (OperatingSystem.IsWindows())
        {
            Environment.SetEnvironmentVariable(output.Key, output.Value);
            Environment.SetEnvironmentVariable(libpath.Key, libpath.Value);
            Environment.SetEnvironmentVariable(plugins.Key, plugins.Value);
            sbProcess = new Process();
            sbProcess.StartInfo.FileName = executablePath;
            sbProcess.StartInfo.Arguments = configuration.StartupArguements + " \"" + projectPath + "\"";
            sbProcess.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
            sbProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            sbProcess.Start();
        }
        else
        {
            // On Linux a shell script exports the environment and backgrounds the engine. The
            // script is written on the first start and run on every start.
            if (!File.Exists(GetStartUIHelperPath()))
            {
                // Each value is single-quoted for the shell, while StartupArguements goes in as
                // is, so its words split on spaces. Because the file is written only when absent,
                // later changes to paths, the channel name or the arguments reach the script only
                // once the file is removed.
                var helperLines = new[] { "#!/bin/sh",
                    "export " + output.Key + "=" + ShellQuote(output.Value),
                    "export " + libpath.Key + "=" + ShellQuote(libpath.Value),
                    "export " + plugins.Key + "=" + ShellQuote(plugins.Value),
                    "chmod +x " + ShellQuote(executablePath),
                    $"{ShellQuote(executablePath)} {configuration.StartupArguements} {ShellQuote(projectPath)} &"
                };

                File.WriteAllLines(GetStartUIHelperPath(), helperLines, Encoding.ASCII);

                // The helper must have its execute bit before Process.Start can run it directly,
                // hence the wait.
                var chmodProcess = Process.Start("chmod", new[] { "+x", GetStartUIHelperPath() });
                chmodProcess.WaitForExit();
            }
            // The script backgrounds the engine with &, so no handle to the engine is kept here;
            // StopEventListener ends it by name instead.
            Process.Start(GetStartUIHelperPath());
        }
        uiStarted = true;

        // Each channel retries until it gets an ID, so this call can wait indefinitely.
        OpenChannels();
        stopwatch.StopTiming("ChannelsOpen");
    }

    public void SendEvent(StoryboardMessage message)
    {
        this.outputChannel.SendEvent(message);
    }

    /// <summary>
    /// A return of -1 from the channel logs the error and then ends the whole process with exit
    /// code 0.
    /// </summary>
    public void SendEvent(object message, string target = null)
    {
        if (this.outputChannel.SendEvent(message, target) == -1)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.High, "Tallelor Application Shut Down due to Error in Storyboard Event Channel");
            Environment.Exit(0);
        }
    }

    public void StartEventListenerAsync()
    {
        // A listener started again after StopEventListener gets a fresh token.
        if (cancelToken.IsCancellationRequested)
            cancelToken = new CancellationTokenSource();
        OpenChannels();
        shutDownEvent.Reset();

        // Handlers run on a thread-pool thread, not the caller's thread; cancellation is checked
        // only between receives, so stopping depends on the pending receive returning.
        Task.Run(() =>
        {
            while (!cancelToken.IsCancellationRequested)
            {
                var message = this.inputChannel.ReceiveMessage(10000);

                if (message != null)
                {
                    // Copying the delegate first means a handler that unsubscribes between the
                    // null check and the call cannot leave a null delegate to invoke.
                    var messageReceived = MessageReceived;
                    if (messageReceived != null)
                    {
                        messageReceived.Invoke(this, new StoryboardEventArgs { Message = message });
                    }
                }
            }
            shutDownEvent.Set();
        });
    }

    public void StopEventListener()
    {
        cancelToken.Cancel();
        // On Windows only the process started by this instance is killed, and nothing happens if
        // it was never started; pkill -f matches any process whose command line contains sbengine.
        if (OperatingSystem.IsWindows())
        {
            sbProcess?.Kill();
        }
        else
        {
            var pkillProcess = Process.Start("pkill", "-f sbengine");
            pkillProcess.WaitForExit();
        }

        // Clearing the flags lets StartStoryboardUI relaunch the engine and lets OpenChannels open
        // both channels again.
        uiStarted = false;
        // Closing the input channel is intended to release a pending receive so the loop can
        // observe cancellation; the next open creates it again.
        this.inputChannel.CloseChannel();
        channelsOpen = false;
        // Waits for the listener loop to finish; the event stays set while no listener runs.
        shutDownEvent.WaitOne();
    }

    private string GetSBPath()
    {
        return Path.Combine(sbioAPI.EngineRootPath(), "sbengine");
    }

    private string GetSBEnginePath()
    {
        return Path.Combine(sbioAPI.EngineRootPath(), c_sbenginePath);
    }

    private string GetSBProjectPath()
    {
        return Path.Combine(AppContext.BaseDirectory, configuration.StoryboardProjectPath);
    }

    private string GetStartUIHelperPath()
    {
        return Path.Combine(AppContext.BaseDirectory, c_launchHelper);
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\''; a'b becomes
    /// 'a'\''b' and null becomes ''.
    /// </summary>
    private static string ShellQuote(string value)
    {
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    void ICanAutoStart.AutoStart(object requester)
    {
        this.StartEventListenerAsync();
    }

    void ICanAutoStart.AutoStop(object requester)
    {
        this.StopEventListener();
    }

    private void OpenChannels()
    {
        if (!channelsOpen)
        {
            this.outputChannel.OpenChannel();
            this.inputChannel.OpenChannel();
            this.channelsOpen = true;
        }
    }
}

public class StoryboardEventArgs : EventArgs
{
    public StoryboardMessage Message { get; set; }
}

public class StoryboardMessage
{
    public StoryboardMessage(string name, string format, byte[] data, string target = null)
    {
        Name = name;
        Target = target;
        Format = format;
        Data = data;
    }

    /// <summary>
    /// The serializer is looked up by runtime type; a class without SBMessageEventName gets null
    /// and fails here with NullReferenceException.
    /// </summary>
    public StoryboardMessage(object messageObject, string target = null)
    {
        var serializer = StoryboardMessageSerializer.GetMessageHandler(messageObject.GetType());
        Target = target;
        Name = serializer.Name;
        Format = serializer.Format;
        Data = serializer.ObjectToData(messageObject);
    }

    public T GetObject<T>() where T : class, new()
    {
        return this.GetObject() as T;
    }

    /// <summary>
    /// Looks up by Name, so a message whose name was never registered fails with
    /// NullReferenceException.
    /// </summary>
    public object GetObject()
    {
        var serializer = StoryboardMessageSerializer.GetMessageHandler(Name);
        return serializer.DataToObject(this.Data);
    }

    public string Target { get; private set; }
    public string Name { get; private set; }
    public string Format { get; private set; }
    public byte[] Data { get; private set; }
}

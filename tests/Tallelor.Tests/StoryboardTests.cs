/*
 * Checks that the event class generator reproduces the checked-in classes, that events keep their
 * fields through a send and receive, how StoryboardMessage lays out strings and names unnamed
 * events, how destroyed channels behave, and how the Dispatcher orders and survives callbacks.
 * Round trips use one channel name for both directions, so a client hears what it sent. Dispatcher
 * tests record order and thread ids from every callback to show all of them run on the loop
 * thread.
 */
using Tallelor.Dispatch;
using Tallelor.Storyboard;
using Tallelor.Tests.StoryboardEvents;

namespace Tallelor.Tests;

/// <summary>
/// Storyboard IO through the project's own STStoryboardInterop and the stand-in IO library
/// (stubs/storyboard/gre_io.c, built into bin/.../TallelorLib by stubs/setup.sh), and the Dispatcher.
/// None of this code reads SystemInfo.HardwareInfo (the StoryboardClient gets its api, and the
/// Dispatcher is made without its warmup), so it runs in the test process.
/// </summary>
public class StoryboardTests
{
    /// <summary>
    /// Holds CustomEvents.evt and the generated classes the generator test compares against.
    /// </summary>
    static string EventsFolder => Path.Combine(Cli.RepoRoot, "tests", "Tallelor.Tests", "StoryboardEvents");

    [Fact]
    public void GeneratorWritesTheCheckedInEventClasses()
    {
        var output = Path.Combine(Cli.TempFolder(), "events");

        var (code, text) = Cli.Run(null, "--GenerateStoryboardClasses", Path.Combine(EventsFolder, "CustomEvents.evt"), output, "Tallelor.Tests.StoryboardEvents", "");

        Assert.Equal(0, code);
        // The event of type 0x1 gets no class.
        Assert.Equal(["EngineValues.cs", "StatusText.cs"], Directory.GetFiles(output).Select(Path.GetFileName).Order());
        foreach (var file in Directory.GetFiles(output))
            Assert.Equal(File.ReadAllText(Path.Combine(EventsFolder, Path.GetFileName(file))), File.ReadAllText(file).Replace("\r", ""));
    }

    /// <summary>
    /// Sends on the client's output channel and reads back on its input channel of the same name.
    /// The listener stays blocked on its channel afterwards: stopping it would run `pkill -f sbengine`.
    /// </summary>
    static StoryboardMessage RoundTrip(string channel, object sent)
    {
        // Input and output share the channel name, so the client receives its own event.
        var client = new StoryboardClient(new StartupConfiguration { StoryboardInputChannel = channel, StoryboardOutputChannel = channel }, new STStoryboardInterop());
        var received = new TaskCompletionSource<StoryboardMessage>();
        // TrySetResult keeps the first message and ignores any later ones instead of throwing.
        client.MessageReceived += (sender, e) => received.TrySetResult(e.Message);
        // Not awaited: the listener runs in the background, started before SendEvent so the event
        // is caught.
        client.StartEventListenerAsync();

        client.SendEvent(sent);

        // A five-second limit, so a lost event fails the test instead of hanging it.
        Assert.True(received.Task.Wait(5000), "MessageReceived did not fire");
        return received.Task.Result;
    }

    [Fact]
    public void GeneratedEventsTravelOutAndBackWithTheirFields()
    {
        // A negative rpm checks the signed type; lamps covers zero and 65535, the UInt16 maximum.
        var numbers = RoundTrip("sb-numbers", new EngineValues { Rpm = -1200, CoolantTemp = 87.5f, Lamps = [1, 0, 65535] });
        Assert.Equal(("engine_values", "4s1 rpm 4f1 coolant_temp 2u3 lamps"), (numbers.Name, numbers.Format));
        var values = numbers.GetObject<EngineValues>();
        Assert.Equal((-1200, 87.5f), (values.Rpm, values.CoolantTemp));
        Assert.Equal(new ushort[] { 1, 0, 65535 }, values.Lamps);

        // Non-ASCII text checks that string encoding survives the round trip.
        var status = RoundTrip("sb-text", new StatusText { Level = 3, Text = "Öl prüfen" });
        Assert.Equal(("status_text", "1u1 level 1s0 text"), (status.Name, status.Format));
        var text = status.GetObject<StatusText>();
        Assert.Equal(((byte)3, "Öl prüfen"), (text.Level, text.Text));
    }

    /// <summary>
    /// A plain class with no StoryboardViewModel base: only the attributes are needed to build a
    /// message.
    /// </summary>
    [SBMessageEventName("label_then_value")]
    public class LabelThenValue
    {
        [SBField(1, 0, "label")]
        public string Label { get; set; }

        [SBField(2, 1, "value")]
        public int Value { get; set; }
    }

    [Fact]
    public void AStringBeforeAnotherFieldAndAnUnsetStringKeepTheLaterFieldsInPlace()
    {
        var message = new StoryboardMessage(new LabelThenValue { Label = "ab", Value = 7 });
        // The string comes first, so the value field has to be found after data of varying length.
        Assert.Equal("1s0 label 4s1 value", message.Format);
        var values = message.GetObject<LabelThenValue>();
        Assert.Equal(("ab", 7), (values.Label, values.Value));

        values = new StoryboardMessage(new LabelThenValue { Value = 7 }).GetObject<LabelThenValue>();
        // An unset string comes back as an empty string, not null, and the value after it is still
        // 7.
        Assert.Equal(("", 7), (values.Label, values.Value));
    }

    /// <summary>
    /// With no name given, the message name is the class's own name, without its enclosing test
    /// class.
    /// </summary>
    [SBMessageEventName]
    public class UnnamedEventA { }

    [SBMessageEventName]
    public class UnnamedEventB { }

    [Fact]
    public void EventClassesWithoutAnEventNameGoByTheirTypeNames()
    {
        Assert.Equal("UnnamedEventA", new StoryboardMessage(new UnnamedEventA()).Name);
        Assert.Equal("UnnamedEventB", new StoryboardMessage(new UnnamedEventB()).Name);
    }

    [Fact]
    public void DestroyedChannelsRefuseToSendAndReleaseAReceive()
    {
        IStoryboardAPI api = new STStoryboardInterop();
        var output = api.CreateOutboundChannel("sb-destroyed");
        var input = api.CreateInboundChannel("sb-destroyed");
        var message = new StoryboardMessage(new StatusText { Level = 1, Text = "x" });
        Assert.Equal(0, api.SendEvent(output, message));
        // Sending on an inbound channel returns -1, against 0 for a send on the outbound one.
        Assert.Equal(-1, api.SendEvent(input, message));

        api.DestroyChannel(output);
        Assert.Equal(-1, api.SendEvent(output, message));

        // The queued event is still read; the next receive waits until the channel is destroyed.
        Assert.Equal("x", api.ReceiveEvent(input).GetObject<StatusText>().Text);
        var pending = Task.Run(() => api.ReceiveEvent(input));
        // Still pending after 200 ms shows the receive is blocking.
        Assert.False(pending.Wait(200));
        api.DestroyChannel(input);
        Assert.True(pending.Wait(5000));
        // A receive released by destroying its channel returns null.
        Assert.Null(pending.Result);
    }

    /// <summary>
    /// Raises its event from a thread-pool thread, so the test can check the Dispatcher moves it
    /// onto its loop; AutoStop records that Stop reached the source.
    /// </summary>
    class Source : IDispatchSource, ICanAutoStart
    {
        public event EventHandler<EventArgs> HandleDispatchMessage;
        public bool Stopped;

        public void AutoStart(object requester) => Task.Run(() => HandleDispatchMessage(this, new StoryboardEventArgs()));

        public void AutoStop(object requester) => Stopped = true;
    }

    [Fact]
    public void DispatcherRunsSourceEventsTimersAndWorkOnItsLoopUntilStopped()
    {
        var dispatcher = new Dispatcher(runWarmup: false);
        var source = new Source();
        var order = new List<string>();
        var threads = new HashSet<int>();
        // The event handler queues work that returns 42; its result callback must also run on the
        // loop, after the event.
        dispatcher.RegisterCallback<StoryboardEventArgs>((sender, e) =>
        {
            threads.Add(Environment.CurrentManagedThreadId);
            order.Add(sender == source && e != null ? "event" : "wrong event");
            dispatcher.InvokeDispatcherAsync(() => 42, result => { threads.Add(Environment.CurrentManagedThreadId); order.Add("work " + result); });
        }, source);
        // Ticks every 20 ms but acts only once the work result has arrived, so the order is always
        // event, work, tick however early the timer fires.
        dispatcher.RegisterTimerCallback((sender, e) =>
        {
            threads.Add(Environment.CurrentManagedThreadId);
            if (order.LastOrDefault() == "work 42")
            {
                order.Add("tick");
                dispatcher.Stop();
            }
        }, TimeSpan.FromMilliseconds(20));

        int loopThread = 0;
        // The loop thread records its id and blocks in StartAndRun until Stop is called.
        var loop = new Thread(() => { loopThread = Environment.CurrentManagedThreadId; dispatcher.StartAndRun(); });
        loop.Start();

        Assert.True(loop.Join(10000), "StartAndRun did not return after Stop");
        Assert.Equal(["event", "work 42", "tick"], order);
        // The lists are unsynchronised; one thread id in the set shows every callback, including
        // the thread-pool event, ran on the loop thread.
        Assert.Equal([loopThread], threads);
        Assert.True(source.Stopped);
    }

    [Fact]
    public void DispatcherGoesOnAfterACallbackThrows()
    {
        var dispatcher = new Dispatcher(runWarmup: false);
        using var done = new ManualResetEventSlim();
        // Unlike the parameterless StartAndRun, which the previous test runs on its own thread
        // until Stop, this call returns, since the test goes on to queue callbacks on the same
        // thread.
        dispatcher.StartAndRun(handler => handler(null, EventArgs.Empty), false, false);

        // The throwing callback is queued first; if it stopped the loop, done would never be set.
        dispatcher.InvokeDispatcher(() => throw new InvalidOperationException("callback"));
        dispatcher.InvokeDispatcher(done.Set);

        Assert.True(done.Wait(10000), "the event after the throwing callback did not run");
        dispatcher.Stop();
    }

    [Fact]
    public void DispatcherGoesOnAfterBackgroundWorkThrows()
    {
        var dispatcher = new Dispatcher(runWarmup: false);
        using var done = new ManualResetEventSlim();
        dispatcher.StartAndRun(handler => handler(null, EventArgs.Empty), false, false);

        // The throwing work is queued before work that sets done, so done is set only if the loop
        // outlives the exception.
        dispatcher.InvokeDispatcherAsync<int>(() => throw new InvalidOperationException("work"), result => { });
        dispatcher.InvokeDispatcherAsync(() => 42, result => done.Set());

        Assert.True(done.Wait(10000), "the work after the throwing work did not run");
        dispatcher.Stop();
    }
}

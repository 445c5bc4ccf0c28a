/*
 * Runs a single-consumer event loop. Code on any thread adds callbacks to eventQueue, and
 * StartAndRun drains that queue on one thread or hands each item to an alternative invoker, so
 * callbacks run one at a time. Work passed to InvokeDispatcherAsync runs on a separate background
 * task fed by backgroundQueue, and only its result callback is posted back to eventQueue. Timers
 * are grouped by millisecond interval and post their callbacks as events on each tick.
 * Auto-startable sources gathered during registration are started when the loop starts and stopped
 * after it ends. Stop disposes the timers and cancels both loops through the shared token.
 */
using Tallelor.ServiceFramework;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Tallelor.Dispatch
{
    public class Dispatcher
    {
        /// <summary>
        /// Created lazily on the first read of Default, unless InitDefaultDispatcher has already
        /// set it.
        /// </summary>
        static Dispatcher defaultDispatcher;
        public static Dispatcher Default
        {
            get
            {
                // The first read creates a Dispatcher with warm-up enabled, and later reads return
                // that same instance.
                if (defaultDispatcher == null)
                    return defaultDispatcher = new Dispatcher();
                return defaultDispatcher;
            }
        }

        public void InitDefaultDispatcher(Dispatcher dispatcher)
        {
            // Once a default exists, whether created by reading Default or set by an earlier call,
            // this throws. A custom dispatcher must therefore be installed before anything reads
            // Default.
            if (defaultDispatcher != null) throw new InvalidOperationException("Custom Dispatcher must be set prior to accessing the default Dispatcher");
            defaultDispatcher = dispatcher;
        }


        /// <summary>
        /// Created in StartAndRun and cancelled by Stop. Its token ends the blocking waits of both
        /// the event loop and the background loop.
        /// </summary>
        CancellationTokenSource tokenSource;

        /// <summary>
        /// When set, each dequeued event is wrapped in an EventHandler and passed to this delegate
        /// instead of being run directly, so the delegate decides where and when the event runs.
        /// </summary>
        Action<EventHandler> alternativeInvoker;
        /// <summary>
        /// Gates the background loop. Work queued before StartAndRun waits in backgroundQueue,
        /// because the loop reads tokenSource, which does not exist until StartAndRun creates it.
        /// </summary>
        bool isStarted = false;
        Task backgroundWorkLoop;

        /// <summary>
        /// Keyed by whole milliseconds of interval. The dictionary also serves as the lock that
        /// guards each callback list while a tick walks it.
        /// </summary>
        Dictionary<int, TimerTracker> timers = new Dictionary<int, TimerTracker>();
        /// <summary>
        /// Auto-startable objects collected from registrations, each object held once. They are
        /// started by AutoStartSources and stopped when the event loop exits.
        /// </summary>
        List<ICanAutoStart> startupObjects = new List<ICanAutoStart>();
        /// <summary>
        /// An unbounded, thread-safe queue of work for the dispatcher thread. Timers, dispatch
        /// sources, the InvokeDispatcher calls and background results all add to it.
        /// </summary>
        BlockingCollection<EventItem> eventQueue = new BlockingCollection<EventItem>();
        BlockingCollection<BackgroundWorkItem> backgroundQueue = new BlockingCollection<BackgroundWorkItem>();

        /// <summary>
        /// A non-generic base, so items with different argument types can share one queue. Source
        /// is passed as the sender.
        /// </summary>
        private abstract class EventItem
        {
            internal object Source;
            internal abstract void Execute(Dispatcher dispatcher);
        }

        private class EventItem<T> : EventItem 
        {
            internal Action<object, T> Callback;
            internal T EventArgs;

            internal override void Execute(Dispatcher dispatcher)
            {
                // A null Callback makes the event a no-op.
                Callback?.Invoke(Source, EventArgs);
            }
        }

        private class TimerTracker
        {
            /// <summary>
            /// The Callbacks list is the same instance that was given to the Timer as its state.
            /// Callbacks added later are therefore seen on the next tick.
            /// </summary>
            internal Timer Timer;
            internal List<TimerTrackerCallback> Callbacks;
        }

        private abstract class TimerTrackerCallback
        {
            internal object Sender;
            internal abstract void Execute(Dispatcher dispatcher);
        }

        private class TimerTrackerCallback<T> : TimerTrackerCallback where T : class
        {
            internal Action<object, T> Callback;

            internal override void Execute(Dispatcher dispatcher)
            {
                // Runs on the dispatcher thread from the tick's event and queues a second event
                // that finally calls the user callback with Sender. That second event has no
                // EventArgs set, so the callback receives null as its argument.
                dispatcher.eventQueue.Add(new EventItem<EventArgs>() { Callback = new Action<object, EventArgs>((o, e) => Callback(Sender, e as T)) });
            }
        }

        /// <summary>
        /// Each subclass runs its Func on the background task and posts only the callback to
        /// eventQueue. The callbacks therefore execute on the dispatcher thread.
        /// </summary>
        private abstract class BackgroundWorkItem
        {
            internal abstract void Execute(Dispatcher dispatcher);                   
            internal object EventArgs { get; set; }
        }

        private class BoolBackgroundWorkItem : BackgroundWorkItem
        {
            internal Func<bool> Action;

            internal Action DefaultCallback;
            internal Action ErrorCallback;

            internal override void Execute(Dispatcher dispatcher)
            {
                // A true result queues the success callback. A false result queues the fail
                // callback only when one was given. If Action throws, nothing is queued and the
                // background loop logs the exception.
                if (Action())
                    dispatcher.eventQueue.Add(new EventItem<EventArgs>() { Callback = (o, e) => DefaultCallback() });
                else if (ErrorCallback != null)
                    dispatcher.eventQueue.Add(new EventItem<EventArgs>() { Callback = (o, e) => ErrorCallback() });
            }
        }

        private class BackgroundWorkItem<T> : BackgroundWorkItem
        {
            internal Func<T> Action;
            internal Action<T> Callback;

            internal override void Execute(Dispatcher dispatcher)
            {
                // The result is captured before queuing, so the callback receives the value
                // computed on the background thread.
                T result = Action();
                dispatcher.eventQueue.Add(new EventItem<EventArgs>() { Callback = (o, e) => Callback(result) });
            }
        }

        private class BackgroundWorkItem<T, ContextType> : BackgroundWorkItem
        {
            internal ContextType Context;

            internal Func<T> Action;
            internal Action<T, ContextType> Callback;

            internal override void Execute(Dispatcher dispatcher)
            {
                T result = Action();
                // Context is stored when the work is submitted and returned together with the
                // result, so one callback can tell several requests apart.
                dispatcher.eventQueue.Add(new EventItem<EventArgs>() { Callback = (o, e) => Callback(result, Context) });
            }
        }

        public Dispatcher(bool runWarmup = true)
        {
            if (runWarmup)
                ServiceFramework.TallelorRuntime.WarmupRuntime();
        }

        /// <summary>
        /// Without an alternative invoker, this call blocks the caller while it runs the event loop
        /// until Stop cancels it. With an invoker, the loop runs on a pool thread and this call
        /// returns at once.
        /// </summary>
        public void StartAndRun(Action<EventHandler> alternativeInvoker = null, bool autoStartDispatcherSources = true, bool autoStopDispatcherSources = true)
        {
            // isStarted and tokenSource must both be set before the background loop is started.
            // Work that was queued earlier is picked up here.
            isStarted = true;
            tokenSource = new CancellationTokenSource();
            if (backgroundQueue.Count > 0)
                StartBackgroundIfNotRunning();

            // Sources are started before the loop begins, so events they raise wait in the queue
            // until the loop runs.
            if (autoStartDispatcherSources)
                AutoStartSources();

            ServiceFramework.TallelorRuntime.ReleaseStartup();


            if (alternativeInvoker == null)
                RunInvokerCore(autoStopDispatcherSources);
            else
            {
                this.alternativeInvoker = alternativeInvoker;
                Task.Run(() => { RunInvokerCore(autoStopDispatcherSources); });
            }
        }

        public void Stop()
        {
            // Timers are disposed under the same lock that their ticks take. Afterwards the token
            // is cancelled. Only the background task is awaited; the event loop ends by itself and
            // runs the auto-stop step.
            lock (timers)
            {
                foreach (var timer in timers)
                {
                    timer.Value.Timer.Dispose(tokenSource.Token.WaitHandle);
                }
            }
            tokenSource?.Cancel();
            backgroundWorkLoop?.Wait();                       
            
        }

        public void RegisterTimerCallback(Action<object, EventArgs> timeElapsedCallback, TimeSpan interval, object source = null)
        {
            // Equivalent to the generic form with EventArgs as the argument type.
            RegisterTimerCallback<EventArgs>(timeElapsedCallback, interval, source);
        }       

        public void RegisterTimerCallback<T>(Action<object, T> timeElapsedCallback, TimeSpan interval, object source = null) where T : class
        {
            ICanAutoStart autoStartable = source as ICanAutoStart;
            if (autoStartable != null)
                AddAutoStartInternal(autoStartable);

            // Timers are shared per whole-millisecond interval, so 1.5 ms and 1.9 ms both use the
            // 1 ms timer; callbacks added later join the existing list, under the lock its tick
            // walks the list with.
            if (timers.TryGetValue((int)interval.TotalMilliseconds, out var tracker))
            {
                lock (timers)
                    tracker.Callbacks.Add(new TimerTrackerCallback<T>() { Callback = timeElapsedCallback, Sender= source });
            }
            else
            {
                // Created once per interval. The timer passes the shared callback list as o, and
                // each tick queues one event per registered callback.
                TimerCallback callback = (object o) =>
                {
                    lock (timers)
                    {
                        var list = o as List<TimerTrackerCallback>;
                        if (list != null)
                        {
                            foreach (var item in list)
                                eventQueue.Add(new EventItem<T>() { Callback = (a, e) => item.Execute(this), Source = item.Sender});
                        }
                    }
                };
                List<TimerTrackerCallback> values = new List<TimerTrackerCallback>() { new TimerTrackerCallback<T>() { Callback = timeElapsedCallback, Sender = source } };
                // The due time and the period are both the interval, so the first tick comes one
                // interval after registration. An interval under 1 ms truncates to 0, and such a
                // timer fires once, immediately.
                timers[(int)interval.TotalMilliseconds] = new TimerTracker()
                {
                    Timer = new Timer(callback, values, (int)interval.TotalMilliseconds, (int)interval.TotalMilliseconds),
                    Callbacks = values,
                };
            }
        }

        public void RegisterCallback(Action<object, EventArgs> callback, IDispatchSource dispatchSource)
        {
            RegisterCallback<EventArgs>(callback, dispatchSource);
        }

        /// <summary>
        /// Subscribes to HandleDispatchMessage, and each raised message becomes an event with the
        /// source as sender. Arguments that are not of type T arrive as null because of the as
        /// cast. Registering the same callback twice queues it twice for each message.
        /// </summary>
        public void RegisterCallback<T>(Action<object, T> callback, IDispatchSource dispatchSource) where T : class
        {
            ICanAutoStart autoStartable = dispatchSource as ICanAutoStart;
            if (autoStartable != null)
                AddAutoStartInternal(autoStartable);

            dispatchSource.HandleDispatchMessage += (o, e) => { eventQueue.Add(new EventItem<T>() { Callback = callback, Source = dispatchSource, EventArgs = e as T }); };
        }

        public void InvokeDispatcher(Action value)
        {
            // Task only fills the generic type slot; the item carries no arguments and the action
            // ignores them.
            eventQueue.Add(new EventItem<Task>() { Callback = (o, e) => value() });
        }

        public void InvokeDispatcher(Action<object, EventArgs> callback)
        {
            eventQueue.Add(new EventItem<EventArgs>() { Callback = callback });
        }

        public void InvokeDispatcher(Action<object, EventArgs> callback, EventArgs args, IDispatchSource source = null)
        {
            eventQueue.Add(new EventItem<EventArgs>() { Source = source, EventArgs = args, Callback = callback });
        }

        public void InvokeDispatcherAsync(Func<bool> action, Action successCallback, Action failCallback = null)
        {
            // Before StartAndRun this call does nothing, and the item waits in the queue until the
            // loop starts.
            StartBackgroundIfNotRunning();
            backgroundQueue.Add(new BoolBackgroundWorkItem() { Action = action, DefaultCallback = successCallback, ErrorCallback = failCallback });
        }

        public void InvokeDispatcherAsync<T>(Func<T> action, Action<T> resultCallback)
        {
            StartBackgroundIfNotRunning();
            backgroundQueue.Add(new BackgroundWorkItem<T>() { Action = action, Callback = resultCallback });
        }

        public void InvokeDispatcherAsync<T, Context>(Func<T> action, Action<T, Context> resultCallback, Context context)
        {
            StartBackgroundIfNotRunning();
            backgroundQueue.Add(new BackgroundWorkItem<T, Context>() { Action = action, Callback = resultCallback, Context = context });
        }

        private void AutoStartSources()
        {
            // Client endpoints that are not yet attached to a runtime are started together in one
            // new runtime with internal services. Endpoints that already have a runtime are left
            // alone, and every other object receives AutoStart with this dispatcher.
            var startupClients = startupObjects.Where(x => x is ITallelorClientEndpoint y && y.CurrentRuntime == null).Select(x => x as ITallelorClientEndpoint);

            ServiceFramework.TallelorRuntime.CreateBuilder().AddClients(startupClients.ToArray()).StartWithInternalServices();

            var others = startupObjects.Where(x => !(x is ITallelorClientEndpoint)).ToList();
            foreach (var item in others)
                item.AutoStart(this);
        }

        private void StartBackgroundIfNotRunning()
        {
            // Creates the background task at most once, and only after StartAndRun.
            if(backgroundWorkLoop == null && isStarted)
            {
                Console.WriteLine("Starting Background Loop");
                backgroundWorkLoop = Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // With an infinite timeout, TryTake blocks until an item arrives.
                            // Cancellation throws OperationCanceledException, which is caught
                            // below so the loop ends quietly.
                            if (!backgroundQueue.TryTake(out var messageData, -1, tokenSource.Token))
                            {
                                break;
                            }
                            // A failing work item is logged and the loop goes on with the next.
                            try
                            {
                                messageData.Execute(this);
                            }
                            catch (Exception ex)
                            {
                                TallelorLogging.LogMessage(TallelorVerbosity.High, "Background work failed: " + ex.Message);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {

                    }
                });
            }
        }
        /// <summary>
        /// Drains eventQueue until the token is cancelled, then auto-stops the collected sources if
        /// that was requested. With an invoker, the loop only hands each item over; whether it
        /// waits for the item to run depends on the invoker.
        /// </summary>
        private void RunInvokerCore(bool autoStopDispatcherSources)
        {
            try
            {

                while (true)
                {
                    if (!eventQueue.TryTake(out var messageData, -1, tokenSource.Token))
                    {
                        break;
                    }
                    if (alternativeInvoker != null)
                        alternativeInvoker((o, e) => InvokeEventItem(messageData));
                    else
                        InvokeEventItem(messageData);
                }
            }
            catch (OperationCanceledException)
            {

            }

            if (autoStopDispatcherSources)
            {
                // AutoStop reaches every collected object, including client endpoints that were
                // started through the runtime rather than through AutoStart.
                foreach (var item in startupObjects)
                {
                    item.AutoStop(this);
                }
            }
        }

        private void InvokeEventItem(EventItem messageData)
        {
            // A failing callback is logged, so the loop goes on with the next event.
            try
            {
                messageData.Execute(this);
            }
            catch (Exception ex)
            {
                TallelorLogging.LogMessage(TallelorVerbosity.High, "Dispatcher event failed: " + ex.Message);
            }
        }

        internal void AddAutoStartInternal(ICanAutoStart autoStartClient)
        {
            // The same source registered for several callbacks is stored, started and stopped only
            // once.
            if (!startupObjects.Contains(autoStartClient))
                startupObjects.Add(autoStartClient);
        }
    }
}

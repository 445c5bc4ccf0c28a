/*
 * Builds, starts and stops groups of messaging endpoints. A builder collects endpoints, and
 * AddClients and AddServices refuse to mix client and service endpoints. Each Start method turns
 * the endpoints into a runtime: they are keyed by service name, registered in a shared static list
 * and connected in turn. Client builders can first start matching services in process, or launch
 * an external executable that starts them from a temporary configuration file. RequestShutdown
 * disconnects the endpoints and sets an event that WaitForShutdown waits on; ShutdownAll does both
 * for each registered runtime.
 */
using Tallelor.Utility;
using Microsoft.Extensions.Hosting.Systemd;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;

namespace Tallelor.ServiceFramework
{
    public class TallelorRuntime
    {
        #region Static Singleton Activities


        /// <summary>
        /// Guards currentRuntimes and each runtime's isRunning flag. C# locks are reentrant, so
        /// ShutdownAll can call RequestShutdown and WaitForShutdown while already holding this
        /// lock.
        /// </summary>
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Holds each runtime from ExecuteRuntime until its WaitForShutdown returns.
        /// </summary>
        private static readonly List<TallelorRuntime> currentRuntimes = new List<TallelorRuntime>();

        public class TallelorRuntimeBuilder
        {
            /// <summary>
            /// Set by AddClients and cleared by AddServices. Once the list is non-empty, the other
            /// kind of Add throws; for example, AddClients followed by AddServices raises
            /// ArgumentException.
            /// </summary>
            private bool isClient = false;
            private string serviceExecutable = string.Empty;
            private readonly List<ITallelorEndPoint> endPoints = new List<ITallelorEndPoint>();

            internal TallelorRuntimeBuilder()
            {

            }

            public TallelorRuntimeBuilder AddClients(params ITallelorClientEndpoint[] endPoints)
            {
                if (this.endPoints.Count() > 0 && !isClient) throw new ArgumentException("Client and Service Endpoints can not be added to the same runtime.");
                isClient = true;
                this.endPoints.AddRange(endPoints);
                return this;
            }

            public TallelorRuntimeBuilder AddServices(params ITallelorServiceEndpoint[] endPoints)
            {
                if (this.endPoints.Count() > 0 && isClient) throw new ArgumentException("Client and Service Endpoints can not be added to the same runtime.");
                isClient = false;
                this.endPoints.AddRange(endPoints);
                return this;
            }

            public TallelorRuntimeBuilder AddServicesFromConfiguration(Tallelor.System.RuntimeConfiguration configuration)
            {
                endPoints.AddRange(CreateServicesFromConfiguration(configuration));
                return this;
            }


            public TallelorRuntimeBuilder SetServiceExecutable(string fileName)
            {
                serviceExecutable = fileName;
                return this;
            }

            public TallelorRuntime StartLocalRuntime()
            {
                var configuration = new Tallelor.System.RuntimeConfiguration();
                foreach (var endPoint in endPoints) configuration.Services.Add(endPoint.ServiceConfig);

                // Runs whatever endpoints were added, clients or services, in a single runtime.
                return ExecuteRuntime(endPoints.ToArray());
            }

            public TallelorRuntime StartWithInternalServices()
            {
                using var timing = new TallelorStopwatch("StartWithInternalServices");

                if (!isClient) throw new ArgumentException("Must specify Client Endpoints for using StartWithInternalServices");
                List<ITallelorServiceEndpoint> serviceEndPoints = new List<ITallelorServiceEndpoint>();
                // Each client endpoint supplies its own default service through
                // CreateDefaultService.
                foreach (ITallelorClientEndpoint endPoint in endPoints) serviceEndPoints.Add(endPoint.CreateDefaultService());
                timing.ResetTiming("Services Created");

                // The services get their own runtime, connected before the clients' runtime. Only
                // the clients' runtime is returned, but both are in currentRuntimes, so
                // ShutdownAll stops the services too.
                ExecuteRuntime(serviceEndPoints.ToArray());

                return ExecuteRuntime(endPoints.ToArray());
            }

            public TallelorRuntime StartWithExternalServices()
            {
                if (!isClient) throw new ArgumentException("Must specify Client Endpoints for using StartWithInternalServices");
                // The executable must exist on disk; it is started with --StartServices followed
                // by the path of the written configuration file.
                if (!File.Exists(serviceExecutable)) throw new ArgumentException("Service Executable not specified. Use SetServiceExecutable to reference an application that accepts --StartServices <RuntimeConfigurationFile> as parameters.");

                var configurationFile = CreateServiceConfiguration();
                // The process is launched without waiting for its services to come up, so the
                // clients connect right after it starts.
                StartProcessExecutable(serviceExecutable, configurationFile);

                return ExecuteRuntime(endPoints.ToArray());
            }

            private List<ITallelorServiceEndpoint> CreateServicesFromConfiguration(Tallelor.System.RuntimeConfiguration config)
            {
                using var timing = new TallelorStopwatch("CreateServicesFromConfiguration");

                var serviceTypes = Utility.ClassLoader.GetItemsWithAttribute<TallelorServiceAttribute>();
                timing.ResetTiming("Service Objects Discovered");

                List<ITallelorServiceEndpoint> result = new List<ITallelorServiceEndpoint>();
                foreach (var item in config.Services)
                {
                    // Compares the attribute's ServiceName with the configured name using exact,
                    // case-sensitive string equality. With no match, FirstOrDefault yields a
                    // default pair whose Value is null, which the next line turns into an
                    // exception.
                    var serviceType = serviceTypes.FirstOrDefault(x => x.Key.ServiceName == item.ServiceName);
                    if (serviceType.Value == null) throw new ArgumentException("Could not find service to match " + item.ServiceName);
                    // Passes the configuration entry to the created type, so each instance gets
                    // its own settings.
                    var service = Utility.ClassLoader.CreateType(serviceType.Value, item) as ITallelorServiceEndpoint;
                    result.Add(service);
                    timing.ResetTiming(service.ServiceConfig.ServiceName + " Added To List");
                }

                return result;
            }

            private string CreateServiceConfiguration()
            {
                var serviceConfiguration = new System.RuntimeConfiguration();
                foreach (var endPoint in endPoints) serviceConfiguration.Services.Add(endPoint.ServiceConfig);
                var jsonData = Tallelor.Utility.JsonUtility.Serialize(serviceConfiguration);
                // A temporary file holding the endpoints' configurations as JSON, for the external
                // process to read.
                var runtimeFile = Tallelor.System.SystemInfo.HardwareInfo.TargetPathInfo.GetTempFileName();
                File.WriteAllText(runtimeFile, jsonData);
                return runtimeFile;
            }

            private void StartProcessExecutable(string executablePath, string configurationFile)
            {
                // On non-Windows systems the file is first made executable, and chmod is waited on
                // so the launch below does not race it.
                if (!OperatingSystem.IsWindows())
                {
                    var chmodInfo = new global::System.Diagnostics.ProcessStartInfo("chmod");
                    chmodInfo.ArgumentList.Add("+x");
                    chmodInfo.ArgumentList.Add(executablePath);
                    global::System.Diagnostics.Process.Start(chmodInfo)!.WaitForExit();
                }

                // Output lines go to the log: standard output at Low verbosity, errors at High,
                // and empty lines are skipped.
                var logProcessItems = new Progress<Tallelor.Utility.CommandOutput>((info) =>
                {
                    if (!string.IsNullOrEmpty(info.Data))
                    {
                        if (!info.Error) TallelorLogging.LogMessage(TallelorVerbosity.Low, "External Process Information: " + info.Data);
                        else TallelorLogging.LogMessage(TallelorVerbosity.High, "External Process Error: " + info.Data);
                    }
                });
                // The returned task is not awaited, so the process runs alongside this one and the
                // method returns at once.
                var task = Task.Run(() => Tallelor.Utility.ProcessUtility.RunProcessAsync(executablePath, "--StartServices " + configurationFile, null, logProcessItems, CancellationToken.None));
            }

        }


        #endregion

        private bool isRunning = false;

        /// <summary>
        /// Keyed by ServiceName. Two endpoints with the same name make Dictionary.Add throw in
        /// ExecuteRuntime before the runtime is registered.
        /// </summary>
        internal Dictionary<string, ITallelorEndPoint> EndPoints { get; init; } = new Dictionary<string, ITallelorEndPoint>();

        // Stays set, so every waiter (a host and ShutdownAll) sees the shutdown.
        readonly ManualResetEvent shutDownEvent = new ManualResetEvent(false);

        /// <summary>
        /// Private, so runtimes come only from the builder through the static ExecuteRuntime.
        /// </summary>
        private TallelorRuntime()
        {

        }

        public void RequestShutdown()
        {
            lock (syncRoot)
            {
                // Endpoints are disconnected once; a repeated call skips this but still sets the
                // event.
                if (isRunning)
                {
                    foreach (var endPoint in EndPoints) endPoint.Value.Disconnect();
                    isRunning = false;
                }
            }
            shutDownEvent.Set();
        }

        /// <summary>
        /// Blocks until RequestShutdown has set the event, then unregisters this runtime so
        /// ShutdownAll no longer sees it.
        /// </summary>
        public void WaitForShutdown()
        {
            shutDownEvent.WaitOne();
            lock (syncRoot) currentRuntimes.Remove(this);

        }

        #region Static/ Local Methods

        private static TallelorRuntime ExecuteRuntime(params ITallelorEndPoint[] endPoints)
        {
            var result = new TallelorRuntime();
            foreach (var endPoint in endPoints)
            {
                // Gives each endpoint a back reference to the runtime that owns it.
                endPoint.CurrentRuntime = result;
                result.EndPoints.Add(endPoint.ServiceConfig.ServiceName, endPoint);
            }
            lock (syncRoot) currentRuntimes.Add(result);
            // Connects after registration, so the runtime is already in currentRuntimes while its
            // endpoints connect.
            result.ExecuteRuntime();
            return result;
        }

        private void ExecuteRuntime()
        {
            foreach (var endPoint in EndPoints) endPoint.Value.Connect();
            // Marks the runtime as started only after every endpoint's Connect has returned.
            isRunning = true;
        }


        /// <summary>
        /// Runs on a pool thread and returns at once; it reads the factory hardware information and
        /// creates a NetMQ poller, keeping neither.
        /// </summary>
        public static void WarmupRuntime()
        {
            Task.Run(() =>
            {
                using var warmup = new TallelorStopwatch("Tallelor Warmup");
                var factoryInfo = Tallelor.System.SystemInfo.HardwareInfo.FactoryInfo;
                var poller = new NetMQ.NetMQPoller();

            });
        }

        #endregion

        public static TallelorRuntimeBuilder CreateBuilder()
        {
            return new TallelorRuntimeBuilder();
        }

        public static void ReleaseStartup()
        {
            // Inform systemd that we're running
            var notifier = new SystemdNotifier();
            // Sends systemd the ready notification, for a host started as a systemd service.
            notifier.Notify(ServiceState.Ready);
            TallelorLogging.LogMessage(TallelorVerbosity.Medium, "Releasing Startup (System Notify)");
        }

        public static void ShutdownAll()
        {
            TallelorRuntime[] list;
            lock (syncRoot)
            {
                // Iterates a copy because WaitForShutdown removes each runtime from
                // currentRuntimes during the loop. Here WaitForShutdown returns at once, since
                // RequestShutdown has just set the event.
                list = currentRuntimes.ToArray();
                foreach (var item in list)
                {
                    item.RequestShutdown();
                    item.WaitForShutdown();

                }
            }
        }
    }
}

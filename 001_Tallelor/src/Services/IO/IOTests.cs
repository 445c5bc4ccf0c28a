/*
 * Console smoke test of the IO service, run in-process. It creates a client, builds a runtime
 * around it and starts the internal services. It then lists every pin and reads all inputs, drives
 * every output, and reads the inputs again so that any change the outputs cause shows up. Last, it
 * returns the digital outputs to Low and shuts the runtime down.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;

namespace Tallelor.Services.IO
{
    /// <summary>
    /// Console test that runs the IO service in-process through a real client.
    /// </summary>
    class IOTests
    {
        /// <summary>
        /// Lists the inputs and outputs, reads each input, sets each output and reads the
        /// inputs back, then shuts the runtime down.
        /// </summary>
        public static void TestIOService()
        {
            Console.WriteLine("Starting Runtimes for IOService Test");
            // Chooses the in-process transport before the client and the runtime are created.
            ConfigurationLoader.SelectRuntimeConfig(TransportType.InProcess);

            IOServiceClient client = new IOServiceClient();

            TallelorRuntime runtime = TallelorRuntime.CreateBuilder()
                .AddClients(client)
                .StartWithInternalServices();

            // The pin objects returned here are reused later as the set requests, so the same
            // objects are changed and sent back.
            var analogIns = client.RetrieveAnalogInputs().AnalogInputs;
            var digitalIns = client.RetrieveDigitalInputs().DigitalInputs;
            var analogOuts = client.RetrieveAnalogOutputs().AnalogOutputs;
            var digitalOuts = client.RetrieveDigitalOutputs().DigitalOutputs;
            Console.WriteLine($"Analog inputs: {string.Join(", ", analogIns.Select(p => p.Pin))}");
            Console.WriteLine($"Digital inputs: {string.Join(", ", digitalIns.Select(p => p.Pin))}");
            Console.WriteLine($"Analog outputs: {string.Join(", ", analogOuts.Select(p => p.Pin))}");
            Console.WriteLine($"Digital outputs: {string.Join(", ", digitalOuts.Select(p => p.Pin))}");

            // This first read is the baseline for the read that follows the output changes.
            ReadInputs(client, analogIns, digitalIns);

            foreach (var output in analogOuts)
            {
                // The object is changed in place and then sent as the request, so the value
                // printed below is the value that was requested.
                output.MilliVolts = 5000;
                var rsp = client.SetAnalogOutput(output);
                Console.WriteLine($"Set analog output {output.Pin} to {output.MilliVolts} mV: {rsp.Ret} {rsp.ErrorDescription}");
            }
            foreach (var output in digitalOuts)
            {
                output.State = PinState.High;
                var rsp = client.SetDigitalOutput(output);
                Console.WriteLine($"Set digital output {output.Pin} to {output.State}: {rsp.Ret} {rsp.ErrorDescription}");
            }

            // Second read, after every output has been driven: analog outputs at 5000 mV and
            // digital outputs High.
            ReadInputs(client, analogIns, digitalIns);

            // Digital outputs are returned to Low before exit. Analog outputs are left at 5000 mV.
            foreach (var output in digitalOuts)
            {
                output.State = PinState.Low;
                var rsp = client.SetDigitalOutput(output);
                Console.WriteLine($"Set digital output {output.Pin} to {output.State}: {rsp.Ret} {rsp.ErrorDescription}");
            }

            Console.WriteLine("Completed IOService Test");
            // The runtime's own shutdown is requested first, then every runtime is shut down.
            runtime.RequestShutdown();
            TallelorRuntime.ShutdownAll();
        }

        static void ReadInputs(IOServiceClient client, List<AnalogInput> analogIns, List<DigitalInput> digitalIns)
        {
            foreach (var input in analogIns)
            {
                var rsp = client.GetAnalogInput(input);
                Console.WriteLine($"Analog input {input.Pin}: {rsp.Value:F3} V {rsp.Ret} {rsp.ErrorDescription}");
            }
            foreach (var input in digitalIns)
            {
                var rsp = client.GetDigitalInput(input);
                Console.WriteLine($"Digital input {input.Pin}: {rsp.Value:F3} V {rsp.Ret} {rsp.ErrorDescription}");
            }
        }
    }
}

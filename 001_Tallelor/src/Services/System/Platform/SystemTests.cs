/*
 * Console test harness for the system service over an in-process transport. Both entry points
 * select the runtime configuration first, then create a SystemServiceClient with a notification
 * handler and start the runtime with it. Each finishes by requesting shutdown and shutting all
 * runtimes down. TestSystemService runs the brightness, buzzer, voltage and touchscreen checks in
 * order, with the USB check behind a local flag. MonitorIgnitionNotification only keeps the
 * runtime alive until a key is pressed, so ignition notifications get printed.
 */
using Tallelor.ServiceFramework;
using Tallelor.System;
using System;
using System.Threading;

namespace Tallelor.Services.System.Platform
{
    class SystemTests
    {
        /// <summary>
        /// This test fully simulates system client use. It mimics diagnostics client by subscribing to
        /// diagnostic messages, simulates the user dialling up brightness, exercises the buzzer, voltage
        /// readings and touchscreen update, and then requests a shutdown of the runtime
        /// </summary>
        public static void TestSystemService()
        {
            Console.WriteLine("Starting Runtimes for SystemService Test");
            //Select the configuration: Reads a configuration file and catalogues the services and clients
            ConfigurationLoader.SelectRuntimeConfig(TransportType.InProcess);

            //Start a SystemServiceClient
            SystemServiceClient client = new SystemServiceClient();
            client.NotificationReceived += Client_NotificationReceived;


            //Actually start the clients and services

            TallelorRuntime runtime = TallelorRuntime.CreateBuilder()
                .AddClients(client)
                .StartWithInternalServices();


            BrightnessTest(client);

            BuzzerTest(client);

            // hasUSB is fixed at false, so USBTest, which needs a USB stick and switches the port
            // role, is skipped.
            bool hasUSB = false;
            if (hasUSB)
            {
                USBTest(client);
            }

            TestIGNPinAndVBat(client);

            TestUpdateTouchscreen(client);

            runtime.RequestShutdown();

            //Clean up any runtimes
            TallelorRuntime.ShutdownAll();
        }


        public static void MonitorIgnitionNotification()
        {
            Console.WriteLine("Starting Runtimes for Ignition Notification Monitor");
            //Select the configuration: Reads a configuration file and catalogues the services and clients
            ConfigurationLoader.SelectRuntimeConfig(TransportType.InProcess);

            //Start a SystemServiceClient
            SystemServiceClient client = new SystemServiceClient();
            client.NotificationReceived += Client_NotificationReceived;

            //Actually start the clients and services
            TallelorRuntime runtime = TallelorRuntime.CreateBuilder()
                .AddClients(client)
                .StartWithInternalServices();

            Console.WriteLine("Press any key to exit.");
            // Blocks the calling thread until a key is pressed while the runtime keeps running.
            Console.ReadKey();
            runtime.RequestShutdown();

            //Clean up any runtimes
            TallelorRuntime.ShutdownAll();
        }

        /// <summary>
        /// Switches the port to host mode with mount point /mnt/stick and waits 20 seconds, so that
        /// on the ST implementation the once-a-second poller can find and mount a stick. It then
        /// switches to device mode with an empty mount point, which stops the poller and unmounts.
        /// The short sleeps let each change settle before the mode is polled.
        /// </summary>
        static private void USBTest(SystemServiceClient client)
        {
            Thread.Sleep(1000);

            Console.WriteLine("Starting USB Role Swapping Test in SystemService");
            client.GetUsbInfo(); //Simulates diagnostics poll current port

            Thread.Sleep(1000);

            //Switch to USB-C host mode
            Console.WriteLine("Setting USB-C port to Host mode for 20 seconds. Check for USB Stick");
            UsbInfo updatedInfo = new UsbInfo { Mode = UsbMode.Host, MountPoint = "/mnt/stick" };
            client.SetUsbInfo(updatedInfo); //Simulates diagnostics update current port
            Thread.Sleep(100);
            client.GetUsbInfo(); //Simulates diagnostics poll updated port

            Thread.Sleep(20000);

            //Switch to USB-C device/gadget mode
            Console.WriteLine("Setting USB-C port to Device mode. Check for Gadget connection");
            updatedInfo.Mode = UsbMode.Device;
            updatedInfo.MountPoint = "";
            client.SetUsbInfo(updatedInfo);
            Thread.Sleep(100);
            client.GetUsbInfo(); //Simulates diagnostics poll updated port

            Console.WriteLine("Completed USB Role Swapping Test in SystemService");
        }

        /// <summary>
        /// Steps through 2000, 1500, 1000 and 500 Hz at 25, 50, 75 and 100 percent volume, reading
        /// the config back a second after each step, then disables the buzzer. Under the ST
        /// implementation's math, the first step writes a 500000 ns period and 62500 ns duty, and
        /// the last a 2000000 ns period and 1000000 ns duty. Because the frequency only falls, the
        /// old duty never exceeds the new period there.
        /// </summary>
        static private void BuzzerTest(SystemServiceClient client)
        {
            Console.WriteLine("Starting Buzzer Test");

            client.GetBuzzerConfig();

            BuzzerConfig buzzer = new BuzzerConfig { IsEnabled = true, FrequencyInHz = 2000, VolumePct = 25 };
            client.SetBuzzerConfig(buzzer);
            Thread.Sleep(1000);
            client.GetBuzzerConfig();

            buzzer.FrequencyInHz = 1500;
            buzzer.VolumePct = 50;
            client.SetBuzzerConfig(buzzer);
            Thread.Sleep(1000);
            client.GetBuzzerConfig();

            buzzer.FrequencyInHz = 1000;
            buzzer.VolumePct = 75;
            client.SetBuzzerConfig(buzzer);
            Thread.Sleep(1000);
            client.GetBuzzerConfig();

            buzzer.FrequencyInHz = 500;
            buzzer.VolumePct = 100;
            client.SetBuzzerConfig(buzzer);
            Thread.Sleep(1000);
            client.GetBuzzerConfig();

            // The object still carries 500 Hz and 100 percent, so only the enable flag differs
            // from the previous call.
            buzzer.IsEnabled = false;
            client.SetBuzzerConfig(buzzer);


            Console.WriteLine("Completed Buzzer Test");

        }

        /// <summary>
        /// Sweeps brightness from 0 to 100 inclusive, 101 steps about 70 ms apart (roughly 7
        /// seconds plus call time), printing the percentage each SetBrightness call returns.
        /// </summary>
        static private void BrightnessTest(SystemServiceClient client)
        {
            Console.WriteLine("Starting Backlight Test in SystemService");
            client.GetBrightness(); //Simulates diagnostics poll current port

            Thread.Sleep(1000);

            //Pretend you are in setting, and you are sliding brightness up, one percent at a time
            BrightnessInfo brightnessToSend = new BrightnessInfo();

            for (int i = 0; i <= 100; ++i) //could be between 0 and 100 depending on component
            {
                brightnessToSend.Percentage = i;
                BrightnessInfo brightnessResponse = client.SetBrightness(brightnessToSend);
                //Wait for call back to verify
                Console.WriteLine($"Set brightness to {brightnessToSend.Percentage}%, response {brightnessResponse.Percentage}%");
                client.GetBrightness();
                Thread.Sleep(70);
            }

            Console.WriteLine("Completed Backlight Test in SystemService");

        }

        /// <summary>
        /// Prints brightness and USB mode replies and ignition on/off notifications; notifications
        /// with any other message ID are ignored.
        /// </summary>
        private static void Client_NotificationReceived(object sender, NotificationEventArgs<SystemMessageTypes.Ids> e)
        {
            if (e.TransportId == SystemMessageTypes.Ids.GetBrightness)
            {
                BrightnessInfo bi = e.NotificationObject as BrightnessInfo;
                Console.WriteLine($"Current Brightness is: {bi.Percentage}");
            }
            else if (e.TransportId == SystemMessageTypes.Ids.GetUsbInfo)
            {
                UsbInfo retInfo = e.NotificationObject as UsbInfo;
                Console.WriteLine($"Current USB Mode is: {retInfo.Mode}");
            }
            else if (e.TransportId == SystemMessageTypes.Ids.IgnitionOffNotification)
            {
                Console.WriteLine($"Client: ignition is off");
            }
            else if (e.TransportId == SystemMessageTypes.Ids.IgnitionOnNotification)
            {
                Console.WriteLine($"Client: ignition is on");
            }
        }


        /// <summary>
        /// Prints the battery and ignition voltages; the ignition state itself is not printed.
        /// </summary>
        private static void TestIGNPinAndVBat(SystemServiceClient client)
        {
            Console.WriteLine("[] Testing GetVBat and GetIGNPin function calls...");
            VoltageValue batteryValue = client.GetVBat();
            Console.WriteLine($"[+] VBAT (milli volts) -> {batteryValue.MilliVolts}");

            IgnitionState ignValue = client.GetIGNPin();
            Console.WriteLine($"[+] IGN Pin (milli volts) -> {ignValue.MilliVolts}");
            Console.WriteLine($"[] DONE Testing GetVBat and GetIGNPin function calls!");
        }

        /// <summary>
        /// Three calls aimed at the three UpdateTouchscreen branches of the ST implementation: both
        /// the .cfg and .fw paths, the .cfg path alone, and two empty paths that only return
        /// version IDs. Which branch actually runs depends on whether the files exist under
        /// /home/root.
        /// </summary>
        private static void TestUpdateTouchscreen(SystemServiceClient client)
        {
            Console.WriteLine($"Testing UpdateTouchscreen function calls...");

            UpdateTouchscreenReply reply = client.UpdateTouchscreen("/home/root/maxtouch.cfg", "/home/root/maxtouch.fw");
            Console.WriteLine($"Status = {reply.ReplyStatus}");
            Console.WriteLine($"Reason = {reply.ReplyReason}");
            Console.WriteLine($"Tested UpdateTouchscreen configuration and firmware update...\n");

            Thread.Sleep(1000);

            UpdateTouchscreenReply reply1 = client.UpdateTouchscreen("/home/root/maxtouch.cfg", "");
            Console.WriteLine($"Status = {reply1.ReplyStatus}");
            Console.WriteLine($"Reason = {reply1.ReplyReason}");
            Console.WriteLine($"Tested UpdateTouchscreen configuration update...\n");

            Thread.Sleep(1000);

            UpdateTouchscreenReply reply2 = client.UpdateTouchscreen("", "");
            Console.WriteLine($"Status = {reply2.ReplyStatus}");
            Console.WriteLine($"Reason = {reply2.ReplyReason}");
            Console.WriteLine($"Tested UpdateTouchscreen update, id only...\n");

            Thread.Sleep(1000);

            Console.WriteLine("Completed UpdateTouchscreen in SystemService");
        }
    }
}

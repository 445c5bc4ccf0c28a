/*
 * Keeps one SystemServiceClient pointed at the selected connection and polls it every five seconds
 * for hardware information. The reply becomes the connection state, color and description shown in
 * the view. Init must be called once: before it, setting Connection only records the value; after
 * it, each change reconfigures the client. Client use is serialized through syncRoot, so polls,
 * reconnects and load or reboot requests do not run at the same time. Reboot and stop requests run
 * on background tasks and report back through the parent view model's process methods.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Tallelor.System;
using Tallelor.Services.System;
using Tallelor.Utility;
using Avalonia.Media;
using timer = System.Timers;
using Tallelor.ServiceFramework;
using Tallelor.CustomerTools.Views;

namespace Tallelor.CustomerTools.ViewModel;

internal class ActiveConnectionViewModel : ViewModelBase
{
    private GetHardwareInformationReply? hardwareInfo;
    public GetHardwareInformationReply? ConnectedHardwareInfo
    {
        get => hardwareInfo;
        set
        {
            hardwareInfo = value;
            OnPropertyChanged(nameof(ConnectedHardwareInfo));
        }
    }

    private SystemServiceClient? client;

    /// <summary>
    /// Fires every 5000 ms. Timer_Tick stops and restarts it, so a slow poll never overlaps the
    /// next one.
    /// </summary>
    private readonly timer.Timer timer = new(5000);
    /// <summary>
    /// Guards client. Monitor locks are reentrant, so Init, Reconnect and Timer_Tick can hold this
    /// lock while StartConnection or Reconnect take it again without deadlocking.
    /// </summary>
    private object syncRoot = new();

    private ConnectionInfo? selectedInfo;
    public ConnectionInfo? Connection
    {
        get => selectedInfo; 
        set
        {
            selectedInfo = value;
            OnPropertyChanged(nameof(Connection));
            // Setting null clears the selection without touching the client.
            if(value is not null)
                Reconnect(value);
        }
    }

    private bool isConnected = false;
    public bool IsConnected
    {
        get => isConnected;
        set
        {
            isConnected = value;
            OnPropertyChanged(nameof(IsConnected));
            // ConnectionColor is derived from IsConnected, so its change is raised here too.
            OnPropertyChanged(nameof(ConnectionColor));
            UpdateConnectedDescription();
        }
    }

    private bool isInstaller = false;
    public bool IsInstaller 
    {
        get => isInstaller; 
        set
        {
            isInstaller = value;
            OnPropertyChanged(nameof(IsInstaller));
        }
    }

    private string connectionDescription = String.Empty;
    public string ConnectionDescription
    {
        get => connectionDescription;
        set
        {
            connectionDescription = value;
            OnPropertyChanged(nameof(ConnectionDescription));
        }
    }

    public ISolidColorBrush ConnectionColor 
    { 
        get => IsConnected ? Brushes.SteelBlue : Brushes.Gray; 
        // The empty setter means the color changes only through IsConnected.
        set {} 
    }

    private bool isInited = false;

    private MainViewModel parentViewModel;
    public ActiveConnectionViewModel(MainViewModel mainViewModel)
    {
        parentViewModel = mainViewModel;
    }

    /// <summary>
    /// Creates or reconfigures the client for the current Connection, then starts polling.
    /// Reconnect does nothing until isInited is set at the end.
    /// </summary>
    public void Init()
    {
        lock (syncRoot)
        {
            StartConnection(Connection);
        }

        timer.Elapsed += Timer_Tick;
        timer.Start();

        isInited = true;
    }

    private void StartConnection(ConnectionInfo? value)
    {
        lock (syncRoot)
        {
            ServiceConfiguration config = new ServiceConfiguration()
            {
                ServiceName = "SystemService",
                ConnectionAddress = value.ConnectionAddress,
            };

            // The first call creates the client and starts the local runtime with it. Later calls
            // only swap the configuration on that same client, so the runtime is started once.
            if (client is null)
            {
                client = new SystemServiceClient(config);
                UpdateConnectedDescription();
                TallelorRuntime.CreateBuilder()
                    .AddClients(client)
                    .StartLocalRuntime();
            }
            else
                client.UpdateConfiguration(config);
        }
    }

    private void Reconnect(ConnectionInfo value)
    {
        if (!isInited)
            return;

        lock (syncRoot)
        {
            StartConnection(value);
        }            
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        try
        {
            timer.Stop();
            lock (syncRoot)
            {
                // ConnectedHardwareInfo is set before IsConnected, so the description rebuilt by
                // the IsConnected setter shows the new reply's application name.
                ConnectedHardwareInfo = client.GetHardwareInformation(2000);
                IsConnected = ConnectedHardwareInfo is not null;
                IsInstaller = ConnectedHardwareInfo is null? false : ConnectedHardwareInfo.IsInstaller;

                // A null reply reapplies the same connection configuration before the next tick.
                if (ConnectedHardwareInfo is null)
                    Reconnect(Connection);
            }
        }
        catch (Exception)
        {
            // A poll that throws marks the display disconnected, and the finally still restarts
            // the timer.
            IsConnected = false;
        }
        finally
        {
            timer.Start();
        }
    }

    internal GetHardwareInformationReply? GetHardwareInformation()
    {
        lock (syncRoot)
        {
            // Runs under the lock, so polls and other client calls wait until this call returns.
            return client.GetHardwareInformation(int.MaxValue);
        }
    }

    internal Task<MessageReplyStatus> LoadApplicationAsync(FileStream stream, bool autoLoad, Progress<FileTransmitProgressInfo> progressString)
    {
        lock (syncRoot)
        {
            // The lock covers only starting the task, not the transfer it performs.
            return client!.LoadApplicationAsync(stream, autoLoad, progressString);
        }
    }

    private void UpdateConnectedDescription()
    {
        // A saved connection with the same address supplies its description; otherwise the raw
        // address is used. For example, connected to a connection saved as Lab running Demo gives
        // "Connected to Lab (Demo)".
        ConnectionInfo? knownConnection = parentViewModel.Connections.ConnectionList.FirstOrDefault(x => x.ConnectionAddress == Connection.ConnectionAddress);
        string connectionString = IsConnected ? "Connected" : "Waiting for Connection";
        string hardwareString = hardwareInfo is not null ? "(" + hardwareInfo?.ApplicationName + ")" : "";
        if (knownConnection is not null)
        {
            ConnectionDescription = $"{connectionString} to {knownConnection.Description} {hardwareString}";
        }
        else
        {
            ConnectionDescription = $"{connectionString} to {Connection.ConnectionAddress} {hardwareString}";
        }
    }

    internal void CancelLoadApplication()
    {
        client.CancelLoadApplication();
    }

    internal void RebootDisplay()
    {
        parentViewModel.Console.ClearConsole();
        parentViewModel.StartProcess(null);
        // The connected state is kept before IsConnected is cleared, so a connected display is
        // rebooted through its SystemService and any other over SSH.
        var wasConnected = IsConnected;
        IsConnected = false;

        // The continuation reports completion whether the request succeeded or threw.
        Task.Run(() =>
        {
            if(wasConnected)
                lock (syncRoot)
                    {
                        client.RequestServiceShutdown(ShutdownTypes.Reboot, 0, int.MaxValue);
                    }
            else
                new RemoteLinuxTools().Reboot(Connection);
        }).ContinueWith((result) =>
        {
            parentViewModel.FinishProcess("Reboot Display Sent");
        });
    }

    internal void StopApplication()
    {
        parentViewModel.Console.ClearConsole();
        parentViewModel.StartProcess(null);
        // Cleared at once; the next poll sets it again from what the display reports.
        IsConnected = false;

        Task.Run(() =>
        {
            // Passes the IsInstaller value from the last poll along with the connection.
            new RemoteLinuxTools().StopApplication(Connection, IsInstaller);
        }).ContinueWith((result) =>
        {
            parentViewModel.FinishProcess("Stop Application Sent");
        });
    }

    #region Popups
    public void ShowConnectionDetails()
    {
        // Acts as a toggle: a second call while the details popup is shown dismisses it.
        if (parentViewModel.Popup.RootPopup is ConnectionDetailsView)
            parentViewModel.Popup.DismissPopup(popupControl: null);
        else
            parentViewModel.Popup.ShowPopup(new ConnectionDetailsView() { DataContext = this});
    }

    public void ClosePopup()
    {
        parentViewModel.Popup.DismissPopup(popupControl: null);
    }
    #endregion
}

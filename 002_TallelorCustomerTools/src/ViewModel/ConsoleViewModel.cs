/*
 * Holds the console text shown over the main view and runs journal watches that stream a remote
 * service's journalctl output into it over SSH. Every change to the text buffer raises
 * ConsoleOutput so the bound view refreshes. A watch runs on a background task and posts each line
 * to the UI thread. It stops on cancel, when the command ends, or when a line contains a watched
 * string. Cancel reaches the running watch through ICanCancel.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Tallelor.System;
using Tallelor.Utility;
using Avalonia;
using Avalonia.Threading;
using Renci.SshNet;

namespace Tallelor.CustomerTools.ViewModel;

internal class ConsoleViewModel : ChildViewModelBase<MainViewModel>, ICanCancel
{
    internal string ConsoleOutput => console.ToString();

    private CancellationTokenSource? cancelToken = null;
    private StringBuilder console = new StringBuilder();

    private bool showConsole = false;
    internal bool ConsoleVisible
    {
        get => showConsole;
        set
        {
            showConsole = value;
            this.OnPropertyChanged(nameof(ConsoleVisible));
        }
    }

    private float consoleOpacity = 0;
    internal float ConsoleOpacity
    {
        get => consoleOpacity;
        set
        {
            consoleOpacity = value;
            this.OnPropertyChanged(nameof(ConsoleOpacity));
        }
    }

    public ConsoleViewModel(MainViewModel parentViewModel):base(parentViewModel) { }

    internal void ShowConsole()
    {
        ConsoleVisible = true;
        ConsoleOpacity = 1;
    }

    /// <summary>
    /// Drops opacity first, then clears visibility one second later. Because it is async void,
    /// callers cannot await it.
    /// </summary>
    internal async void HideConsole(int timeBeforeHideMs = 0)
    {
        await Task.Delay(timeBeforeHideMs);
        ConsoleOpacity = 0;
        await Task.Delay(1000);
        ConsoleVisible = false;
    }

    internal void ClosePopup()
    {
        // The console stays open while the parent shows progress.
        if (!ParentViewModel.ProgressVisible)
            ConsoleVisible = false;
    }

    internal void ClearConsole()
    {
        console.Clear();
        OnPropertyChanged(nameof(ConsoleOutput));
    }

    internal void CopyConsole()
    {
        ((Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!.Clipboard!.SetTextAsync(console.ToString());
    }

    internal void AddConsoleLine(string text)
    {
        // Each line also becomes the parent's status text.
        ParentViewModel.StatusText = text;
        console.AppendLine(text);
        OnPropertyChanged(nameof(ConsoleOutput));
    }

    internal void AddConsoleCharacter(char text)
    {
        console.Append(text);
        OnPropertyChanged(nameof(ConsoleOutput));
    }

    internal void AddConsoleText(string text, bool removeLastLine = false)
    {
        if (removeLastLine)
            console.RemoveToLastLine();
        console.Append(text);
        OnPropertyChanged(nameof(ConsoleOutput));
    }

    internal void TrimLastLine()
    {
        // Removes characters from the end until the last one is a newline, dropping any partial
        // line after the last complete one.
        while (console[console.Length - 1] != '\n')
            console.Remove(console.Length - 1, 1);
        OnPropertyChanged(nameof(ConsoleOutput));
    }

    internal void FetchInstallerJournal(string?  watchForResult = null)
    {
        RunJournalCommandAsync("Installer", "Tallelor.Installer", watchForResult);
    }

    internal void FetchApplicationJournal(string? watchForResult = null)
    {
        RunJournalCommandAsync("Application", "Tallelor.Application", watchForResult);
    }

    private void RunJournalCommandAsync(string name, string serviceName, string? watchForResult = null)
    {
        ClearConsole();
        AddConsoleLine("Watching " + name + " Journal - Press Cancel To Stop Watching");
        AddConsoleLine("");
        // Passes this object as the cancel target, so cancelling in the parent calls Cancel below.
        ParentViewModel.StartProcess(this);

        Task.Run(() =>
        {
            return RunJournalCommand(serviceName, watchForResult);
        }).ContinueWith((result) =>
        {
            // The continuation runs off the UI thread, so the closing line and FinishProcess are
            // marshalled back to it.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                AddConsoleLine("");
                ParentViewModel.FinishProcess("Watch " + name + " Journal Ended");
            }, DispatcherPriority.Normal);
        });
    }

    SshCommand? asyncCommand = null;
    /// <summary>
    /// Blocks until the watch ends and returns asyncResult.IsCompleted as it stands then. A single
    /// string argument arrives as a one-element array that may hold null, hence the per-element
    /// null check.
    /// </summary>
    public bool RunJournalCommand(string serviceName, params string?[] watchForResult)
    {
        cancelToken = new CancellationTokenSource();

        using SshClient sshClient = RemoteLinuxTools.CreateSshClient(ParentViewModel.ActiveConnection.Connection, false);
        // -f follows the journal, so the command keeps running until the connection drops or the
        // stream is closed.
        using var command = asyncCommand = sshClient.CreateCommand("journalctl -u " + serviceName + ".service -f");
        
        var asyncResult = asyncCommand.BeginExecute();

        // leaveOpen is true, so disposing the reader leaves the output stream to the command.
        using var reader = new StreamReader(asyncCommand.OutputStream, Encoding.UTF8, true, 1024, true);
        
        while (!cancelToken.IsCancellationRequested && !asyncResult.IsCompleted)
        {
            try
            {
                string? line = reader.ReadLineAsync(cancelToken.Token).GetAwaiter().GetResult();
                if (line is not null)
                {
                    // The console is bound to the view, so the line is added on the UI thread.
                    Dispatcher.UIThread.Post(() => AddConsoleLine(line), DispatcherPriority.Normal);
                    // For example, watching for "Finished" stops at the first line containing it
                    // by dropping the SSH connection.
                    if (watchForResult is not null &&
                        watchForResult.Count() > 0 &&
                        watchForResult.Any(s => s is not null && line.Contains(s)))
                    {
                        sshClient.Disconnect();
                        break;
                    }
                }
                else
                {
                    // When no line is ready, waits half a second. The token lets Cancel interrupt
                    // the wait, which throws and ends the loop.
                    Task.Delay(500, cancelToken.Token).Wait();
                }
            }
            catch
            {
                // Canceled
                break;
            }
        }
        return asyncResult.IsCompleted;
    }

    public void Cancel()
    {
        cancelToken?.Cancel();
        // Closing the output stream ends a read that is blocked inside the SSH stream.
        asyncCommand?.OutputStream?.Close();
    }
}

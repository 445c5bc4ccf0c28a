/*
 * Drives the desktop app's main window, console, status bar and Spark account popups through the
 * MainViewModel that the window uses as its DataContext, against the Spark server that the
 * collection fixture provides at spark.Url. Start writes a loopback connection list and, unless a
 * remembered login is wanted, settings holding only the server URL, then opens a window and waits
 * until its start-up work ends. The tests run on the UI thread, so Until pumps the dispatcher
 * while it polls and fails after 30 seconds. Dialog and Type act on the visible dialog and popup
 * as a user would, and LogIn waits until projects have loaded or an error dialog appears.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Tallelor.CustomerTools;
using Tallelor.CustomerTools.ViewModel;
using Tallelor.CustomerTools.Views;
using Tallelor.Spark.Client;

namespace Tallelor.Tests;

/// <summary>
/// The desktop app's main window, console, status bar and Spark account screens, driven through the
/// view models the window's MainView joins, against the SparkServer stand-in.
/// </summary>
[Collection("Spark")]
public class CustomerToolsShellTests(SparkStandIn spark)
{
    /// <summary>
    /// Kept so the console test can search the open window's logical tree.
    /// </summary>
    MainWindow window;

    /// <summary>Opens the main window as the app does, with the stand-in as Spark server and a loopback display.</summary>
    MainViewModel Start(bool rememberedLogin = false)
    {
        // The window must not start the system service by itself during these tests.
        Tallelor.Services.System.SystemServiceClient.AutoStartEnabled = false;
        // A single loopback display, so the window connects to nothing outside this machine.
        File.WriteAllText(CustomerToolPaths.GetSettingsPath("ConnectionList.json"), "[{\"description\":\"Loopback\",\"hostName\":\"127.0.0.1\",\"systemServicePort\":1}]");
        // Overwriting the settings with only the URL drops any token saved by an earlier test; a
        // remembered-login start keeps the file.
        if (!rememberedLogin)
            File.WriteAllText(SparkInfo, $"{{\"url\":\"{spark.Url}\"}}");
        window = new MainWindow();
        window.Show();
        // The window's start-up list of updates asks Spark in the background; logged out, its refusal runs
        // the logout of the window of an earlier login, which rewrites the settings file that the next
        // start reads. It ends before the test goes on.
        var vm = (MainViewModel)window.DataContext;
        Until(() => !vm.IsWorking);
        return vm;
    }

    static string SparkInfo => CustomerToolPaths.GetSettingsPath("SparkInfo.json");

    static string RememberedToken => Tallelor.Utility.JsonUtility.Deserialize<SparkSettings>(File.ReadAllText(SparkInfo)).RefreshToken;

    static void Until(Func<bool> done)
    {
        // Each pass runs the queued UI jobs, since posts from other threads only execute when the
        // test thread pumps the dispatcher.
        for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(20))
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>Waits for the dialog, answers it and returns its text.</summary>
    static string Dialog(MainViewModel vm, string title)
    {
        // Waits for the title as well, so a dialog left over from an earlier step is not answered
        // by mistake.
        Until(() => vm.Dialog.DialogVisible && vm.Dialog.DialogTitle == title);
        var text = vm.Dialog.DialogText;
        vm.Dialog.AcceptMessage();
        return text;
    }

    /// <summary>Types into a box of the popup on top, as the user does.</summary>
    internal static void Type(MainViewModel vm, string watermark, string text) =>
        vm.Popup.RootPopup.GetLogicalDescendants().OfType<TextBox>().Single(x => x.Watermark == watermark).Text = text;

    static void LogIn(MainViewModel vm, bool rememberMe = false, string password = SparkStandIn.Password)
    {
        vm.SparkLogin.LoginName = SparkStandIn.Login;
        Type(vm, "Password", password);
        vm.SparkLogin.RememberMe = rememberMe;
        vm.SparkLogin.LoginToSpark();
        // Until the projects have loaded, as a later logout would leave their loading to be refused and log out again.
        Until(() => vm.LoggedIn && !vm.ProgressVisible || vm.Dialog.DialogVisible);
    }

    [AvaloniaFact]
    public void StartsToTheLoginPopupWithTheStandInOnTheServerList()
    {
        var vm = Start();

        Assert.IsType<SparkLoginView>(vm.Popup.RootPopup);
        // The server list offered at login includes this localhost address.
        Assert.Contains("localhost:44395", vm.SparkLogin.SparkUrlList);
        Assert.False(vm.LoggedIn);
        // A fresh login popup shows no validation errors on any of its text boxes.
        Assert.DoesNotContain(vm.Popup.RootPopup.GetLogicalDescendants().OfType<TextBox>(), DataValidationErrors.GetHasErrors);
    }

    [AvaloniaFact]
    public void SignUpRequestsANewAccountAndReturnsToTheLogin()
    {
        var vm = Start();
        vm.SparkLogin.SignUp();
        Assert.IsType<SparkSignupView>(vm.Popup.RootPopup);

        (vm.SparkLogin.LoginName, vm.SparkLogin.FirstName, vm.SparkLogin.LastName, vm.SparkLogin.CompanyName) = ("new@example.com", "Ada", "Lovelace", "Engines");
        vm.SparkLogin.CompleteSignUp();

        Dialog(vm, "Signup Complete");
        Until(() => vm.Popup.RootPopup is SparkLoginView);
    }

    [AvaloniaFact]
    public void ForgotPasswordSendsTheReset()
    {
        var vm = Start();
        vm.SparkLogin.LoginName = SparkStandIn.Login;

        vm.SparkLogin.ForgotPassword();

        Assert.StartsWith("Reset password message sent", Dialog(vm, "Forget Password"));
    }

    [AvaloniaFact]
    public void RememberedLoginLogsInByItselfAtTheNextStart()
    {
        var vm = Start();
        LogIn(vm, rememberMe: true);
        Assert.True(vm.LoggedIn);
        Assert.IsNotType<SparkLoginView>(vm.Popup.RootPopup);

        // Opens a second window without rewriting the settings file, so it starts from the token
        // saved by the first login.
        var next = Start(rememberedLogin: true);

        Assert.True(next.LoggedIn);
        Assert.IsNotType<SparkLoginView>(next.Popup.RootPopup);
        Assert.NotEmpty(RememberedToken);
    }

    [AvaloniaFact]
    public void WrongPasswordShowsTheErrorAndStaysOnTheLoginPopup()
    {
        var vm = Start();

        LogIn(vm, password: "wrong");

        Dialog(vm, "Login Error");
        Assert.False(vm.LoggedIn);
        Assert.IsType<SparkLoginView>(vm.Popup.RootPopup);
    }

    [AvaloniaFact]
    public void OptionsChangeNameAndEmail()
    {
        var vm = Start();
        LogIn(vm);
        vm.OpenOptions();
        Assert.IsType<SparkOptionsView>(vm.Popup.RootPopup);
        Assert.DoesNotContain(vm.Popup.RootPopup.GetLogicalDescendants().OfType<TextBox>(), DataValidationErrors.GetHasErrors);

        (vm.SparkLogin.FirstName, vm.SparkLogin.EmailAddress) = ("Grace", "grace@example.com");
        Type(vm, "Password", SparkStandIn.Password);
        vm.SparkLogin.ChangeInfo();

        // The result of the change arrives in the dialog titled "Update Error", and its text
        // starts with "Success".
        Assert.StartsWith("Success", Dialog(vm, "Update Error"));
        // Reads the account back through the shared client to confirm that the server stored both
        // changes.
        var account = SparkTeamClient.SharedSparkClient.GetAccount();
        Assert.Equal(("Grace", "grace@example.com"), (account.FirstName, account.Email));
    }

    void ChangePassword(MainViewModel vm, string old, string changed, string confirmed)
    {
        Type(vm, "Current password", old);
        Type(vm, "New password", changed);
        Type(vm, "Confirm new password", confirmed);
        vm.SparkLogin.ChangePassword();
    }

    [AvaloniaFact]
    public void OptionsChangePasswordAndBack()
    {
        var vm = Start();
        LogIn(vm);
        vm.OpenOptions();

        ChangePassword(vm, SparkStandIn.Password, "changed-pw", "changed-pw");
        Assert.Contains("was changed", Dialog(vm, "Change Password"));
        // Waits until the popup closes before opening the options again.
        Until(() => vm.Popup.PopupUserControl.Children.Count == 0);
        vm.OpenOptions();
        // Changes the password back, since the fixture's server is shared by the collection and
        // later logins use the original password.
        ChangePassword(vm, "changed-pw", SparkStandIn.Password, SparkStandIn.Password);
        Assert.Contains("was changed", Dialog(vm, "Change Password"));
    }

    [AvaloniaFact]
    public void ChangePasswordRefusesAMismatchedConfirmationAndAWrongOldPassword()
    {
        var vm = Start();
        LogIn(vm);
        vm.OpenOptions();

        ChangePassword(vm, SparkStandIn.Password, "changed-pw", "other-pw");
        // A mismatched confirmation is answered with this exact message, and the wrong old
        // password with a message containing the text checked below.
        Assert.Equal("New passwords do not match.", Dialog(vm, "Change Password"));
        ChangePassword(vm, "wrong", "changed-pw", "changed-pw");
        Assert.Contains("Current Password Not Correct", Dialog(vm, "Change Password"));
    }

    [AvaloniaFact]
    public void LogoutShowsTheLoginPopupAndWipesTheRememberedToken()
    {
        var vm = Start();
        LogIn(vm, rememberMe: true);
        Assert.NotEmpty(RememberedToken);

        vm.OpenOptions();
        vm.SparkLogin.Logout();

        Assert.False(vm.LoggedIn);
        Assert.IsType<SparkLoginView>(vm.Popup.RootPopup);
        // Logging out empties the saved refresh token but leaves the settings file in place.
        Assert.Empty(RememberedToken);
    }

    [AvaloniaFact]
    public void ConsoleShowsLinesAndClearsAndTheStatusBarShowsTextAndBusy()
    {
        var vm = Start();
        // The console's output is read from the last TextBlock inside the ConsoleView.
        var output = window.GetLogicalDescendants().OfType<ConsoleView>().Single().GetLogicalDescendants().OfType<TextBlock>().Last();

        vm.StartProcess();
        vm.Console.AddConsoleLine("first line");
        // The console line reaches the bindings only after the queued UI jobs run.
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.ProgressVisible && vm.Console.ConsoleVisible);
        Assert.Equal("first line", vm.StatusText);
        Assert.Contains("first line", output.Text);

        vm.Console.ClearConsole();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("", output.Text);

        vm.FinishProcess("done");
        // Hiding the progress bar is not checked at once; the test waits for it before reading the
        // status text.
        Until(() => !vm.ProgressVisible);
        Assert.Equal("done", vm.StatusText);
    }
}

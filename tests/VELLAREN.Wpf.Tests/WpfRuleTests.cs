/*
 * Exercises the WPF project's classes without showing a window. It covers the three converters
 * that turn a ConnectionState into a row's button text, enabled flag and label, and a
 * container-built connect window whose row follows a fake OpenVPN process through a cancelled
 * attempt and a reconnect. It also covers the login view model, which hands credentials out
 * through a TaskCompletionSource, the notices text, Command's re-evaluation on property change,
 * and the single-instance pipe server, which runs its callback through a given
 * SynchronizationContext. Expected texts are read from the Strings resources by property name, so
 * the tests follow whatever those resources hold.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using Autofac;
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.DI;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Tests.Crm;
using VELLAREN.WPF;
using VELLAREN.WPF.DI;
using VELLAREN.WPF.Mvvm;
using VELLAREN.WPF.Utils;
using VELLAREN.WPF.ViewModels;
using VELLAREN.WPF.ViewModels.ConnectWindow;
using Xunit;

namespace VELLAREN.Wpf.Tests;

/// <summary>
/// The Windows program's own classes that run without WPF: the profile row converters, the login
/// window's rules, the notices window, the menu command and the single-instance hand-off.
/// </summary>
public class WpfRuleTests
{
    [Theory]
    [InlineData(ConnectionState.Disconnected, nameof(Strings.Connect), true, nameof(Strings.Disconnected))]
    [InlineData(ConnectionState.Connecting, nameof(Strings.Connecting), false, nameof(Strings.ConnectingEllipsis))]
    [InlineData(ConnectionState.Connected, nameof(Strings.Disconnect), true, nameof(Strings.Connected))]
    [InlineData(ConnectionState.Cancelling, nameof(Strings.Cancel), true, nameof(Strings.ConnectingEllipsis))]
    [InlineData(ConnectionState.Pausing, nameof(Strings.Cancel), false, nameof(Strings.ConnectingEllipsis))]
    [InlineData(ConnectionState.Paused, nameof(Strings.Connect), false, nameof(Strings.ConnectingEllipsis))]
    [InlineData(ConnectionState.Disconnecting, nameof(Strings.Disconnecting), false, nameof(Strings.DisconnectingEllipsis))]
    [InlineData(ConnectionState.UsernamePasswordIncorrect, nameof(Strings.Connect), true, nameof(Strings.UsernamePasswordIncorrectMessage))]
    public void ProfileRow_ShowsWhatAClickDoesInEachState(ConnectionState state, string buttonText, bool buttonEnabled, string label)
    {
        // Looks up a Strings property by name through reflection, since InlineData can only carry
        // constants such as nameof.
        string Text(string name) => (string)typeof(Strings).GetProperty(name).GetValue(null);

        Assert.Equal(Text(buttonText), new ConnectionStatusToButtonTextConverter().Convert(state, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal(buttonEnabled, new ConnectionStatusToButtonIsEnabledConverter().Convert(state, typeof(bool), null, CultureInfo.InvariantCulture));
        Assert.Equal(Text(label), new ConnectionStatusToLabelConverter().Convert(state, typeof(string), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void ProfileRow_UnknownState_ShowsItsNumberAndDisablesTheButton()
    {
        // A value that matches none of the declared states.
        var unknown = (ConnectionState)42;

        // Both text converters are expected to fall back to the number's text, and the enabled
        // converter to false.
        Assert.Equal("42", new ConnectionStatusToButtonTextConverter().Convert(unknown, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal("42", new ConnectionStatusToLabelConverter().Convert(unknown, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal(false, new ConnectionStatusToButtonIsEnabledConverter().Convert(unknown, typeof(bool), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void ProfileRow_FollowsTheLibrarysConnection_ACancelledLoginLeavesItConnectableAndAReconnectKeepsItConnected()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The profile asks for a username and password, so the management interface can send a
        // password request during the attempt.
        File.WriteAllText(Path.Combine(folder, "a.ovpn"), "client\nremote 192.0.2.1 1194\nauth-user-pass\n");
        var profiles = new ConnectionProfileManager(Path.Combine(folder, "profiles"));
        profiles.AddProfile("row", Path.Combine(folder, "a.ovpn"));
        var process = new FakeProcessManager();
        var metricsDatabase = Path.Combine(folder, "metrics.db");
        // As the program's container joins them, with the test's OpenVPN, profiles and metrics database.
        var builder = new ContainerBuilder();
        builder.RegisterInstance(process).As<IProcessManager>();
        builder.RegisterType<ConnectWindowViewModel>().AsSelf().SingleInstance();
        builder.RegisterType<ConnectableProfileViewModel>().AsSelf().InstancePerLifetimeScope();
        // Each resolution gets its own ConnectionManager; ExternallyOwned keeps Autofac from
        // disposing it.
        builder.RegisterType<ConnectionManager>().As<IConnectionManager>().WithParameter("wpfStateNames", true).InstancePerDependency().ExternallyOwned();
        CoreContainer.RegisterTypes(builder);
        // Registered after CoreContainer's types so that, under Autofac's last-registration-wins
        // rule, these instances are used for these services.
        builder.RegisterInstance(profiles).As<IConnectionProfileManager>();
        // Writes to the test's own database, which is queried after the first click.
        builder.RegisterInstance(new MetricsClient(null, null, null, metricsDatabase)).As<IMetricsClient>();
        WpfAppContainer.Container = builder.Build();
        new App();
        var window = WpfAppContainer.Container.Resolve<ConnectWindowViewModel>();
        var row = window.ConnectableProfiles.Single();
        // A blocking queue, because PropertyChanged may fire off the test thread; Next waits up to
        // ten seconds for each change.
        var shown = new BlockingCollection<ConnectionState>();
        // Any property change enqueues the row's current state, so each expected sequence lists
        // one entry per change.
        row.PropertyChanged += (_, _) => shown.Add(row.ConnectionState);
        ConnectionState Next() => shown.TryTake(out var state, TimeSpan.FromSeconds(10)) ? state : throw new TimeoutException();
        string Label(ConnectionState state) => (string)new ConnectionStatusToLabelConverter().Convert(state, typeof(string), null, CultureInfo.InvariantCulture);
        (object, object) Button(ConnectionState state) => (new ConnectionStatusToButtonTextConverter().Convert(state, typeof(string), null, CultureInfo.InvariantCulture),
            new ConnectionStatusToButtonIsEnabledConverter().Convert(state, typeof(bool), null, CultureInfo.InvariantCulture));

        // Execute returns while the attempt continues in the background.
        row.ConnectButtonCommand.Execute(null);
        // What the row shows when it changes: the attempt goes on meanwhile.
        var connecting = Next();
        Assert.Equal(ConnectionState.Connecting, connecting);
        Assert.Equal((Strings.ConnectingEllipsis, (Strings.Connecting, (object)false)), (Label(connecting), Button(connecting)));
        using (var connection = DatabaseUtils.OpenConnection(metricsDatabase))
        using (var command = connection.CreateCommand())
        {
            // Exactly one connect-attempt analytic is expected after the first click.
            command.CommandText = "SELECT COUNT(*) FROM analytics WHERE name = 'UI_APP_VPN_CONNECT_ATTEMPT'";
            Assert.Equal(1L, command.ExecuteScalar());
        }
        // Before the process sends anything, the test expects the row to move on to Cancelling.
        Assert.Equal(ConnectionState.Cancelling, Next());
        process.Raise(">PASSWORD:Need 'Auth' username/password");
        // The test expects an unanswered password request to end the attempt: Pausing, then
        // Disconnected, with the row connectable again.
        Assert.Equal(new[] { ConnectionState.Pausing, ConnectionState.Disconnected }, new[] { Next(), Next() });
        Assert.Equal((Strings.Disconnected, (Strings.Connect, (object)true)), (Label(row.ConnectionState), Button(row.ConnectionState)));
        Assert.True(row.IsCurrentProfileActionable && window.ManageProfileButtonEnabled);
        // Remove returns true only if the message was shown, and it also clears the shared list
        // that SecondLaunch expects to be empty.
        Assert.True(System.Windows.MessageBox.Shown.Remove(Strings.ConnectAttemptCancelled));

        row.ConnectButtonCommand.Execute(null);
        Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Cancelling }, new[] { Next(), Next() });
        // A CONNECTED state line followed by RECONNECTING; the row should keep Disconnect enabled
        // and stay among the connected profiles.
        process.Raise(">STATE:1,CONNECTED,SUCCESS,10.214.0.2,192.0.2.1,1194,,");
        process.Raise(">STATE:2,RECONNECTING,ping-restart,,,,,");
        Assert.Equal(new[] { ConnectionState.Connected, ConnectionState.Reconnecting }, new[] { Next(), Next() });
        Assert.Equal((Strings.ReconnectingEllipsis, (Strings.Disconnect, (object)true)), (Label(row.ConnectionState), Button(row.ConnectionState)));
        Assert.Same(row, window.ConnectedProfiles.Cast<object>().Single());
    }

    /// <summary>
    /// Builds a login view model whose close action sets a captured flag; the returned function
    /// reads that flag later.
    /// </summary>
    private static (LoginWindowViewModel ViewModel, TaskCompletionSource<Credentials> Task, Func<bool> Closed) Login(bool usingMfa = false, string echo = "1", string error = null)
    {
        var task = new TaskCompletionSource<Credentials>();
        var closed = false;
        var viewModel = new LoginWindowViewModel(task, usingMfa, null, echo, error) { CloseAction = () => closed = true };
        return (viewModel, task, () => closed);
    }

    [Fact]
    public async Task Login_Ok_HandsTheCredentialsToTheConnection()
    {
        var (viewModel, task, closed) = Login();
        viewModel.Username = "alice";

        // The command parameter holds two password boxes: the password first, then the hidden
        // challenge.
        viewModel.OkButtonCommand.Execute(new object[] { new PasswordBox { Password = "pw" }, new PasswordBox() });

        var credentials = await task.Task;
        Assert.Equal(("alice", "pw", null), (credentials.Username, credentials.Password, credentials.ChallengeResponse));
        Assert.True(closed());
        // Called after the task has already completed, and expected not to throw.
        viewModel.OnWindowClose();
    }

    [Fact]
    public void Login_MissingInput_KeepsTheWindowOpenWithAWarning()
    {
        // With MFA and echo "1", the challenge is taken from the plain box, which is left empty
        // here, so input is missing.
        var (viewModel, task, closed) = Login(usingMfa: true, echo: "1");
        viewModel.Username = "alice";

        viewModel.OkButtonCommand.Execute(new object[] { new PasswordBox { Password = "pw" }, new PasswordBox() });

        Assert.False(task.Task.IsCompleted);
        Assert.False(closed());
        Assert.Equal(Strings.MissingInputFields, viewModel.Message);
        Assert.Same(Brushes.DarkRed, viewModel.MessageColor);
    }

    [Fact]
    public async Task Login_HiddenChallenge_IsReadFromTheSecureBox()
    {
        var (viewModel, task, _) = Login(usingMfa: true, echo: "0");
        viewModel.Username = "alice";
        // With echo "0", this plain-box text should be ignored in favour of the secure box.
        viewModel.ChallengeResponse = "typed in the plain box";

        viewModel.OkButtonCommand.Execute(new object[] { new PasswordBox { Password = "pw" }, new PasswordBox { Password = "123456" } });

        Assert.Equal("123456", (await task.Task).ChallengeResponse);
        Assert.Equal(("Visible", "Collapsed", "Visible"), (viewModel.UsingMFA, viewModel.ChallengePlainText, viewModel.ChallengeHidden));
    }

    [Fact]
    public void Login_AfterAWrongPassword_ShowsTheErrorInRed_AndCancelCancelsTheConnect()
    {
        var (viewModel, task, closed) = Login(error: Strings.UsernamePasswordIncorrectMessage);

        Assert.Equal((Strings.UsernamePasswordIncorrectMessage, Brushes.DarkRed), (viewModel.Message, viewModel.MessageColor));
        Assert.Equal(("Collapsed", "Collapsed"), (viewModel.UsingMFA, viewModel.ChallengeHidden));

        // Cancel followed by closing the window should leave the credentials task cancelled.
        viewModel.CancelButtonCommand.Execute(null);
        viewModel.OnWindowClose();

        Assert.True(task.Task.IsCanceled);
        Assert.True(closed());
    }

    [Fact]
    public void ThirdPartyNotices_AreReadFromTheFileBesideTheProgram()
    {
        var viewModel = new AttributionWindowViewModel();

        // Reads the notices file copied beside the test binaries.
        Assert.StartsWith("THIRD PARTY NOTICES", viewModel.AttributionContent);
        Assert.Contains("Grpc.Net.Client", viewModel.AttributionContent);
    }

    private class Flag : INotifyPropertyChanged
    {
        /// <summary>
        /// A plain field; Set raises PropertyChanged for it by hand.
        /// </summary>
        public bool Enabled;
        public event PropertyChangedEventHandler PropertyChanged;
        public void Set(bool enabled)
        {
            Enabled = enabled;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
        }
    }

    [Fact]
    public void MenuCommand_FollowsItsViewModel()
    {
        var flag = new Flag();
        object executedWith = null;
        // The third argument is the object Command watches. One Set call is expected to raise
        // CanExecuteChanged exactly once.
        var command = new Command(parameter => executedWith = parameter, () => flag.Enabled, flag);
        var changes = 0;
        command.CanExecuteChanged += (_, _) => changes++;

        flag.Set(true);
        command.Execute("menu");

        Assert.Equal(1, changes);
        Assert.True(command.CanExecute(null));
        Assert.Equal("menu", executedWith);
    }

    /// <summary>
    /// Runs each posted callback inline on the posting thread, then signals the test.
    /// </summary>
    private class QueueContext : SynchronizationContext
    {
        public readonly TaskCompletionSource<bool> Posted = new TaskCompletionSource<bool>();
        public override void Post(SendOrPostCallback d, object state)
        {
            // The callback runs before the signal, so broughtToFront is already set when the
            // awaiting test resumes.
            d(state);
            Posted.TrySetResult(true);
        }
    }

    [Fact]
    public async Task SecondLaunch_BringsTheFirstInstanceToTheFront()
    {
        var context = new QueueContext();
        var broughtToFront = false;
        var server = new DeDuplicateNamedPipeServer();
        server.StartNamedPipeServer(context, () => broughtToFront = true);
        try
        {
            // The second-launch path contacts the running server, and the test waits until the
            // server's callback has been posted.
            DeDuplicateNamedPipeServer.ShowConnectWindowOfExistingInstance();
            await context.Posted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // Stopped in finally so the pipe server does not outlive a failed or timed-out test.
            server.Stop();
        }

        Assert.True(broughtToFront);
        // A successful hand-off should show no message box.
        Assert.Empty(System.Windows.MessageBox.Shown);
    }
}

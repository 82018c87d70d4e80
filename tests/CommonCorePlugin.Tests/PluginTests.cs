/*
 * Drives PluginMain against a StandInApplication and checks which state changes its tasks cause.
 * Each test gets a fresh app whose StateChanged events are appended to states, so expectations
 * list every step in order, and one StringWriter collects logger and console output. StopApp
 * leaves the app NotRunning with an empty record, and FailingApplication stands in where update or
 * restart must throw.
 */
using System.Reflection;
using ModuleShared;
using StandIn;
using static ModuleShared.ApplicationState;

namespace CommonCorePlugin.Tests
{
	public class PluginTests
	{
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
		private readonly StringWriter output = new();
		private readonly List<ApplicationState> states = new();
		private readonly StandInApplication app;
		private readonly PluginMain plugin;

		public PluginTests()
		{
			app = new StandInApplication(output);
			app.StateChanged += (_, e) => states.Add(e.NextState);
			plugin = new PluginMain(app, new ConsoleLogger(output));
		}

		private async Task StopApp()
		{
			app.Stop();
			await app.WaitForStateAsync(NotRunning).WaitAsync(Timeout);
			states.Clear();
		}

		[Fact]
		public async Task LoadsAndHandsBackWebMethods()
		{
			Assert.IsType<WebMethods>(await plugin.InitAsync());
			Assert.False(plugin.HasFrontendContent);
			Assert.Empty(plugin.SettingStores);
		}

		[Theory]
		[InlineData(true, false)]
		[InlineData(false, true)]
		public void OffersTasksByContext(bool joinTracking, bool console)
		{
			var checkedPlugin = new PluginMain(new StandInApplication(output, joinTracking, console), new ConsoleLogger(output));
			// Finds the context checks as non-public statics by name, as the host would through
			// the attribute's Context; a public one would not be found and the null-forgiving call
			// would throw.
			bool Check(string name) => (bool)typeof(PluginMain).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { checkedPlugin })!;
			Assert.Equal(joinTracking, Check("HasJoinTracking"));
			Assert.Equal(console, Check("HasWriteableConsole"));
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public async Task UpdateAndRestartStartsAgainOnlyIfItWasRunning(bool running)
		{
			if (!running)
				await StopApp();
			await plugin.UpdateAndRestart().WaitAsync(Timeout);
			var updated = new[] { Updating, NotRunning };
			// A running app is expected to be stopped first and started again afterwards; a
			// stopped one only passes through Updating back to NotRunning.
			Assert.Equal(running ? [Stopping, NotRunning, .. updated, Starting, Running] : updated, states);
		}

		[Theory]
		[InlineData(nameof(PluginMain.RestartIfEmpty), true, new[] { Stopping, NotRunning, Starting, Running })]
		[InlineData(nameof(PluginMain.RestartIfEmpty), false, new ApplicationState[0])]
		[InlineData(nameof(PluginMain.StopIfEmpty), true, new[] { Stopping, NotRunning })]
		[InlineData(nameof(PluginMain.StopIfEmpty), false, new ApplicationState[0])]
		public async Task ActsOnlyWhenEmpty(string task, bool empty, ApplicationState[] expected)
		{
			if (!empty)
				app.Join("alice");
			typeof(PluginMain).GetMethod(task)!.Invoke(plugin, null);
			// A restart is four 500 ms steps, 2000 ms in all, so 3000 ms leaves room for it to
			// finish, and for nothing to happen in the non-empty cases.
			await Task.Delay(3000);
			Assert.Equal(expected, states);
		}

		[Theory]
		[InlineData(nameof(PluginMain.ScheduleEmptyUpdate), false)]
		[InlineData(nameof(PluginMain.ScheduleEmptyRestart), false)]
		[InlineData(nameof(PluginMain.ScheduleEmptyUpdate), true)]
		[InlineData(nameof(PluginMain.ScheduleEmptyRestart), true)]
		public async Task ScheduledTaskWaitsForLastUserAndIsDroppedByStop(string task, bool stopBetween)
		{
			app.Join("alice");
			app.Join("bob");
			// Invoke returns null for a void method, so the cast and fallback let the same line
			// serve tasks that return a Task and those that do not.
			await ((Task?)typeof(PluginMain).GetMethod(task)!.Invoke(plugin, null) ?? Task.CompletedTask);
			app.Leave("alice");
			await Task.Delay(700);
			Assert.Empty(states);
			if (stopBetween)
				await StopApp();
			app.Leave("bob");
			if (stopBetween)
			{
				await Task.Delay(700);
				Assert.Empty(states);
				return;
			}

			// The update sequence passes NotRunning twice; the wait for Running is registered
			// after the first NotRunning, so it ends only after the final start.
			await app.WaitForStateAsync(NotRunning).WaitAsync(Timeout);
			await app.WaitForStateAsync(Running).WaitAsync(Timeout);
			Assert.Equal(task == nameof(PluginMain.ScheduleEmptyUpdate) ? [Stopping, NotRunning, Updating, NotRunning, Starting, Running] : new[] { Stopping, NotRunning, Starting, Running }, states);
		}

		[Theory]
		[InlineData(nameof(PluginMain.ScheduleEmptyUpdate))]
		[InlineData(nameof(PluginMain.ScheduleEmptyRestart))]
		public async Task ScheduledTaskThatFailsOnLastLeaveIsLogged(string task)
		{
			var failing = new FailingApplication();
			var failingPlugin = new PluginMain(failing, new ConsoleLogger(output));
			await ((Task?)typeof(PluginMain).GetMethod(task)!.Invoke(failingPlugin, null) ?? Task.CompletedTask);
			failing.LeaveAll();
			// Asserted right after LeaveAll, so the expected warning must be written during the
			// UserLeaves event itself, before anything else reaches the output.
			Assert.StartsWith("Warning: ", output.ToString());
			Assert.Contains("failed to start", output.ToString());
		}

		/// <summary>
		/// An application with one user whose update and restart throw.
		/// </summary>
		private class FailingApplication : IApplicationWrapper, IHasSimpleUserList
		{
			private readonly List<string> users = new() { "alice" };
			/// <summary>
			/// Subscriptions to StateChanged are dropped and WaitForStateAsync ends at once, so
			/// nothing waits on a state that never comes; only the throwing Update and Restart
			/// matter.
			/// </summary>
			public event EventHandler<ApplicationStateChangeEventArgs>? StateChanged { add { } remove { } }
			public event EventHandler<UserEventArgs>? UserLeaves;
			public ApplicationState State => Running;
			public bool HasJoinTracking => true;
			public IReadOnlyCollection<string> Users => users;
			public void Stop() { }
			public void Restart() => throw new InvalidOperationException("failed to start");
			public Task Start() => Task.CompletedTask;
			public RunningTask? Update() => throw new InvalidOperationException("failed to start");
			public Task WaitForStateAsync(params ApplicationState[] states) => Task.CompletedTask;

			public void LeaveAll()
			{
				users.Clear();
				UserLeaves?.Invoke(this, new UserEventArgs());
			}
		}

		[Fact]
		public async Task WaitForAppStateWaitsOrTimesOut()
		{
			// The second argument is in seconds, as the reason shows; the app is already Running,
			// so the first call succeeds at once, while NotRunning cannot come within 1 second and
			// fails.
			Assert.Equal(TaskState.Success, (await plugin.WaitForAppState(Running, 3000000)).State);
			var timedOut = await plugin.WaitForAppState(NotRunning, 1);
			Assert.Equal(TaskState.Failed, timedOut.State);
			Assert.Contains("within 1 seconds", timedOut.Reason);
			app.Stop();
			Assert.Equal(TaskState.Success, (await plugin.WaitForAppState(NotRunning).WaitAsync(Timeout)).State);
		}

		[Fact]
		public void StateConditionsMatchTheState()
		{
			Assert.Equal(TaskState.Success, plugin.IfAppState(Running).State);
			Assert.Equal(TaskState.Success, plugin.ElseIfAppState(Running).State);
			Assert.Equal(TaskState.SilentFailure, plugin.IfNotAppState(Running).State);
			var notMet = plugin.IfAppState(NotRunning);
			Assert.Equal(TaskState.SilentFailure, notMet.State);
			Assert.True(notMet.Status);
			Assert.Equal("Application is in state Running, not NotRunning", notMet.Reason);
			Assert.Equal(TaskState.Success, plugin.IfNotAppState(NotRunning).State);
		}

		[Fact]
		public async Task CommandWithWarningsWritesTheOneHourMessageAtOnce()
		{
			// Only the first message is expected on the console within 500 ms; a message of only
			// whitespace is expected to write nothing, checked on a separate writer so earlier
			// output cannot interfere.
			plugin.CommandWithWarnings("Restart in one hour", "", "", "", "", "", "restart");
			await Task.Delay(500);
			Assert.Equal($"Console: Restart in one hour{Environment.NewLine}", output.ToString());
			var blank = new StringWriter();
			new PluginMain(new StandInApplication(blank), new ConsoleLogger(blank)).CommandWithWarnings(" ", "", "", "", "", "", "restart");
			await Task.Delay(500);
			Assert.Empty(blank.ToString());
		}
	}
}

/*
 * Provides scheduler tasks that act on a wrapped application: updating, restarting or stopping it,
 * branching on conditions, waiting, sending timed console messages and sending Wake-on-LAN
 * packets. The constructor finds optional capabilities by casting the application, and subscribes
 * to state changes and, if users are tracked, to user departures. ScheduleEmptyUpdate and
 * ScheduleEmptyRestart set the PendingUpdate and PendingRestart flags when users are present. The
 * leave handler runs the deferred action once the list is empty. A Crashed or NotRunning state
 * clears both flags. The static HasJoinTracking and HasWriteableConsole checks are named as the
 * context of the tasks that need those capabilities.
 */
using ModuleShared;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace CommonCorePlugin
{
	public class PluginMain : AMPPlugin
	{
		private readonly ILogger log;
		/// <summary>
		/// Null when the application does not implement IHasSimpleUserList; the leave handler's
		/// UserList! relies on the handler being subscribed only when this is non-null.
		/// </summary>
		private IHasSimpleUserList? UserList { get; }
		/// <summary>
		/// Set only while users are present. If both flags are set when the server empties, the
		/// update branch runs and PendingRestart stays set.
		/// </summary>
		private bool PendingUpdate;
		private bool PendingRestart;

		public override bool HasFrontendContent => false;
		public override IEnumerable<SettingStore> SettingStores => Array.Empty<SettingStore>();
		public IApplicationWrapper App { get; }
		private IHasWriteableConsole? Console { get; }
		/// <summary>
		/// The address that SendWakeOnLan sends the packet to.
		/// </summary>
		public IPAddress WakeOnLanAddress { get; set; } = IPAddress.Broadcast;

		/// <summary>
		/// The scheduler passes the plugin instance as an object, so each check casts it back and
		/// treats a missing capability as false.
		/// </summary>
		private static bool HasJoinTracking(object context) => ((PluginMain)context).UserList?.HasJoinTracking == true;
		private static bool HasWriteableConsole(object context) => ((PluginMain)context).Console?.HasWriteableConsole == true;

		public PluginMain(IApplicationWrapper app, ILogger log)
		{
			App = app;
			this.log = log;
			app.StateChanged += App_StateChanged;
			Console = app as IHasWriteableConsole;
			UserList = app as IHasSimpleUserList;
			if (UserList is not null)
				UserList.UserLeaves += UserList_UserLeaves;
		}

		private void App_StateChanged(object? sender, ApplicationStateChangeEventArgs e)
		{
			// Clear pending actions if the application is stopped, as they no longer apply
			if (e.NextState is ApplicationState.Crashed or ApplicationState.NotRunning)
			{
				PendingUpdate = false;
				PendingRestart = false;
			}
		}

		/// <summary>
		/// async void because it is an event handler; an exception from UpdateAndRestart here
		/// cannot be awaited by the raiser, so it is logged.
		/// </summary>
		private async void UserList_UserLeaves(object? sender, UserEventArgs e)
		{
			try
			{
				// The deferred action runs only if the list is empty when the event is handled.
				// The flag is cleared before awaiting so that another leave event during the
				// update does not start a second one.
				if (PendingUpdate && UserList!.Users.Count == 0)
				{
					PendingUpdate = false;
					await UpdateAndRestart();
				}
				else if (PendingRestart && UserList!.Users.Count == 0)
				{
					PendingRestart = false;
					App.Restart();
				}
			}
			catch (Exception ex)
			{
				log.Warning("Failed to run the update or restart pending until the server was empty");
				log.WriteException(ex);
			}
		}

		/// <summary>
		/// The web methods share this plugin's application wrapper; the task completes immediately.
		/// </summary>
		public override Task<WebMethodsBase?> InitAsync()
			=> Task.FromResult<WebMethodsBase?>(new WebMethods(App));

		[ScheduleableTask("Update the application and restart it if it was previously running", "Application")]
		public async Task UpdateAndRestart()
		{
			// Captured before Stop, because after stopping the state would always read as not
			// running.
			bool wasRunning = App.State == ApplicationState.Running;
			App.Stop();
			// A stop can end in either state, so both are accepted before updating.
			await App.WaitForStateAsync(ApplicationState.NotRunning, ApplicationState.Crashed);
			// Update may return null, in which case nothing is awaited and the code moves straight
			// on.
			await (App.Update()?.WaitForCompletionAsync() ?? Task.CompletedTask);
			// Waits again for NotRunning so the application is idle after the update before it is
			// started.
			await App.WaitForStateAsync(ApplicationState.NotRunning);
			// An application that was stopped beforehand stays stopped after the update.
			if (wasRunning)
				await App.Start();
		}

		[ScheduleableTask("Restart the application server, but only if it is empty", "Application", context: nameof(HasJoinTracking))]
		public void RestartIfEmpty()
		{
			// Without user tracking this does nothing, whereas ScheduleEmptyRestart restarts
			// immediately in that case.
			if (UserList is null) return;
			if (UserList.Users.Count != 0) return;
			App.Restart();
		}

		[ScheduleableTask("Stop the application server, but only if it is empty", "Application", context: nameof(HasJoinTracking))]
		public void StopIfEmpty()
		{
			if (UserList is null) return;
			if (UserList.Users.Count != 0) return;
			App.Stop();
		}

		[ScheduleableTask("Schedule an update and restart once the last user leaves, or immediately if empty.", "Application", context: nameof(HasJoinTracking))]
		public async Task ScheduleEmptyUpdate()
		{
			// Without user tracking there is no way to wait for the server to empty, so the update
			// runs at once.
			if (UserList is null)
			{
				await UpdateAndRestart();
				return;
			}

			if (UserList.Users.Count != 0)
				PendingUpdate = true;
			else
				await UpdateAndRestart();
		}

		[ScheduleableTask("Schedule a restart once the last user leaves, or immediately if empty.", "Application", context: nameof(HasJoinTracking))]
		public void ScheduleEmptyRestart()
		{
			if (UserList is null)
			{
				App.Restart();
				return;
			}

			if (UserList.Users.Count != 0)
				PendingRestart = true;
			else
				App.Restart();
		}

		[ScheduleableTask("Wait for the application to be in a specific state", "Conditions")]
		public async Task<RunningTask> WaitForAppState([ParameterDescription("The state to wait for")] ApplicationState State, [ParameterDescription("The timeout duration in whole seconds, < 0 to wait indefinitely")] int TimeoutSeconds = 0)
		{
			// Only a positive timeout races against a delay; zero, the default, and negative
			// values wait with no limit. For example, 30 races a 30-second delay, and on timeout
			// the state wait is left running while the task reports failure.
			if (TimeoutSeconds > 0)
			{
				var timeoutTask = Task.Delay(TimeSpan.FromSeconds(TimeoutSeconds));
				var appStateTask = App.WaitForStateAsync(State);
				var completed = await Task.WhenAny(timeoutTask, appStateTask);
				if (completed == timeoutTask)
					return RunningTask.FailureReason($"Timed out waiting for application to reach state {State} within {TimeoutSeconds} seconds.");
				return RunningTask.Success;
			}
			else
			{
				await App.WaitForStateAsync(State);
				return RunningTask.Success;
			}
		}

		[ScheduleableTask("If the application is in a specific state", "Conditions", createsScope: true)]
		public RunningTask IfAppState([ParameterDescription("The state to check for")] ApplicationState State)
		{
			// Status stays true and the outcome is carried in State. A mismatch is reported as a
			// SilentFailure with a Reason, not as an error.
			var task = new RunningTask(null!) { Status = true };
			if (App.State == State)
				task.State = TaskState.Success;
			else
			{
				task.State = TaskState.SilentFailure;
				task.Reason = $"Application is in state {App.State}, not {State}";
			}

			return task;
		}

		[ScheduleableTask("Else if the application is in a specific state", "Conditions", createsScope: true, closesScope: true)]
		public RunningTask ElseIfAppState([ParameterDescription("The state to check for")] ApplicationState State)
		{
			// Runs the same check as IfAppState; only the attribute, which also closes the
			// previous scope, differs.
			return IfAppState(State);
		}

		[ScheduleableTask("If the application is *not* in a specific state", "Conditions", createsScope: true)]
		public RunningTask IfNotAppState([ParameterDescription("The state to check for")] ApplicationState State)
		{
			var task = new RunningTask(null!) { Status = true };
			if (App.State != State)
				task.State = TaskState.Success;
			else
			{
				task.State = TaskState.SilentFailure;
				task.Reason = $"Application is in state {App.State}, which is the excluded state";
			}

			return task;
		}

		public enum IfOperators
		{
			Equals,
			NotEquals,
			Contains,
			DoesNotContain,
			GreaterThan,
			LessThan,
			GreaterThanOrEqual,
			LessThanOrEqual,
			RegexMatch,
		}

		[ScheduleableTask("If condition is met", "Conditions", "If {ValueToCheck} {Operation} {ValueToCompare}", createsScope: true)]
		public static RunningTask IfCondition([ParameterDescription("The value to check")] string ValueToCheck, [ParameterDescription("How to compare the values")] IfOperators Operation, [ParameterDescription("The value to compare against")] string ValueToCompare)
		{
			// Equals and Contains compare strings ordinally and case-sensitively. The four numeric
			// operators parse both values with the invariant culture, so '.' is the decimal point
			// and text that is not a number throws out of the task. RegexMatch treats
			// ValueToCompare as an unanchored pattern. For example, "2.5" GreaterThan "10"
			// compares 2.5 with 10, yields false, and ends as a SilentFailure with the reason
			// "Condition not met: 2.5 GreaterThan 10".
			var task = new RunningTask(null!) { Status = true };
			bool result = false;
			switch (Operation)
			{
				case IfOperators.Equals:
					result = ValueToCheck == ValueToCompare;
					break;
				case IfOperators.NotEquals:
					result = ValueToCheck != ValueToCompare;
					break;
				case IfOperators.Contains:
					result = ValueToCheck.Contains(ValueToCompare);
					break;
				case IfOperators.DoesNotContain:
					result = !ValueToCheck.Contains(ValueToCompare);
					break;
				case IfOperators.GreaterThan:
					result = double.Parse(ValueToCheck, CultureInfo.InvariantCulture) > double.Parse(ValueToCompare, CultureInfo.InvariantCulture);
					break;
				case IfOperators.LessThan:
					result = double.Parse(ValueToCheck, CultureInfo.InvariantCulture) < double.Parse(ValueToCompare, CultureInfo.InvariantCulture);
					break;
				case IfOperators.GreaterThanOrEqual:
					result = double.Parse(ValueToCheck, CultureInfo.InvariantCulture) >= double.Parse(ValueToCompare, CultureInfo.InvariantCulture);
					break;
				case IfOperators.LessThanOrEqual:
					result = double.Parse(ValueToCheck, CultureInfo.InvariantCulture) <= double.Parse(ValueToCompare, CultureInfo.InvariantCulture);
					break;
				case IfOperators.RegexMatch:
					result = Regex.IsMatch(ValueToCheck, ValueToCompare);
					break;
			}

			task.State = result ? TaskState.Success : TaskState.SilentFailure;
			if (!result)
				task.Reason = $"Condition not met: {ValueToCheck} {Operation} {ValueToCompare}";
			return task;
		}

		[ScheduleableTask("Else if condition is met", "Conditions", "Else if {ValueToCheck} {Operation} {ValueToCompare}", createsScope: true, closesScope: true)]
		public static RunningTask ElseIfCondition([ParameterDescription("The value to check")] string ValueToCheck, [ParameterDescription("How to compare the values")] IfOperators Operation, [ParameterDescription("The value to compare against")] string ValueToCompare)
		{
			// Same evaluation as IfCondition; the attribute additionally closes the preceding
			// scope.
			return IfCondition(ValueToCheck, Operation, ValueToCompare);
		}

		[ScheduleableTask("Stop processing this trigger")]
		public static RunningTask StopTrigger()
		{
			// Unlike the condition tasks, this returns Status false.
			return new RunningTask(null!) { Status = false };
		}

		[ScheduleableTask("End if", "Conditions", closesScope: true)]
		public static void EndIf()
		{
			// astonishingly, nothing happens here
		}

		[ScheduleableTask("Wait", "Utilities", "Wait for {Seconds} seconds")]
		public static Task Wait(double Seconds)
		{
			// Seconds are converted to whole milliseconds, truncating: 1.5 gives 1500 and 0.0004
			// gives 0.
			return Task.Delay((int)(Seconds * 1000));
		}

		[ScheduleableTask("Run a command in one hour, with warnings (non-blocking)", "Application", context: nameof(HasWriteableConsole))]
		public void CommandWithWarnings(string OneHour, string ThirtyMins, string FiveMins, string OneMin, string ThirtySecs, string FiveSecs, string Command)
		{
			if (Console is null) return;
			// Started in the background and not awaited, so the scheduler continues immediately
			// and exceptions from the background task are not observed here.
			Task.Run(() => DoCommandWithWarnings(OneHour, ThirtyMins, FiveMins, OneMin, ThirtySecs, FiveSecs, Command));
		}

		private async Task DoCommandWithWarnings(string OneHour, string ThirtyMins, string FiveMins, string OneMin, string ThirtySecs, string FiveSecs, string Command)
		{
			if (Console is null) return;
			if (!string.IsNullOrWhiteSpace(OneHour))
				Console.WriteLine(OneHour);
			// The delays are cumulative: 30 + 25 + 4 minutes plus 30 + 25 + 5 seconds totals one
			// hour. Each message therefore appears at its named time before Command, and a blank
			// message is skipped without changing the timing.
			await Task.Delay(new TimeSpan(0, 30, 0));
			if (!string.IsNullOrWhiteSpace(ThirtyMins))
				Console.WriteLine(ThirtyMins);
			await Task.Delay(new TimeSpan(0, 25, 0));
			if (!string.IsNullOrWhiteSpace(FiveMins))
				Console.WriteLine(FiveMins);
			await Task.Delay(new TimeSpan(0, 4, 0));
			if (!string.IsNullOrWhiteSpace(OneMin))
				Console.WriteLine(OneMin);
			await Task.Delay(new TimeSpan(0, 0, 30));
			if (!string.IsNullOrWhiteSpace(ThirtySecs))
				Console.WriteLine(ThirtySecs);
			await Task.Delay(new TimeSpan(0, 0, 25));
			if (!string.IsNullOrWhiteSpace(FiveSecs))
				Console.WriteLine(FiveSecs);
			await Task.Delay(new TimeSpan(0, 0, 5));
			if (!string.IsNullOrWhiteSpace(Command))
				Console.WriteLine(Command);
		}

		[ScheduleableTask("Send a Wake-On-LAN packet", "Network")]
		public ActionResult SendWakeOnLan(string MACAddress)
		{
			// Requires six two-digit hex pairs, each separated by '-' or ':'. Mixed separators
			// such as "00-11:22-33:44-55" are accepted, because the split below handles both.
			if (!Regex.IsMatch(MACAddress, @"^([0-9A-Fa-f]{2}[-:]){5}([0-9A-Fa-f]{2})$"))
				return ActionResult.FailureReason("Invalid MAC address specified");

			string[] macBytes = MACAddress.Split('-', ':');
			if (macBytes.Length != 6)
				throw new ArgumentException("MAC address should contain 6 hex numbers");

			// Each pair is parsed as base 16, so "1A" becomes 26.
			byte[] macBuffer = new byte[6];
			for (int i = 0; i < 6; i++)
				macBuffer[i] = Convert.ToByte(macBytes[i], 16);

			try
			{
				using UdpClient wolClient = new UdpClient();
				// Sent to WakeOnLanAddress, the limited broadcast address unless set, on UDP port 9;
				// the target is chosen by the MAC inside the payload, not by the IP address.
				wolClient.Connect(WakeOnLanAddress, 9);
				// The Wake-on-LAN payload is six 0xFF bytes followed by the MAC repeated 16 times:
				// 6 + 16 × 6 = 102 bytes.
				byte[] packet = new byte[102];
				for (int i = 0; i < 6; i++)
					packet[i] = 0xFF;
				for (int i = 0; i < 16; i++)
					Array.Copy(macBuffer, 0, packet, 6 + (i * 6), 6);
				wolClient.Send(packet, packet.Length);
				// If Connect or Send throws, the using declaration releases the client.
				wolClient.Close();
				return ActionResult.Success;
			}
			catch (Exception e)
			{
				// Socket failures are logged and returned as a failure result, while a malformed
				// MAC is rejected before any socket is created.
				log.Warning($"Failed to send WOL packet to {MACAddress}");
				log.WriteException(e);
				return ActionResult.FailureReason($"Unable to send WOL packet: {e.Message}");
			}
		}
	}

	/// <summary>
	/// Holds the application wrapper passed from InitAsync and declares no other members.
	/// </summary>
	public class WebMethods : WebMethodsBase
	{
		private readonly IApplicationWrapper app;
		public WebMethods(IApplicationWrapper app)
		{
			this.app = app;
		}
	}
}

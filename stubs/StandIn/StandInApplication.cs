// A plain stand-in for the managed application that the host hands the plug-in: it walks through
// the real states, a short delay before each step, and keeps a list of users by name. It writes
// each state change and each console line to the TextWriter that it is given.
using ModuleShared;

namespace StandIn
{
	public class StandInApplication : IApplicationWrapper, IHasSimpleUserList, IHasWriteableConsole
	{
		private static readonly TimeSpan StepDelay = TimeSpan.FromMilliseconds(500);
		private readonly TextWriter output;
		private readonly List<string> users = new();

		public StandInApplication(TextWriter output, bool hasJoinTracking = true, bool hasWriteableConsole = true)
		{
			this.output = TextWriter.Synchronized(output);
			HasJoinTracking = hasJoinTracking;
			HasWriteableConsole = hasWriteableConsole;
		}

		public event EventHandler<ApplicationStateChangeEventArgs>? StateChanged;
		public event EventHandler<UserEventArgs>? UserLeaves;
		public ApplicationState State { get; private set; } = ApplicationState.Running;
		public bool HasJoinTracking { get; }
		public bool HasWriteableConsole { get; }
		public IReadOnlyCollection<string> Users => users;

		public async Task Start()
		{
			if (State is not (ApplicationState.NotRunning or ApplicationState.Crashed)) return;
			await Step(ApplicationState.Starting);
			await Step(ApplicationState.Running);
		}

		public void Stop() => _ = StopAsync();

		public void Restart() => _ = RestartAsync();

		public RunningTask? Update()
		{
			var task = new RunningTask(this);
			_ = UpdateAsync(task);
			return task;
		}

		public Task WaitForStateAsync(params ApplicationState[] states)
		{
			var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			EventHandler<ApplicationStateChangeEventArgs>? handler = null;
			handler = (_, e) =>
			{
				if (!states.Contains(e.NextState)) return;
				StateChanged -= handler;
				reached.TrySetResult();
			};
			StateChanged += handler;
			if (states.Contains(State))
			{
				StateChanged -= handler;
				reached.TrySetResult();
			}

			return reached.Task;
		}

		public void WriteLine(string line) => output.WriteLine($"Console: {line}");

		public void Join(string name) => users.Add(name);

		public void Leave(string name)
		{
			users.Remove(name);
			UserLeaves?.Invoke(this, new UserEventArgs());
		}

		private async Task StopAsync()
		{
			if (State != ApplicationState.Running) return;
			await Step(ApplicationState.Stopping);
			await Step(ApplicationState.NotRunning);
		}

		private async Task RestartAsync()
		{
			await StopAsync();
			await Start();
		}

		private async Task UpdateAsync(RunningTask task)
		{
			await Step(ApplicationState.Updating);
			await Step(ApplicationState.NotRunning);
			task.Status = true;
			task.State = TaskState.Success;
		}

		private async Task Step(ApplicationState next)
		{
			await Task.Delay(StepDelay);
			State = next;
			output.WriteLine($"State: {next}");
			StateChanged?.Invoke(this, new ApplicationStateChangeEventArgs(next));
		}
	}
}

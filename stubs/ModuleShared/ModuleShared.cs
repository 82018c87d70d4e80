// A plain stand-in for ModuleShared, the SDK of the server-management panel that hosts this
// plug-in; no registry serves it. It holds only the members that the plug-in calls.
namespace ModuleShared
{
	public abstract class AMPPlugin
	{
		public abstract bool HasFrontendContent { get; }
		public abstract IEnumerable<SettingStore> SettingStores { get; }
		public abstract Task<WebMethodsBase?> InitAsync();
	}

	public class SettingStore
	{
	}

	public abstract class WebMethodsBase
	{
	}

	public interface ILogger
	{
		void Warning(string message);
		void WriteException(Exception exception);
	}

	public enum ApplicationState
	{
		NotRunning,
		Starting,
		Running,
		Stopping,
		Updating,
		Crashed,
	}

	public class ApplicationStateChangeEventArgs : EventArgs
	{
		public ApplicationStateChangeEventArgs(ApplicationState nextState)
		{
			NextState = nextState;
		}

		public ApplicationState NextState { get; }
	}

	public interface IApplicationWrapper
	{
		event EventHandler<ApplicationStateChangeEventArgs> StateChanged;
		ApplicationState State { get; }
		void Stop();
		void Restart();
		Task Start();
		RunningTask? Update();
		/// <summary>
		/// Ends when the application is, or becomes, in one of the given states.
		/// </summary>
		Task WaitForStateAsync(params ApplicationState[] states);
	}

	public class UserEventArgs : EventArgs
	{
	}

	public interface IHasSimpleUserList
	{
		bool HasJoinTracking { get; }
		IReadOnlyCollection<string> Users { get; }
		event EventHandler<UserEventArgs> UserLeaves;
	}

	public interface IHasWriteableConsole
	{
		bool HasWriteableConsole { get; }
		void WriteLine(string line);
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class ScheduleableTaskAttribute(string description, string category = "", string displayFormat = "", string? context = null, bool createsScope = false, bool closesScope = false) : Attribute
	{
		public string Description { get; } = description;
		public string Category { get; } = category;
		public string DisplayFormat { get; } = displayFormat;
		/// <summary>
		/// The name of a static method of the plug-in that takes the plug-in and tells whether the
		/// task is offered.
		/// </summary>
		public string? Context { get; } = context;
		public bool CreatesScope { get; } = createsScope;
		public bool ClosesScope { get; } = closesScope;
	}

	[AttributeUsage(AttributeTargets.Parameter)]
	public class ParameterDescriptionAttribute(string description) : Attribute
	{
		public string Description { get; } = description;
	}

	public enum TaskState
	{
		Running,
		Success,
		SilentFailure,
		Failed,
	}

	public class RunningTask
	{
		private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
		private TaskState state = TaskState.Running;

		/// <summary>
		/// The host passes the task's owner; nothing here uses it.
		/// </summary>
		public RunningTask(object owner)
		{
		}

		/// <summary>
		/// False stops the rest of the trigger.
		/// </summary>
		public bool Status { get; set; }
		public string? Reason { get; set; }

		public TaskState State
		{
			get => state;
			set
			{
				state = value;
				if (value != TaskState.Running)
					completion.TrySetResult();
			}
		}

		public static RunningTask Success => new(null!) { Status = true, State = TaskState.Success };
		public static RunningTask FailureReason(string reason) => new(null!) { State = TaskState.Failed, Reason = reason };

		public Task WaitForCompletionAsync() => completion.Task;
	}

	public class ActionResult
	{
		public bool Status { get; init; }
		public string? Reason { get; init; }

		public static ActionResult Success => new() { Status = true };
		public static ActionResult FailureReason(string reason) => new() { Reason = reason };
	}
}

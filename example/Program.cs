// The start: does the host's part. It loads PluginMain on a stand-in application, lists the tasks
// offered, then reads lines from standard input: "join NAME", "leave NAME", or a task's name and
// its arguments separated by '|'.
using System.Globalization;
using System.Net;
using System.Reflection;
using CommonCorePlugin;
using ModuleShared;
using StandIn;

namespace Example
{
	public static class Program
	{
		public static async Task Main(string[] args)
		{
			var app = new StandInApplication(Console.Out, !args.Contains("--no-join-tracking"), !args.Contains("--no-console"));
			var plugin = new PluginMain(app, new ConsoleLogger(Console.Out)) { WakeOnLanAddress = IPAddress.Loopback };
			Console.WriteLine($"InitAsync: {await plugin.InitAsync()}");

			// Only public methods with the task attribute are kept, and one naming a Context only
			// when that check returns true; the keys are method names.
			var offered = typeof(PluginMain).GetMethods()
				.Where(m => m.GetCustomAttribute<ScheduleableTaskAttribute>() is { } task && (task.Context is null || IsOffered(plugin, task.Context)))
				.ToDictionary(m => m.Name);
			Console.WriteLine($"Tasks offered: {string.Join(", ", offered.Keys)}");

			while (Console.ReadLine() is { } line)
			{
				if (line.StartsWith("join "))
					app.Join(line[5..]);
				else if (line.StartsWith("leave "))
					app.Leave(line[6..]);
				else if (line.Length > 0)
					await RunTask(plugin, offered, line.Split('|'));
			}
		}

		/// <summary>
		/// Calls the named static context check with the plug-in, as the host does.
		/// </summary>
		private static bool IsOffered(PluginMain plugin, string context)
			=> (bool)typeof(PluginMain).GetMethod(context, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, new object[] { plugin })!;

		private static async Task RunTask(PluginMain plugin, Dictionary<string, MethodInfo> offered, string[] parts)
		{
			if (!offered.TryGetValue(parts[0], out var method))
			{
				Console.WriteLine($"{parts[0]}: not offered");
				return;
			}

			try
			{
				// Parameter i takes parts[i + 1], so "Wait|1.5" passes 1.5 as a double read with
				// the invariant culture; enums are parsed by member name, extra parts are ignored,
				// and a missing one becomes Type.Missing so Invoke uses that parameter's default.
				var arguments = method.GetParameters().Select((p, i) => i + 1 >= parts.Length ? Type.Missing
					: p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, parts[i + 1])
					: Convert.ChangeType(parts[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
				object? result = method.Invoke(plugin, arguments);
				if (result is Task task)
				{
					await task;
					// A Task<T> result is read through its Result property once awaited; a plain
					// Task leaves null, which is printed as ended.
					result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(task) : null;
				}

				Console.WriteLine(result switch
				{
					RunningTask r => $"{parts[0]}: Status {r.Status}, State {r.State}, Reason {r.Reason}",
					ActionResult r => $"{parts[0]}: Status {r.Status}, Reason {r.Reason}",
					_ => $"{parts[0]}: ended",
				});
			}
			catch (Exception e)
			{
				// Invoke wraps the task's own exception in TargetInvocationException, so its inner
				// message is shown; argument parsing errors arrive unwrapped.
				Console.WriteLine($"{parts[0]}: failed: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
			}
		}
	}
}

// A plain stand-in for the logger that the host hands the plug-in: it writes to a TextWriter,
// the console in the example.
using ModuleShared;

namespace StandIn
{
	public class ConsoleLogger : ILogger
	{
		private readonly TextWriter output;

		public ConsoleLogger(TextWriter output)
		{
			this.output = TextWriter.Synchronized(output);
		}

		public void Warning(string message) => output.WriteLine($"Warning: {message}");

		public void WriteException(Exception exception) => output.WriteLine($"Exception: {exception}");
	}
}

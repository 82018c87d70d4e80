/*
 * Calls the plug-in's static condition and flow tasks directly and checks the RunningTask each
 * returns, plus the time Wait takes.
 */
using System.Diagnostics;
using ModuleShared;
using static CommonCorePlugin.PluginMain;

namespace CommonCorePlugin.Tests
{
	public class ConditionTests
	{
		/// <summary>
		/// Every row expects Status true even when the condition is not met; an unmet one gives
		/// SilentFailure and a reason echoing the inputs with the operator by name, such as
		/// "Condition not met: abc NotEquals abc".
		/// </summary>
		[Theory]
		[InlineData("abc", IfOperators.Equals, "abc", true)]
		[InlineData("abc", IfOperators.NotEquals, "abc", false)]
		[InlineData("abc", IfOperators.Contains, "b", true)]
		[InlineData("abc", IfOperators.DoesNotContain, "b", false)]
		[InlineData("1.5", IfOperators.GreaterThan, "1.25", true)]
		[InlineData("1.5", IfOperators.LessThan, "1.25", false)]
		[InlineData("2", IfOperators.GreaterThanOrEqual, "2", true)]
		[InlineData("3", IfOperators.LessThanOrEqual, "2", false)]
		[InlineData("abc", IfOperators.RegexMatch, "^a.c$", true)]
		[InlineData("abc", IfOperators.RegexMatch, "^b", false)]
		public void IfConditionComparesWithEachOperator(string valueToCheck, IfOperators operation, string valueToCompare, bool met)
		{
			var task = PluginMain.IfCondition(valueToCheck, operation, valueToCompare);
			Assert.True(task.Status);
			Assert.Equal(met ? TaskState.Success : TaskState.SilentFailure, task.State);
			Assert.Equal(met ? null : $"Condition not met: {valueToCheck} {operation} {valueToCompare}", task.Reason);
		}

		[Fact]
		public void NumberOperatorThrowsOnText()
		{
			// Numeric operators are expected to throw on text that does not parse rather than
			// return a failed task.
			Assert.Throws<FormatException>(() => PluginMain.IfCondition("many", IfOperators.GreaterThan, "1"));
		}

		[Fact]
		public void ElseIfConditionComparesAsIfCondition()
		{
			Assert.Equal(TaskState.Success, PluginMain.ElseIfCondition("a", IfOperators.Equals, "a").State);
			Assert.Equal(TaskState.SilentFailure, PluginMain.ElseIfCondition("a", IfOperators.Equals, "b").State);
		}

		[Fact]
		public void StopTriggerStopsTheTrigger()
		{
			Assert.False(PluginMain.StopTrigger().Status);
		}

		[Fact]
		public async Task WaitWaitsTheGivenSeconds()
		{
			var watch = Stopwatch.StartNew();
			await PluginMain.Wait(0.3);
			// The range allows a little timer slack below 300 ms and a slow machine above it.
			Assert.InRange(watch.ElapsedMilliseconds, 290, 2000);
		}
	}
}

/*
 * Tests the static Command registry. Functions are added under a command name and can be attached
 * under another command. They run by name with arguments and are removed by the id that add
 * returns. Names carry a startup_test_ prefix so they do not collide in the shared registry.
 */
using System.Collections.Generic;
using SolbeTec.Plugins;
using Xunit;

namespace SolbeTec.Tests.Startup
{
	public class CommandBusTests
	{
		[Fact]
		public void RegisteredCommandRunsWhenExecuted()
		{
			int runs = 0;
			Command.add(() => { runs++; }, "startup_test_exit", "", "exit the ide", "function");

			Command.execute("startup_test_exit");

			Assert.Equal(1, runs);
		}

		[Fact]
		public void FunctionsAttachedToACommandRunInOrderUntilRemoved()
		{
			var order = new List<string>();
			Command.add(() => order.Add("own"), "startup_test_loaded", "", "signal");
			// Attached under startup_test_loaded, this runs after that command's own function; the
			// returned id later removes it.
			long id = Command.add(() => order.Add("attached"), "startup_test_Listener", "startup_test_loaded", "on loaded");
			// This function takes two parameters while execute passes one, so extra arrives as
			// null, as "args:restart:True" shows.
			Command.add((string reason, object extra) => order.Add("args:" + reason + ":" + (extra == null)), "startup_test_loaded_args", "startup_test_loaded", "takes args");

			Command.execute("startup_test_loaded", "restart");
			Command.remove(id);
			Command.execute("startup_test_loaded", "again");

			// After removal, the second run skips "attached" and keeps the rest in order.
			Assert.Equal(new[] { "own", "attached", "args:restart:True", "own", "args:again:True" }, order);
			Assert.True(Command.CommandLicensed("startup_test_loaded"));
			Assert.False(Command.CommandLicensed("startup_test_nobody"));
		}

		[Fact]
		public void ExecuteObjectRunsOnlyTheBoundInstanceAndReturnsItsResult()
		{
			var first = new Counter();
			var second = new Counter();
			Command.add(typeof(Counter).GetMethod(nameof(Counter.Bump)), first, "startup_test_bump", "", "bump", "function");
			// Two instances register the same method under one name; execute_object runs only the
			// one bound to second and returns Bump's result, 0 + 5 = 5.
			Command.add(typeof(Counter).GetMethod(nameof(Counter.Bump)), second, "startup_test_bump", "", "bump", "function");

			object result = Command.execute_object("startup_test_bump", second, 5);

			Assert.Equal(0, first.Value);
			Assert.Equal(5, second.Value);
			Assert.Equal(5, result);
		}

		private class Counter
		{
			public int Value;
			public int Bump(int _by) { Value += _by; return Value; }
		}
	}
}

using Xunit;

namespace ObleVel.Tests
{
	/// <summary>
	/// The built program, typed into from its start menu.
	/// </summary>
	public class ProgramTests
	{
		[Fact]
		public void SandboxRunFromStartToExit()
		{
			using var run = new ProgramSession();
			run.WaitFor("<2> QUIT");
			run.Type("0", "Enter Option:");
			run.Type("1", "<4> Quit");
			run.Type("3", "Enter Option:");
			run.Type("2", "<3> Quit");
			run.Type("0", "Name:");
			run.Type("", "Custom Json:");
			run.Type("{bad", "Custom Json:");
			Assert.Contains("\"a\": 1", run.Type("{\"a\": 1}", "Enter Option:"));
			Assert.Equal(0, run.Exit("10"));

			using var quit = new ProgramSession();
			quit.WaitFor("<2> QUIT");
			quit.Type("0", "Enter Option:");
			quit.Type("0", "<3> Quit");
			Assert.Equal(0, quit.Exit("3"));
		}
	}
}

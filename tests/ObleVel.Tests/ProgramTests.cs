/*
 * Tests Program.ParseAndGetDateTime by feeding lines through Console.In, and runs the built
 * program in sandbox mode in a child process, typing menu choices and waiting for each prompt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ObleVel.Tests
{
	/// <summary>
	/// The menu's prompts, and the built program typed into from its start menu.
	/// </summary>
	public class ProgramTests
	{
		[Fact]
		public void StartDateReadsUnixMillisecondsAndFallsBackToNow()
		{
			TextReader input = Console.In;
			try
			{
				// The first line holds Unix milliseconds, printed back as an offset at +00:00. The
				// second line is not a date, so the result falls back to the current time,
				// accepted within a minute either way.
				Console.SetIn(new StringReader("1700000000000\nnot-a-date\n"));
				Assert.Equal("2023-11-14T22:13:20+00:00", Program.ParseAndGetDateTime());
				DateTimeOffset fallback = DateTimeOffset.Parse(Program.ParseAndGetDateTime(), CultureInfo.InvariantCulture);
				Assert.InRange(fallback, DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now.AddMinutes(1));
			}
			finally
			{
				// Console.In is restored so later tests do not read the leftover StringReader.
				Console.SetIn(input);
			}
		}

		[Fact]
		public void SandboxRunFromStartToExit()
		{
			using var run = new ProgramSession();
			run.WaitFor("<2> QUIT");
			// "0" at the start menu chooses sandbox mode.
			run.Type("0", "Enter Option:");
			run.Type("1", "<4> Quit");
			run.Type("3", "Enter Option:");
			run.Type("2", "<3> Quit");
			run.Type("0", "Name:");
			run.Type("", "Custom Json:");
			// Text that is not valid JSON asks for the custom JSON again.
			run.Type("{bad", "Custom Json:");
			Assert.Contains("\"a\": 1", run.Type("{\"a\": 1}", "Enter Option:"));
			// "10" exits from the main menu, while the second run quits with "3" from a submenu;
			// both must end with code 0.
			Assert.Equal(0, run.Exit("10"));

			using var quit = new ProgramSession();
			quit.WaitFor("<2> QUIT");
			quit.Type("0", "Enter Option:");
			quit.Type("0", "<3> Quit");
			Assert.Equal(0, quit.Exit("3"));
		}

		[Fact]
		public void SandboxCreateSubscriptionWithBlankFieldsThenUpdateIt()
		{
			using var run = new ProgramSession();
			run.WaitFor("<2> QUIT");
			run.Type("0", "Enter Option:");
			run.Type("0", "<3> Quit");
			string titanic = Regex.Match(run.Type("0", "Enter Option:"), @"Product: Titanic\r?\nSerial: (\S+)").Groups[1].Value;
			run.Type("2", "<3> Quit");
			run.Type("1", "Product Serial:");
			// In sandbox mode the create prompts come in another order: the callback, URL and
			// start date come before the name and the custom JSON.
			run.Type(titanic, "Callback An Address When Modified");
			run.Type("0", "Url:");
			run.Type("https://example.com/hook", "Start Date:");
			run.Type("", "Name:");
			run.Type("", "Custom Json:");
			string created = run.Type("", "Enter Option:");
			string key = Regex.Match(created, @"Key Serial: (\S+)").Groups[1].Value;
			// A blank name makes the key serial the subscription's name.
			Assert.Matches($@"Current: True\r?\nName: {key}", created);

			run.Type("3", "<3> Quit");
			run.Type("1", "Subscription Serial:");
			run.Type(key, "Name:");
			string updated = run.Type("Rose", "Enter Option:");
			// The update keeps the callback URL set at creation and prints it as auto-selected.
			Assert.Contains("Callback Url: auto-selected https://example.com/hook", updated);
			Assert.Contains(RequestBroker.Modified, updated);
			run.Type("1", "<4> Quit");
			run.Type("1", "Subscription Serial:");
			Assert.Contains("Subscription: Rose", run.Type(key, "Enter Option:"));
			Assert.Equal(0, run.Exit("10"));
		}
	}
}

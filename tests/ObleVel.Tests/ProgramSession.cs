using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace ObleVel.Tests
{
	/// <summary>
	/// The built program in its own process, typed into line by line as a user would.
	/// </summary>
	internal sealed class ProgramSession : IDisposable
	{
		private readonly Process process;
		private readonly StringBuilder printed = new();
		private int read;

		public ProgramSession()
		{
			var info = new ProcessStartInfo("dotnet")
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				UseShellExecute = false
			};
			info.ArgumentList.Add("exec");
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ObleVel.dll"));

			process = new Process { StartInfo = info };
			process.OutputDataReceived += (sender, e) => { lock (printed) { printed.AppendLine(e.Data); } };
			process.Start();
			process.BeginOutputReadLine();
		}

		/// <summary>
		/// Types a line, then returns what is printed up to and including the text waited for.
		/// </summary>
		public string Type(string line, string until)
		{
			process.StandardInput.WriteLine(line);
			return WaitFor(until);
		}

		public string WaitFor(string text)
		{
			DateTime deadline = DateTime.Now.AddSeconds(30);
			while (DateTime.Now < deadline)
			{
				lock (printed)
				{
					int found = printed.ToString().IndexOf(text, read, StringComparison.Ordinal);
					if (found >= 0)
					{
						string result = printed.ToString(read, found + text.Length - read);
						read = found + text.Length;
						return result;
					}
				}
				Thread.Sleep(20);
			}
			throw new TimeoutException($"\"{text}\" not printed; printed so far:\n{printed}");
		}

		/// <summary>
		/// Types the last line and returns the exit code.
		/// </summary>
		public int Exit(string line)
		{
			process.StandardInput.WriteLine(line);
			if (!process.WaitForExit(30000))
			{
				throw new TimeoutException("The program did not end");
			}
			return process.ExitCode;
		}

		public void Dispose()
		{
			if (!process.HasExited)
			{
				process.Kill(true);
			}
			process.Dispose();
		}
	}
}

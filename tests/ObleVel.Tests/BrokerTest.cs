using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ObleVel.Tests
{
	/// <summary>
	/// A backend joined to the broker as Program joins it, with the console read back.
	/// </summary>
	public abstract class BrokerTest : IDisposable
	{
		protected readonly RequestBroker broker;
		private readonly StringWriter output = new();
		private readonly TextWriter console = Console.Out;

		protected BrokerTest(RequestBroker broker)
		{
			this.broker = broker;
			Console.SetOut(output);
		}

		public void Dispose()
		{
			Console.SetOut(console);
			broker.Dispose();
		}

		/// <summary>
		/// What the request prints.
		/// </summary>
		protected string Printed(Action request)
		{
			output.GetStringBuilder().Clear();
			request();
			return output.ToString();
		}

		/// <summary>
		/// The serial printed after a label, such as "Key Serial:".
		/// </summary>
		protected static Guid Serial(string printed, string label)
		{
			return Guid.Parse(Regex.Match(printed, $@"{label} (\S+)").Groups[1].Value);
		}

		/// <summary>
		/// Disables the key and enables it again, each a second time to no effect, as both
		/// backends do.
		/// </summary>
		protected void DisableAndEnableOnce(Guid key)
		{
			Assert.Contains(RequestBroker.Disabled, Printed(() => broker.Disable(key)));
			Assert.Contains("Current: False", Printed(() => broker.GetCurrent(key)));
			Assert.Contains(RequestBroker.NotModified, Printed(() => broker.Disable(key)));
			Assert.Contains(RequestBroker.Enabled, Printed(() => broker.Enable(key)));
			Assert.Contains("Current: True", Printed(() => broker.GetCurrent(key)));
			Assert.Contains(RequestBroker.NotModified, Printed(() => broker.Enable(key)));
		}
	}
}

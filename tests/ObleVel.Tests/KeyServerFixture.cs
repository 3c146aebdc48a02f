/*
 * Starts the key server as a child `dotnet exec` process on a free loopback port, points the API
 * client's base-URL setting at it, and blocks until the port accepts connections. One instance
 * serves a whole test class, and Dispose ends the server's process tree.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using KeyServerApi;

namespace ObleVel.Tests
{
	/// <summary>
	/// The stand-in of the key service, started on a free loopback port, with KEYSERVER_URL
	/// pointed at it.
	/// </summary>
	public sealed class KeyServerFixture : IDisposable
	{
		private readonly Process server;

		public KeyServerFixture()
		{
			// Binding port 0 makes the OS choose a free port; the listener is stopped at once so
			// the server can bind that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			string url = $"http://127.0.0.1:{port}";

			// The server assembly's path comes from the test assembly's metadata entry keyed
			// "KeyServer"; Single throws if there is no such entry or more than one.
			string dll = typeof(KeyServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "KeyServer").Value!;
			var info = new ProcessStartInfo("dotnet") { UseShellExecute = false };
			foreach (string argument in new[] { "exec", dll, "--urls", url, "--Logging:LogLevel:Default", "Warning" })
			{
				info.ArgumentList.Add(argument);
			}
			server = Process.Start(info)!;
			Environment.SetEnvironmentVariable(ApiClientBase.BaseUrlSetting, url);

			// Refused connections are retried every 100 ms; after 30 seconds, or once the server
			// exits, the filter fails and the SocketException escapes the constructor.
			DateTime deadline = DateTime.Now.AddSeconds(30);
			while (true)
			{
				try
				{
					using var probe = new TcpClient();
					probe.Connect(IPAddress.Loopback, port);
					return;
				}
				catch (SocketException) when (DateTime.Now < deadline && !server.HasExited)
				{
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose()
		{
			// Passing true kills the server's child processes as well.
			server.Kill(true);
			server.Dispose();
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// One Steam stand-in instance a process: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seltalia.Tests
{
	/// <summary>
	/// One instance of the network test window, run by the Peer helper in a process of its own and
	/// driven through its standard input; its output lines are what the window's boxes show.
	/// </summary>
	sealed class Window : IDisposable
	{
		readonly Process process;
		readonly List<string> lines = new List<string>();
		int mark;

		public Window(string folder, string name)
		{
			string peer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Peer.exe");
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + peer + "\"")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			start.EnvironmentVariables["STEAM_STAND_IN_DIR"] = folder;
			start.EnvironmentVariables["STEAM_STAND_IN_NAME"] = name;
			process = Process.Start(start);
			process.OutputDataReceived += received;
			process.ErrorDataReceived += received;
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			WaitFor("tbNetworkCallbacks: OnNetworkApiReady(...)");
		}

		void received(object sender, DataReceivedEventArgs e)
		{
			if (e.Data == null)
				return;
			lock (lines)
			{
				lines.Add(e.Data);
				Monitor.PulseAll(lines);
			}
		}

		/// <summary>
		/// Sends a command of the Peer helper; what follows is looked for from here on.
		/// </summary>
		public void Do(string command)
		{
			lock (lines)
				mark = lines.Count;
			process.StandardInput.WriteLine(command);
			process.StandardInput.Flush();
		}

		/// <summary>
		/// Waits until the lines since the last command hold each text, in this order; gives the
		/// last of those lines. A thrown exception ("error ...") that is not looked for fails.
		/// </summary>
		public string WaitFor(params string[] texts)
		{
			DateTime end = DateTime.Now.AddSeconds(20);
			lock (lines)
			{
				int from = mark, found = 0;
				while (true)
				{
					for (; from < lines.Count && found < texts.Length; from++)
					{
						if (lines[from].Contains(texts[found]))
							found++;
						else if (lines[from].StartsWith("error "))
							throw new InvalidOperationException(lines[from]);
					}
					if (found == texts.Length)
						return lines[from - 1];
					if (DateTime.Now > end || process.HasExited)
						throw new TimeoutException("no line \"" + texts[found] + "\" in:\n" + string.Join("\n", lines));
					Monitor.Wait(lines, 100);
				}
			}
		}

		/// <summary>
		/// What the control shows now (a list box's items separated by " | ").
		/// </summary>
		public string Dump(string control)
		{
			Do("dump " + control);
			string line = WaitFor("dump " + control + ":");
			return line.Substring(line.IndexOf(':') + 1);
		}

		public void Dispose()
		{
			try
			{
				Do("close");
				process.WaitForExit(5000);
			}
			catch (IOException)
			{
			}
			if (!process.HasExited)
				process.Kill();
		}
	}

	/// <summary>
	/// Each test's instances share a folder of their own, so that they see nobody else's.
	/// </summary>
	public abstract class Instances : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), "seltalia-" + Guid.NewGuid());
		readonly List<Window> windows = new List<Window>();

		internal Window Open(string name)
		{
			Directory.CreateDirectory(folder);
			Window window = new Window(folder, name);
			windows.Add(window);
			return window;
		}

		/// <summary>
		/// Alice's window hosting a session named Dungeon on the map Cave, joined by Alice herself.
		/// </summary>
		internal Window Host(bool internet)
		{
			Window host = Open("Alice");
			host.Do("check cbInternet " + internet);
			host.Do("set tbServerName Dungeon");
			host.Do("set tbMapName Cave");
			host.Do("click bSessionCreate");
			host.WaitFor("tbNetworkCallbacks: OnSessionJoined");
			return host;
		}

		/// <summary>
		/// Searches the sessions, LAN or Internet; gives the server list.
		/// </summary>
		internal static string Search(Window window, bool internet)
		{
			window.Do("check cbInternet " + internet);
			window.Do("click bSearch");
			window.WaitFor(internet ? "OnLobbyMatchList" : "OnRefreshComplete");
			return window.Dump("lbServerList");
		}

		/// <summary>
		/// Bob's window, joined to the first session its search lists.
		/// </summary>
		internal Window Join(bool internet)
		{
			Window joiner = Open("Bob");
			Search(joiner, internet);
			joiner.Do("select lbServerList 0");
			joiner.Do("click bJoinSelected");
			joiner.WaitFor("tbNetworkCallbacks: OnSessionJoined");
			return joiner;
		}

		public void Dispose()
		{
			foreach (Window window in windows)
				window.Dispose();
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}
	}
}

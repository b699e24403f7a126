using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Seltalia.Network;

/// <summary>
/// Test helper: one instance of the network test window, in a process of its own. It runs Form1 as
/// the program does, takes one command a line from standard input, and prints each new line of the
/// window's boxes as "box: line". After joinOrCreate it also does what a game does: it updates the
/// network on its thread, the host answers each packet, and what comes back is printed as "game: ".
/// It ends when its input ends, or after three minutes.
/// </summary>
static class Peer
{
	static Form1 form;
	static ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
	static string[] boxes = { "tbNetworkCallbacks", "tbDebug", "tbSteamDebug", "tbChat" };
	static int[] printed = new int[4];
	static Network game;

	[STAThread]
	static void Main()
	{
		new System.Threading.Timer(state => Environment.Exit(2), null, 180000, Timeout.Infinite);
		Application.ThreadException += (sender, e) => print("error " + e.Exception.GetType().Name + ": " + e.Exception.Message);
		form = new Form1();
		new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
				commands.Enqueue(line);
			commands.Enqueue("close");
		}) { IsBackground = true }.Start();
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 };
		timer.Tick += (sender, e) => tick();
		form.Shown += (sender, e) => timer.Start();
		Application.Run(form);
	}

	static Control control(string name)
	{
		return form.Controls.Find(name, true)[0];
	}

	static Network network()
	{
		return (Network)typeof(Form1).GetField("network", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	static void print(string line)
	{
		Console.WriteLine(line);
		Console.Out.Flush();
	}

	static void tick()
	{
		for (int i = 0; i < boxes.Length; i++)
		{
			string text = control(boxes[i]).Text;
			int end = text.LastIndexOf('\n') + 1;
			if (end <= printed[i])
				continue;
			foreach (string line in text.Substring(printed[i], end - printed[i]).Split('\n'))
				if (line.Trim().Length > 0)
					print(boxes[i] + ": " + line.TrimEnd('\r'));
			printed[i] = end;
		}
		if (game != null)
		{
			// Taken only when free: the update thread holds the lock while it waits for this thread.
			if (game.IsServer && Monitor.TryEnter(game.getAllPlayers()))
			{
				foreach (Player player in game.getAllPlayers())
				{
					byte[] packet = player.serverRecv();
					if (packet != null)
						player.serverSend(packet);
				}
				Monitor.Exit(game.getAllPlayers());
			}
			byte[] reply = game.getLocalPlayer().clientRecv();
			if (reply != null)
				print("game: " + Encoding.UTF8.GetString(reply));
		}
		string command;
		if (commands.TryDequeue(out command))
		{
			try
			{
				run(command.Split(' '), command);
			}
			catch (Exception e)
			{
				print("error " + e.GetType().Name + ": " + e.Message);
			}
		}
	}

	static void run(string[] args, string line)
	{
		switch (args[0])
		{
			case "click":
				// Several buttons are clicked in one go, with no update between them.
				for (int i = 1; i < args.Length; i++)
					((Button)control(args[i])).PerformClick();
				break;
			case "set":
				control(args[1]).Text = line.Substring(line.IndexOf(args[1]) + args[1].Length + 1);
				break;
			case "check":
				((CheckBox)control(args[1])).Checked = bool.Parse(args[2]);
				break;
			case "doubleclick":
				ListBox list = (ListBox)control(args[1]);
				list.SelectedIndex = int.Parse(args[2]);
				typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
				break;
			case "select":
				((ListBox)control(args[1])).SelectedIndex = int.Parse(args[2]);
				break;
			case "dump":
				Control c = control(args[1]);
				string text = c.Text;
				if (c is ListBox)
				{
					text = "";
					foreach (object item in ((ListBox)c).Items)
						text += item + " | ";
				}
				print("dump " + args[1] + ": " + text.Replace("\n", " | "));
				break;
			case "ids":
				print("ids " + SteamDLLWrapper.getUserSteamID() + " " + SteamDLLWrapper.SteamGameServer_GetSteamID());
				break;
			case "authError":
				network().debugForceAuthenticationError = true;
				break;
			case "joinSteamID":
				print("joinSteamID " + ((SteamNetwork)network()).SessionJoin(bool.Parse(args[1]), ulong.Parse(args[2]), Network.defaultTimeout));
				break;
			case "joinHost":
				print("joinHost " + network().SessionJoin(bool.Parse(args[1]), args[2], ushort.Parse(args[3]), Network.defaultTimeout));
				break;
			case "joinOrCreate":
				// Started outside this tick, so that the tick goes on while the call waits.
				form.BeginInvoke(new Action(() =>
				{
					Network joined = form.joinOrCreateAndWaitForGameStart(bool.Parse(args[1]), args[2]);
					print("returned server: " + joined.IsServer + ", players: " + joined.getAllPlayers().Count);
					joined.startUpdateThread();
					game = joined;
				}));
				break;
			case "gameSend":
				game.getLocalPlayer().clientSend(Encoding.UTF8.GetBytes(args[1]));
				break;
			case "close":
				if (game != null)
					game.stopUpdateThread();
				form.Close();
				break;
		}
	}
}

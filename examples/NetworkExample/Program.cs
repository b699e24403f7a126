using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Seltalia.Network;

/// <summary>
/// What a game does with Seltalia.Network. "local" plays offline (CreateLocalSession); "lan" or
/// "internet" with a filter joins the session of that name, or hosts it when there is none and
/// waits until Start game is pressed in the host's window. Then the game updates the network
/// itself: it sends one packet, the host answers what each player sends, and every instance
/// prints what comes back and its players.
/// </summary>
static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		Form1 form = new Form1();
		Network network;
		if (args[0] == "local")
		{
			network = form.CreateLocalSession();
		}
		else
		{
			form.Show();
			network = form.joinOrCreateAndWaitForGameStart(args[0] == "internet", args[1]);
			network.startUpdateThread();
		}

		network.getLocalPlayer().clientSend(Encoding.UTF8.GetBytes("hello from " + SystemInformation.UserName));
		for (int i = 0; i < 300; i++)
		{
			if (network.IsServer)
			{
				// Locked as Form1 locks it: the update thread adds the players who join. Taken only
				// when free, and tried again on the next pass, since the update thread holds it while
				// it waits for this thread to show that a player left.
				object players = network.getAllPlayers();
				if (Monitor.TryEnter(players))
				{
					try
					{
						foreach (Player player in network.getAllPlayers())
						{
							byte[] packet = player.serverRecv();
							if (packet != null)
								player.serverSend(packet);
						}
					}
					finally
					{
						Monitor.Exit(players);
					}
				}
			}
			byte[] reply = network.getLocalPlayer().clientRecv();
			if (reply != null)
				Console.WriteLine("received: " + Encoding.UTF8.GetString(reply));
			// The network's events reach the window on this thread.
			Application.DoEvents();
			Thread.Sleep(10);
		}
		foreach (Player player in network.getAllPlayers())
			Console.WriteLine("player: " + player);

		if (args[0] != "local")
			network.stopUpdateThread();
		form.Close();
	}
}

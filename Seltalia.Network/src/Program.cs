using System;
using System.Windows.Forms;

namespace Seltalia.Network
{
	static class Program
	{
		/// <summary>
		/// Starts the network test window.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new Form1());
		}
	}
}

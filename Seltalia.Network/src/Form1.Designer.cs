namespace Seltalia.Network
{
	partial class Form1
	{
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.bSessionCreate = new System.Windows.Forms.Button();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.tbDebug = new System.Windows.Forms.TextBox();
			this.tbServerDescription = new System.Windows.Forms.TextBox();
			this.tbServerName = new System.Windows.Forms.TextBox();
			this.tbMapName = new System.Windows.Forms.TextBox();
			this.tbGameMode = new System.Windows.Forms.TextBox();
			this.tbSteamDebug = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.lNetworkState = new System.Windows.Forms.Label();
			this.lSessionState = new System.Windows.Forms.Label();
			this.bUpdateSession = new System.Windows.Forms.Button();
			this.bSessionLeave = new System.Windows.Forms.Button();
			this.tbSteamID = new System.Windows.Forms.TextBox();
			this.bConnectToSteamID = new System.Windows.Forms.Button();
			this.tbHost = new System.Windows.Forms.TextBox();
			this.bConnectToHost = new System.Windows.Forms.Button();
			this.bSearch = new System.Windows.Forms.Button();
			this.lbServerList = new System.Windows.Forms.ListBox();
			this.bsend = new System.Windows.Forms.Button();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.timerEchoServer = new System.Windows.Forms.Timer(this.components);
			this.timerEchoClient = new System.Windows.Forms.Timer(this.components);
			this.tbChat = new System.Windows.Forms.TextBox();
			this.cbInternet = new System.Windows.Forms.CheckBox();
			this.bJoinSelected = new System.Windows.Forms.Button();
			this.bLeaveSelected = new System.Windows.Forms.Button();
			this.tbNetworkCallbacks = new System.Windows.Forms.TextBox();
			this.tbPlayerMax = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.bResetNetwork = new System.Windows.Forms.Button();
			this.bQuickJoin = new System.Windows.Forms.Button();
			this.tbPlayerName = new System.Windows.Forms.TextBox();
			this.bChangePlayerName = new System.Windows.Forms.Button();
			this.bStartGame = new System.Windows.Forms.Button();
			this.tbPlayerList = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// bSessionCreate
			// 
			this.bSessionCreate.Location = new System.Drawing.Point(12, 158);
			this.bSessionCreate.Name = "bSessionCreate";
			this.bSessionCreate.Size = new System.Drawing.Size(100, 23);
			this.bSessionCreate.TabIndex = 0;
			this.bSessionCreate.Text = "SessionCreate";
			this.bSessionCreate.UseVisualStyleBackColor = true;
			this.bSessionCreate.Click += new System.EventHandler(this.bSessionCreate_Click);
			// 
			// timer1
			// 
			this.timer1.Interval = 10;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// tbDebug
			// 
			this.tbDebug.Location = new System.Drawing.Point(12, 681);
			this.tbDebug.Multiline = true;
			this.tbDebug.Name = "tbDebug";
			this.tbDebug.Size = new System.Drawing.Size(1400, 171);
			this.tbDebug.TabIndex = 1;
			// 
			// tbServerDescription
			// 
			this.tbServerDescription.Location = new System.Drawing.Point(12, 34);
			this.tbServerDescription.Name = "tbServerDescription";
			this.tbServerDescription.Size = new System.Drawing.Size(100, 20);
			this.tbServerDescription.TabIndex = 3;
			this.tbServerDescription.Text = "ServerDescription";
			// 
			// tbServerName
			// 
			this.tbServerName.Location = new System.Drawing.Point(12, 8);
			this.tbServerName.Name = "tbServerName";
			this.tbServerName.Size = new System.Drawing.Size(100, 20);
			this.tbServerName.TabIndex = 4;
			this.tbServerName.Text = "ServerName";
			// 
			// tbMapName
			// 
			this.tbMapName.Location = new System.Drawing.Point(12, 60);
			this.tbMapName.Name = "tbMapName";
			this.tbMapName.Size = new System.Drawing.Size(100, 20);
			this.tbMapName.TabIndex = 5;
			this.tbMapName.Text = "MapName";
			// 
			// tbGameMode
			// 
			this.tbGameMode.Location = new System.Drawing.Point(12, 86);
			this.tbGameMode.Name = "tbGameMode";
			this.tbGameMode.Size = new System.Drawing.Size(100, 20);
			this.tbGameMode.TabIndex = 6;
			this.tbGameMode.Text = "GameMode";
			// 
			// tbSteamDebug
			// 
			this.tbSteamDebug.Location = new System.Drawing.Point(15, 417);
			this.tbSteamDebug.Multiline = true;
			this.tbSteamDebug.Name = "tbSteamDebug";
			this.tbSteamDebug.Size = new System.Drawing.Size(1397, 258);
			this.tbSteamDebug.TabIndex = 7;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 242);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(74, 13);
			this.label3.TabIndex = 10;
			this.label3.Text = "network.state:";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(12, 255);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(71, 13);
			this.label4.TabIndex = 11;
			this.label4.Text = "session.state:";
			// 
			// lNetworkState
			// 
			this.lNetworkState.AutoSize = true;
			this.lNetworkState.Location = new System.Drawing.Point(92, 242);
			this.lNetworkState.Name = "lNetworkState";
			this.lNetworkState.Size = new System.Drawing.Size(25, 13);
			this.lNetworkState.TabIndex = 12;
			this.lNetworkState.Text = "???";
			// 
			// lSessionState
			// 
			this.lSessionState.AutoSize = true;
			this.lSessionState.Location = new System.Drawing.Point(92, 255);
			this.lSessionState.Name = "lSessionState";
			this.lSessionState.Size = new System.Drawing.Size(25, 13);
			this.lSessionState.TabIndex = 13;
			this.lSessionState.Text = "???";
			// 
			// bUpdateSession
			// 
			this.bUpdateSession.Location = new System.Drawing.Point(12, 187);
			this.bUpdateSession.Name = "bUpdateSession";
			this.bUpdateSession.Size = new System.Drawing.Size(100, 23);
			this.bUpdateSession.TabIndex = 14;
			this.bUpdateSession.Text = "UpdateSession";
			this.bUpdateSession.UseVisualStyleBackColor = true;
			this.bUpdateSession.Click += new System.EventHandler(this.bUpdateSession_Click);
			// 
			// bSessionLeave
			// 
			this.bSessionLeave.Location = new System.Drawing.Point(12, 216);
			this.bSessionLeave.Name = "bSessionLeave";
			this.bSessionLeave.Size = new System.Drawing.Size(100, 23);
			this.bSessionLeave.TabIndex = 15;
			this.bSessionLeave.Text = "SessionLeave";
			this.bSessionLeave.UseVisualStyleBackColor = true;
			this.bSessionLeave.Click += new System.EventHandler(this.bSessionLeave_Click);
			// 
			// tbSteamID
			// 
			this.tbSteamID.Enabled = false;
			this.tbSteamID.Location = new System.Drawing.Point(232, 37);
			this.tbSteamID.Name = "tbSteamID";
			this.tbSteamID.Size = new System.Drawing.Size(118, 20);
			this.tbSteamID.TabIndex = 28;
			this.tbSteamID.Text = "10000000000000001";
			// 
			// bConnectToSteamID
			// 
			this.bConnectToSteamID.Enabled = false;
			this.bConnectToSteamID.Location = new System.Drawing.Point(118, 37);
			this.bConnectToSteamID.Name = "bConnectToSteamID";
			this.bConnectToSteamID.Size = new System.Drawing.Size(108, 23);
			this.bConnectToSteamID.TabIndex = 27;
			this.bConnectToSteamID.Text = "connect to steamID";
			this.bConnectToSteamID.UseVisualStyleBackColor = true;
			this.bConnectToSteamID.Click += new System.EventHandler(this.bConnectToSteamID_Click);
			// 
			// tbHost
			// 
			this.tbHost.Enabled = false;
			this.tbHost.Location = new System.Drawing.Point(232, 8);
			this.tbHost.Name = "tbHost";
			this.tbHost.Size = new System.Drawing.Size(118, 20);
			this.tbHost.TabIndex = 26;
			this.tbHost.Text = "192.168.178.51";
			// 
			// bConnectToHost
			// 
			this.bConnectToHost.Enabled = false;
			this.bConnectToHost.Location = new System.Drawing.Point(118, 8);
			this.bConnectToHost.Name = "bConnectToHost";
			this.bConnectToHost.Size = new System.Drawing.Size(108, 23);
			this.bConnectToHost.TabIndex = 25;
			this.bConnectToHost.Text = "connect to host/ip";
			this.bConnectToHost.UseVisualStyleBackColor = true;
			this.bConnectToHost.Click += new System.EventHandler(this.bConnectToHost_Click);
			// 
			// bSearch
			// 
			this.bSearch.Location = new System.Drawing.Point(356, 8);
			this.bSearch.Name = "bSearch";
			this.bSearch.Size = new System.Drawing.Size(117, 23);
			this.bSearch.TabIndex = 29;
			this.bSearch.Text = "Search";
			this.bSearch.UseVisualStyleBackColor = true;
			this.bSearch.Click += new System.EventHandler(this.bSearch_Click);
			// 
			// lbServerList
			// 
			this.lbServerList.FormattingEnabled = true;
			this.lbServerList.Location = new System.Drawing.Point(479, 5);
			this.lbServerList.Name = "lbServerList";
			this.lbServerList.Size = new System.Drawing.Size(933, 56);
			this.lbServerList.TabIndex = 30;
			this.lbServerList.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lbServerList_MouseDoubleClick);
			// 
			// bsend
			// 
			this.bsend.Location = new System.Drawing.Point(250, 257);
			this.bsend.Name = "bsend";
			this.bsend.Size = new System.Drawing.Size(100, 23);
			this.bsend.TabIndex = 31;
			this.bsend.Text = "send";
			this.bsend.UseVisualStyleBackColor = true;
			this.bsend.Click += new System.EventHandler(this.bsend_Click);
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(126, 257);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(118, 20);
			this.textBox1.TabIndex = 34;
			this.textBox1.Text = "testsendtext";
			// 
			// timerEchoServer
			// 
			this.timerEchoServer.Tick += new System.EventHandler(this.timerEchoServer_Tick);
			// 
			// timerEchoClient
			// 
			this.timerEchoClient.Tick += new System.EventHandler(this.timerEchoClient_Tick);
			// 
			// tbChat
			// 
			this.tbChat.Location = new System.Drawing.Point(136, 115);
			this.tbChat.Multiline = true;
			this.tbChat.Name = "tbChat";
			this.tbChat.Size = new System.Drawing.Size(214, 136);
			this.tbChat.TabIndex = 41;
			// 
			// cbInternet
			// 
			this.cbInternet.AutoSize = true;
			this.cbInternet.Location = new System.Drawing.Point(15, 138);
			this.cbInternet.Name = "cbInternet";
			this.cbInternet.Size = new System.Drawing.Size(62, 17);
			this.cbInternet.TabIndex = 42;
			this.cbInternet.Text = "Internet";
			this.cbInternet.UseVisualStyleBackColor = true;
			// 
			// bJoinSelected
			// 
			this.bJoinSelected.Location = new System.Drawing.Point(356, 34);
			this.bJoinSelected.Name = "bJoinSelected";
			this.bJoinSelected.Size = new System.Drawing.Size(117, 23);
			this.bJoinSelected.TabIndex = 43;
			this.bJoinSelected.Text = "Join Selected";
			this.bJoinSelected.UseVisualStyleBackColor = true;
			this.bJoinSelected.Click += new System.EventHandler(this.bJoinSelected_Click);
			// 
			// bLeaveSelected
			// 
			this.bLeaveSelected.Enabled = false;
			this.bLeaveSelected.Location = new System.Drawing.Point(356, 60);
			this.bLeaveSelected.Name = "bLeaveSelected";
			this.bLeaveSelected.Size = new System.Drawing.Size(117, 23);
			this.bLeaveSelected.TabIndex = 44;
			this.bLeaveSelected.Text = "Leave Selected";
			this.bLeaveSelected.UseVisualStyleBackColor = true;
			this.bLeaveSelected.Click += new System.EventHandler(this.bLeaveSelected_Click);
			// 
			// tbNetworkCallbacks
			// 
			this.tbNetworkCallbacks.Location = new System.Drawing.Point(356, 246);
			this.tbNetworkCallbacks.Multiline = true;
			this.tbNetworkCallbacks.Name = "tbNetworkCallbacks";
			this.tbNetworkCallbacks.Size = new System.Drawing.Size(1056, 165);
			this.tbNetworkCallbacks.TabIndex = 45;
			// 
			// tbPlayerMax
			// 
			this.tbPlayerMax.Location = new System.Drawing.Point(83, 112);
			this.tbPlayerMax.Name = "tbPlayerMax";
			this.tbPlayerMax.Size = new System.Drawing.Size(29, 20);
			this.tbPlayerMax.TabIndex = 47;
			this.tbPlayerMax.Text = "8";
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(9, 115);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(62, 13);
			this.label6.TabIndex = 48;
			this.label6.Text = "Player Max.";
			// 
			// bResetNetwork
			// 
			this.bResetNetwork.Location = new System.Drawing.Point(15, 271);
			this.bResetNetwork.Name = "bResetNetwork";
			this.bResetNetwork.Size = new System.Drawing.Size(100, 23);
			this.bResetNetwork.TabIndex = 49;
			this.bResetNetwork.Text = "Reset Network";
			this.bResetNetwork.UseVisualStyleBackColor = true;
			this.bResetNetwork.Click += new System.EventHandler(this.bResetNetwork_Click);
			// 
			// bQuickJoin
			// 
			this.bQuickJoin.Location = new System.Drawing.Point(356, 86);
			this.bQuickJoin.Name = "bQuickJoin";
			this.bQuickJoin.Size = new System.Drawing.Size(117, 23);
			this.bQuickJoin.TabIndex = 50;
			this.bQuickJoin.Text = "QuickJoin";
			this.bQuickJoin.UseVisualStyleBackColor = true;
			this.bQuickJoin.Click += new System.EventHandler(this.bQuickJoin_Click);
			// 
			// tbPlayerName
			// 
			this.tbPlayerName.Location = new System.Drawing.Point(126, 66);
			this.tbPlayerName.Name = "tbPlayerName";
			this.tbPlayerName.Size = new System.Drawing.Size(100, 20);
			this.tbPlayerName.TabIndex = 51;
			this.tbPlayerName.Text = "new player name";
			this.tbPlayerName.TextChanged += new System.EventHandler(this.tbPlayerName_TextChanged);
			// 
			// bChangePlayerName
			// 
			this.bChangePlayerName.Location = new System.Drawing.Point(232, 66);
			this.bChangePlayerName.Name = "bChangePlayerName";
			this.bChangePlayerName.Size = new System.Drawing.Size(117, 23);
			this.bChangePlayerName.TabIndex = 52;
			this.bChangePlayerName.Text = "ChangePlayerName";
			this.bChangePlayerName.UseVisualStyleBackColor = true;
			this.bChangePlayerName.Click += new System.EventHandler(this.bChangePlayerName_Click);
			// 
			// bStartGame
			// 
			this.bStartGame.Enabled = false;
			this.bStartGame.Location = new System.Drawing.Point(356, 138);
			this.bStartGame.Name = "bStartGame";
			this.bStartGame.Size = new System.Drawing.Size(117, 23);
			this.bStartGame.TabIndex = 53;
			this.bStartGame.Text = "Start game";
			this.bStartGame.UseVisualStyleBackColor = true;
			this.bStartGame.Click += new System.EventHandler(this.bStartGame_Click);
			// 
			// tbPlayerList
			// 
			this.tbPlayerList.Location = new System.Drawing.Point(479, 65);
			this.tbPlayerList.Multiline = true;
			this.tbPlayerList.Name = "tbPlayerList";
			this.tbPlayerList.Size = new System.Drawing.Size(933, 174);
			this.tbPlayerList.TabIndex = 54;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(127, 316);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(117, 23);
			this.button1.TabIndex = 55;
			this.button1.Text = "send P2P";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(127, 345);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(117, 23);
			this.button2.TabIndex = 56;
			this.button2.Text = "recv P2P";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new System.EventHandler(this.button2_Click_1);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1424, 864);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.tbPlayerList);
			this.Controls.Add(this.bStartGame);
			this.Controls.Add(this.bChangePlayerName);
			this.Controls.Add(this.tbPlayerName);
			this.Controls.Add(this.bQuickJoin);
			this.Controls.Add(this.bResetNetwork);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.tbPlayerMax);
			this.Controls.Add(this.tbNetworkCallbacks);
			this.Controls.Add(this.bLeaveSelected);
			this.Controls.Add(this.bJoinSelected);
			this.Controls.Add(this.cbInternet);
			this.Controls.Add(this.tbChat);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.bsend);
			this.Controls.Add(this.lbServerList);
			this.Controls.Add(this.bSearch);
			this.Controls.Add(this.tbSteamID);
			this.Controls.Add(this.bConnectToSteamID);
			this.Controls.Add(this.tbHost);
			this.Controls.Add(this.bConnectToHost);
			this.Controls.Add(this.bSessionLeave);
			this.Controls.Add(this.bUpdateSession);
			this.Controls.Add(this.lSessionState);
			this.Controls.Add(this.lNetworkState);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.tbSteamDebug);
			this.Controls.Add(this.tbGameMode);
			this.Controls.Add(this.tbMapName);
			this.Controls.Add(this.tbServerName);
			this.Controls.Add(this.tbServerDescription);
			this.Controls.Add(this.tbDebug);
			this.Controls.Add(this.bSessionCreate);
			this.Name = "Form1";
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button bSessionCreate;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.TextBox tbDebug;
		private System.Windows.Forms.TextBox tbServerDescription;
		private System.Windows.Forms.TextBox tbServerName;
		private System.Windows.Forms.TextBox tbMapName;
		private System.Windows.Forms.TextBox tbGameMode;
		private System.Windows.Forms.TextBox tbSteamDebug;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label lNetworkState;
		private System.Windows.Forms.Label lSessionState;
		private System.Windows.Forms.Button bUpdateSession;
		private System.Windows.Forms.Button bSessionLeave;
		private System.Windows.Forms.TextBox tbSteamID;
		private System.Windows.Forms.Button bConnectToSteamID;
		private System.Windows.Forms.TextBox tbHost;
		private System.Windows.Forms.Button bConnectToHost;
		private System.Windows.Forms.Button bSearch;
		private System.Windows.Forms.ListBox lbServerList;
		private System.Windows.Forms.Button bsend;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Timer timerEchoServer;
		private System.Windows.Forms.Timer timerEchoClient;
		private System.Windows.Forms.TextBox tbChat;
		private System.Windows.Forms.CheckBox cbInternet;
		private System.Windows.Forms.Button bJoinSelected;
		private System.Windows.Forms.Button bLeaveSelected;
		private System.Windows.Forms.TextBox tbNetworkCallbacks;
		private System.Windows.Forms.TextBox tbPlayerMax;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Button bResetNetwork;
		private System.Windows.Forms.Button bQuickJoin;
		private System.Windows.Forms.TextBox tbPlayerName;
		private System.Windows.Forms.Button bChangePlayerName;
		private System.Windows.Forms.Button bStartGame;
		private System.Windows.Forms.TextBox tbPlayerList;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
	}
}

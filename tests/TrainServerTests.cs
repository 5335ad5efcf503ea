/*
 * Runs TrainServer against a local TCP listener that records every byte the server writes, then
 * checks both the frames on the wire and the state that Query returns. Each test writes a layout
 * file where TrainServer reads it, builds a server and disposes it at the end. The listener keeps
 * accepting, so a reconnection shows up as a new connection with its own byte list. Waits are
 * polled through Until, and one test drives the same server through TrainClient over a hosted
 * net.tcp endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace Dorranor.Trains.Tests
{
	/// <summary>
	/// Listens on 127.0.0.1 in place of the XpressNet interface and keeps the bytes of each connection.
	/// It is never stopped: the server connects again after Close and Dispose.
	/// </summary>
	public class Interface
	{
		/// <summary>
		/// Port 0 lets the system pick a free port, read back through Port, so the layout's X line
		/// points at this listener.
		/// </summary>
		public TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
		public List<Socket> Sockets = new List<Socket>();
		/// <summary>
		/// One byte list per accepted connection, in accept order and matching Sockets by index;
		/// both lists are guarded by lock (this).
		/// </summary>
		public List<List<byte>> Received = new List<List<byte>>();

		public Interface()
		{
			this.Listener.Start();
			// Background threads let the test process end while this thread still blocks in
			// AcceptSocket.
			new Thread(this.Accept) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)this.Listener.LocalEndpoint).Port; }
		}

		void Accept()
		{
			while (true)
			{
				Socket socket = this.Listener.AcceptSocket();
				List<byte> received = new List<byte>();
				lock (this)
				{
					this.Sockets.Add(socket);
					this.Received.Add(received);
				}
				// One reader thread per connection; Receive returning 0 means the server closed
				// it, which ends the loop.
				new Thread(() =>
				{
					byte[] buffer = new byte[256];
					int count;
					try
					{
						while ((count = socket.Receive(buffer)) > 0)
						{
							lock (this)
							{
								received.AddRange(buffer.Take(count));
							}
						}
					}
					catch (SocketException)
					{
						// The server reset the connection.
					}
				}) { IsBackground = true }.Start();
			}
		}

		/// <summary>
		/// What the connection has received, once it holds count bytes.
		/// </summary>
		public byte[] Wire(int count, int connection = 0)
		{
			// connection counts from 0 in accept order, so 1 is the connection made after a
			// reconnect; the array returned holds everything received, which can be more than
			// count.
			TrainServerTests.Until(() => this.Received.Count > connection && this.Received[connection].Count >= count);
			lock (this)
			{
				return this.Received[connection].ToArray();
			}
		}
	}

	public class TrainServerTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own listener and
		/// connection lists.
		/// </summary>
		Interface Interface = new Interface();

		string Layout
		{
			// T3 has an empty term between address and name; Start_ReadsLayout expects the name
			// Goods, so empty terms are skipped.
			get { return "# Test layout\n\nX\t127.0.0.1:" + this.Interface.Port + "\nW\t1\nF\t2\nT3\t\tGoods\tgoods.png\nT7\tExpress\texpress.png\nP1\tStation\tstation.png\nP7\tYard\tyard.png\n"; }
		}

		TrainServer Start(string layout)
		{
			string folder = Path.Combine(Dorranor.Config.ProgramData, "Data", "Trains");
			Directory.CreateDirectory(folder);
			// Overwrites the one shared layout file before each server, so the new TrainServer
			// reads this layout.
			File.WriteAllText(Path.Combine(folder, "TrainServer.txt"), layout);
			return new TrainServer();
		}

		internal static void Until(Func<bool> condition)
		{
			// Checks every 10 ms and fails once about 5000 ms of waits have passed, roughly 500
			// checks.
			for (int wait = 0; !condition(); wait += 10)
			{
				Assert.True(wait < 5000, "Timed out.");
				Thread.Sleep(10);
			}
		}

		static string[] Rows(System.Data.DataTable table, params string[] columns)
		{
			// One string per row, the given columns joined by spaces in the order given, rows in
			// table order, e.g. "3 100".
			return table.Rows.Cast<System.Data.DataRow>().Select(row => String.Join(" ", columns.Select(column => row[column]))).ToArray();
		}

		[Fact]
		public void Start_ReadsLayout()
		{
			using (TrainServer server = this.Start(this.Layout))
			{
				TrainsDataSet data = server.Query(false);
				// Image names come back prefixed with Images/Trains/.
				Assert.Equal(new[] { "3 Goods Images/Trains/goods.png", "7 Express Images/Trains/express.png" }, Rows(data.Trains, "Address", "Name", "Image"));
				Assert.Equal(new[] { "1 Station Images/Trains/station.png", "7 Yard Images/Trains/yard.png" }, Rows(data.Points, "Address", "Name", "Image"));
			}
		}

		[Fact]
		public void Start_StopsOnBadLines()
		{
			Assert.Equal("Unknown config command:\tZ", Assert.Throws<ApplicationException>(() => this.Start("Z\t1\n")).Message);
			Assert.Equal("XnTcp config expected config host:port", Assert.Throws<ApplicationException>(() => this.Start("X\t127.0.0.1\n")).Message);
		}

		[Fact]
		public void Speed_SendsFrameAndSetsTrain()
		{
			using (TrainServer server = this.Start(this.Layout))
			{
				server.Speed(3, 150);
				server.Speed(7, -150);
				Assert.Equal(new byte[] { 0xE4, 0x12, 0x00, 0x03, 0x1F, 0xEA, 0xE4, 0x12, 0x00, 0x07, 0x9F, 0x6E }, this.Interface.Wire(12));
				// Speeds of 150 and -150 are stored as 100 and -100.
				Assert.Equal(new[] { "3 100", "7 -100" }, Rows(server.Query(false).Trains, "Address", "Speed"));
				Assert.Equal("Train Row not found:\t9", Assert.Throws<ApplicationException>(() => server.Speed(9, 10)).Message);
			}

			// Test mode: no X line, no interface.
			using (TrainServer server = this.Start("T3\tGoods\tgoods.png\n"))
			{
				server.Speed(3, 50);
				Assert.Equal(new[] { "3 50" }, Rows(server.Query(false).Trains, "Address", "Speed"));
			}
		}

		[Fact]
		public void Points_SendsOnThenOffFramesAndSetsDirection()
		{
			using (TrainServer server = this.Start(this.Layout))
			{
				server.Points(7, true);
				Assert.Equal(new byte[] { 0x52, 0x01, 0x8D, 0xDE, 0x52, 0x01, 0x85, 0xD6, 0x52, 0x01, 0x85, 0xD6 }, this.Interface.Wire(12));
				// Points 1 keeps its default false; only 7 changed.
				Assert.Equal(new[] { "1 False", "7 True" }, Rows(server.Query(false).Points, "Address", "Direction"));
				Assert.Equal("Points Row not found:\t2", Assert.Throws<ApplicationException>(() => server.Points(2, false)).Message);
			}
		}

		[Fact]
		public void Send_SendsTermsAndCheckSum()
		{
			using (TrainServer server = this.Start(this.Layout))
			{
				server.Send("0x21\t\t128");
				Assert.Equal(new byte[] { 0x21, 0x80, 0xA1 }, this.Interface.Wire(3));
				// An empty command is refused with an ApplicationException.
				Assert.Equal("Empty Data.", Assert.Throws<ApplicationException>(() => server.Send("")).Message);
			}
		}

		[Fact]
		public void EmergencyPowerOffNormal_SendTheirFrames()
		{
			using (TrainServer server = this.Start(this.Layout))
			{
				server.Emergency();
				server.PowerOff();
				server.Normal();
				Assert.Equal(new byte[] { 0x80, 0x80, 0x21, 0x80, 0xA1, 0x21, 0x81, 0xA0 }, this.Interface.Wire(8));
			}
		}

		[Fact]
		public void Log_KeepsTheNewest32UntilCleared()
		{
			using (TrainServer server = this.Start(this.Layout))
			{
				server.Emergency();
				// Query(false) returns no log rows, while Query(true) returned the Emergency
				// entry.
				Assert.Equal(new[] { "Send 2\t:\t0x80\t0x80 Emergency" }, Rows(server.Query(true).Logs, "Source", "Data", "Info"));
				Assert.Empty(server.Query(false).Logs.Rows);

				for (int i = 1; i <= 40; i++)
				{
					server.Send(i.ToString());
				}
				// 40 sends overflow the 32-row log, leaving sends 9 to 40; two-digit uppercase hex
				// sorts as text in the same order as the numbers, so OrderBy puts 0x09 before 0x0A
				// and 0x1F before 0x20.
				Assert.Equal(Enumerable.Range(9, 32).Select(i => "2\t:\t0x" + i.ToString("X2") + "\t0x" + i.ToString("X2")), Rows(server.Query(true).Logs, "Data").OrderBy(data => data));

				server.ClearLog();
				Assert.Empty(server.Query(true).Logs.Rows);
			}
		}

		[Fact]
		public void Receive_LogsWhatTheInterfaceSends()
		{
			using (TrainServer server = this.Start(this.Layout))
			{
				// Waits for the server's connection before sending on it from the listener side.
				Until(() => this.Interface.Sockets.Count == 1);
				this.Interface.Sockets[0].Send(new byte[] { 0x01, 0x04, 0x05 });
				Until(() => Rows(server.Query(true).Logs, "Source", "Data").Contains("ReceiveCallback 3\t:\t0x01\t0x04\t0x05"));
			}
		}

		[Fact]
		public void Close_NextCommandConnectsAgain()
		{
			using (TrainServer server = this.Start(this.Layout))
			{
				server.Close();
				// After Close the next command opens a second connection, so its bytes are awaited
				// on connection 1.
				server.Emergency();
				Assert.Equal(new byte[] { 0x80, 0x80 }, this.Interface.Wire(2, 1));
				// The pause gives any further connection time to appear, so the count checks that
				// there was exactly one reconnect.
				Thread.Sleep(100);
				Assert.Equal(2, this.Interface.Sockets.Count);
			}
		}

		[Fact]
		public void TrainClient_CommandsReachTheHostedServer()
		{
			using (TrainServer server = this.Start(this.Layout))
			{
				// Host opens the net.tcp endpoint for this same server instance, so client calls
				// change the rows this test reads.
				ServiceHost host = Program.Host(server);
				try
				{
					// Mono's net.tcp listener can lose a connection that comes as it starts to accept again,
					// some 100 ms after the one before: the calls are spaced.
					TrainClient client = new TrainClient();
					Thread.Sleep(300);
					client.Speed(3, 150);
					Assert.Equal(new byte[] { 0xE4, 0x12, 0x00, 0x03, 0x1F, 0xEA }, this.Interface.Wire(6));
					Thread.Sleep(300);
					TrainsDataSet data = client.Query(true);
					Assert.Equal(new[] { "3 100", "7 0" }, Rows(data.Trains, "Address", "Speed"));
					Assert.Equal(new[] { "Address:03, speed:100%" }, Rows(data.Logs, "Info"));
					Thread.Sleep(300);
					// The server's ApplicationException for an unknown address reaches the client
					// as a FaultException.
					Assert.Throws<FaultException>(() => client.Speed(9, 10));
				}
				finally
				{
					// Closing in finally releases the endpoint even when an assertion fails.
					host.Close();
				}
			}
		}
	}
}

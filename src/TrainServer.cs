/*
 * Drives a track controller over a TCP socket and keeps the configured trains, points and a short
 * traffic log in a shared TrainsDataSet for WCF clients. The constructor reads a tab-separated
 * config file into template tables. Initialize copies those into the live data set, and Connect
 * opens the socket and starts an asynchronous receive loop. Each public command builds a byte
 * packet and sends it through Send(byte[]); Speed, Points and raw Send also end the packet with an
 * XOR checksum. Speed and Points then update the matching row, and every command appends a log
 * row. A failed send or receive closes and reopens the socket, and with no host configured there
 * is no socket at all.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dorranor.Trains
{
  /// <summary>
  /// Single instance mode makes one TrainServer serve every client call, so the socket and data set
  /// are shared by concurrent calls; Close and reconnects lock this, and table access locks
  /// DataSet.
  /// </summary>
  [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.Single)]
  public class TrainServer : ITrainServer, IDisposable
  {
		/// <summary>
		/// Settings parsed from the config file; Trains and Points hold template rows that
		/// Initialize copies into the live data set.
		/// </summary>
		private class Configuration
		{
			public string Host;
			public int Port;
			/// <summary>
			/// Pause before each points off packet; defaults to 250 ms and is overridden by a W
			/// line.
			/// </summary>
			public TimeSpan Wait;
			/// <summary>
			/// Number of off packets sent after each points on packet; defaults to 3 and is
			/// overridden by an F line.
			/// </summary>
			public int OffCount;
			public TrainsDataSet.TrainsDataTable Trains;
			public TrainsDataSet.PointsDataTable Points;
		}

		/// <summary>
		/// Receive state for one socket: Buffer takes each chunk read, and ReceiveCallback compares
		/// Socket with the current field to tell a stale callback from a live one.
		/// </summary>
		public class StateObject
		{
			public Socket Socket;
			public byte[] Buffer = new byte[256];
			public List<byte> Data = new List<byte>();
		}

		Configuration Config;
		TrainsDataSet DataSet;

		/// <summary>
		/// Null in test mode, and between Close and a successful Connect.
		/// </summary>
		Socket Socket;

		/// <summary>
		/// The config must be loaded first, because Initialize copies its rows and Connect reads
		/// Host and Port.
		/// </summary>
		public TrainServer()
		{
			LoadConfiguration();
			Initialize();
		}

		/// <summary>
		/// Dispose only closes the socket; the data set is left as it is.
		/// </summary>
		public void Dispose()
		{
			Dorranor.Log.Info("TrainServer, Dispose()");
			this.Close();
		}

		void LoadConfiguration()
		{
			this.Config = new Configuration();

			this.Config.OffCount = 3;
			this.Config.Wait = new TimeSpan(0, 0, 0, 0, 250);

			this.Config.Trains = new TrainsDataSet.TrainsDataTable();
			this.Config.Points = new TrainsDataSet.PointsDataTable();

			// Blank lines and lines starting with # are skipped. X host:port sets the controller,
			// W and F set Wait in milliseconds and OffCount, and T<n> or P<n> add a train or
			// points at address n with a name and an image file.
			string[] configLines = File.ReadAllLines(Dorranor.Config.ProgramData + @"\Data\Trains\TrainServer.txt");
			foreach (string configLineRaw in configLines)
			{
				string configLine = configLineRaw.Trim();
				if (configLine.Length == 0 || configLine[0] == '#')
				{
					continue;
				}

				string[] terms = Text.Split(configLine, '\t', true, false);
				string config = terms[0];

				if (config == "X")
				{
					string[] part = terms[1].Split(new char[] { ':' });
					if (part.Length != 2)
					{
						throw new ApplicationException("XnTcp config expected config host:port");
					}

					Config.Host = part[0];
					Config.Port = Int32.Parse(part[1]);
				}
				else if (config == "W")
				{
					Config.Wait = new TimeSpan(0, 0, 0, 0, Int32.Parse(terms[1]));
				}
				else if (config == "F")
				{
					Config.OffCount = Int32.Parse(terms[1]);
				}
				else if (config[0] == 'T')
				{
					TrainsDataSet.TrainsRow row = this.Config.Trains.NewTrainsRow();

					// The address is the number after the prefix letter, so T3 gives address 3,
					// and the image name becomes a relative path under Images/Trains.
					row.Address = Int32.Parse(terms[0].Substring(1));
					row.Name = terms[1];
					row.Image = "Images/Trains/" + terms[2];

					this.Config.Trains.Rows.Add(row);
				}
				else if (config[0] == 'P')
				{
					TrainsDataSet.PointsRow row = this.Config.Points.NewPointsRow();

					row.Address = Int32.Parse(terms[0].Substring(1));
					row.Name = terms[1];
					row.Image = "Images/Trains/" + terms[2];

					this.Config.Points.Rows.Add(row);
				}
				else
				{
					throw new ApplicationException("Unknown config command:\t" + terms[0]);
				}
			}
		}

		void Initialize()
		{
			// Closing first lets Initialize run again without leaving an old socket open; the
			// fresh data set starts with only the configured rows and no logs.
			this.Close();

			this.DataSet = new TrainsDataSet();
			foreach (TrainsDataSet.TrainsRow row in this.Config.Trains.Rows)
			{
				this.DataSet.Trains.ImportRow(row);
			}
			foreach (TrainsDataSet.PointsRow row in this.Config.Points.Rows)
			{
				this.DataSet.Points.ImportRow(row);
			}

			this.Connect();
		}

		void Connect()
		{
			// With no X line Host stays null and no socket is made, so every Send fails, retries
			// Connect and then skips the resend.
			if (this.Config.Host == null)
			{
				Dorranor.Log.Warning("TrainServer, XnTcp Test mode.");
				return;
			}

			this.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			// A refused connection throws here, and when called from the constructor it stops the
			// server from starting.
			this.Socket.Connect(this.Config.Host, this.Config.Port);

			StateObject state = new StateObject();
			state.Socket = this.Socket;

			// Starts the receive loop; ReceiveCallback rearms it after each chunk.
			this.BeginReceive(state);

			Dorranor.Log.Info("TrainServer, XnTcp Connected:\t" + this.Config.Host + "\t" + this.Config.Port);
		}

		void BeginReceive(StateObject state)
		{
			state.Socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, 0, new AsyncCallback(ReceiveCallback), state);
		}

		public void Close()
		{
			// Once the field is null, repeated calls only log.
			lock (this)
			{
				if (this.Socket != null)
				{
					Dorranor.Log.Info("TrainServer, Closing Socket.");
					this.Socket.Close();
					this.Socket.Dispose();
					this.Socket = null;
					Dorranor.Log.Info("TrainServer, Closed Socket.");
				}
				else
				{
					Dorranor.Log.Info("TrainServer, Closing socket NULL.");
				}
			}
		}

		public static ITrainServer MakeClient(string serviceAppKey)
		{
			string remote = Dorranor.Config.RemotingAddress(serviceAppKey);

			// Builds a NetTcp client proxy for ITrainServer with security off, at the address the
			// remoting config gives for the key.
			System.ServiceModel.NetTcpBinding binding = new System.ServiceModel.NetTcpBinding(System.ServiceModel.SecurityMode.None);
			binding.MaxReceivedMessageSize = 1073741824; // One GB

			System.ServiceModel.EndpointAddress endpointAddress = new System.ServiceModel.EndpointAddress(remote);

			return System.ServiceModel.ChannelFactory<ITrainServer>.CreateChannel(binding, endpointAddress);
		}

		void Send(byte[] data)
		{
			// Stays true unless the first send completes, which leads to one resend after
			// reconnecting.
			bool sendFailed = true;
			try
			{
				if (this.Socket == null)
				{
					throw new ApplicationException("Socket is NULL.");
				}
				this.Socket.Send(data);
				sendFailed = false;
			}
			catch (Exception rex)
			{
				// Got to re-connect, just close and reopen
				Dorranor.Log.Error("TrainServer, Send(), Re-Starting.", rex);

				// Reconnecting under lock(this) keeps a ReceiveCallback restart from interleaving;
				// if Connect throws, the exception leaves Send to the caller.
				lock (this)
				{
					this.Close();
					this.Connect();
				}
			}

			if(sendFailed && this.Socket != null)
			{
				// While we're in Limbo, resend data that should be working (Test mode has no socket).
				Dorranor.Log.Warning("TrainServer, Send(), Re-Sending Data.");
				// This resend is outside the try, so a second failure reaches the caller.
				this.Socket.Send(data);
				Dorranor.Log.Info("TrainServer, Send(), Re-Sent Data.");
			}

		}

		private void ReceiveCallback(IAsyncResult ar)
		{
			try
			{
				StateObject state = (StateObject)ar.AsyncState;

				int bytesReceived = state.Socket.EndReceive(ar);

				if (bytesReceived > 0)
				{
					byte[] received = new byte[bytesReceived];
					// Copies only the bytes read this time, since Buffer still holds older bytes
					// past that count.
					Array.Copy(state.Buffer, received, received.Length);

					this.Log("ReceiveCallback", received, "");

					// The loop is rearmed only after data arrives; a zero-byte read means the peer
					// closed, so receiving stops without a reconnect.
					this.BeginReceive(state);
				}

				else
				{
					this.Log("ReceiveCallback", new byte[0], "No Data");
				}
			}

			catch (Exception rex)
			{
				lock (this)
				{
					if (((StateObject)ar.AsyncState).Socket != this.Socket)
					{
						return; // Close() or Send() ended this socket: re-starting here would end the one after it.
					}

					// See Send
					Dorranor.Log.Error("TrainServer, ReceiveCallback(), Re-Starting.", rex);

					this.Close();
					try
					{
						this.Connect();
					}
					catch (Exception cex)
					{
						// Nothing above this callback catches: the next command re-connects, or fails.
						Dorranor.Log.Error("TrainServer, ReceiveCallback(), Re-Connect failed.", cex);
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds a frame from header[0], the body and checkSum[0] before logging, e.g. header
		/// {0x52}, body {0x01, 0x8B} and checksum {0xD8} log 4 bytes.
		/// </summary>
		void Log(string source, byte[] header, byte[] body, byte[] checkSum, string info)
		{
			byte[] data = new byte[body.Length + 2];
			data[0] = header[0];
			body.CopyTo(data, 1);
			data[data.Length - 1] = checkSum[0];

			this.Log(source, data, info);
		}

		void Log(string source, byte[] data, string info)
		{
			// Locks DataSet because Query and ClearLog read and clear the same table from other
			// threads.
			lock (this.DataSet)
			{
				TrainsDataSet.LogsRow dataRow = this.DataSet.Logs.NewLogsRow();
				dataRow.EventTime = DateTime.Now;
				dataRow.Source = source;
				dataRow.Data = TrainServer.BytesToTabLine(data);
				dataRow.Info = info;
				this.DataSet.Logs.Rows.Add(dataRow);

				// Only the 32 newest rows by EventTime are kept; older rows are deleted and
				// AcceptChanges removes them from the table.
				int logLimit = 32;
				DataView logView = new DataView(this.DataSet.Logs);
				logView.Sort = "EventTime DESC";
				if (logView.Count > logLimit)
				{
					for (int offset = logLimit; offset < logView.Count; offset++)
					{
						logView[offset].Row.Delete();
					}
					this.DataSet.Logs.AcceptChanges();
				}
			}
		}

		public void PowerOff()
		{
			// 0x21 0x80 0xA1 X
			byte[] data = new byte[] { 0x21, 0x80, 0xA1 };

			this.Send(data);
			this.Log("Send", data, "PowerOff");
		}

		public void Emergency()
		{
			// 0x80 0x80 X
			byte[] data = new byte[] { 0x80, 0x80 };

			this.Send(data);
			this.Log("Send", data, "Emergency");
		}

		public void Normal()
		{
			// 0x21 0x81 0xA0 X
			byte[] data = new byte[] { 0x21, 0x81, 0xA0 };

			this.Send(data);
			this.Log("Send", data, "Normal");
		}

		/// <summary>
		/// Builds a 4-byte points packet. The address is made zero-based; byte 1 holds it divided
		/// by 4, and byte 2 holds the remainder in bits 1-2, the direction in bit 0 and the on flag
		/// in bit 3. For address 6, direction true and on: 5 gives byte 1 = 0x01 and byte 2 =
		/// 0x80|0x02|0x01|0x08 = 0x8B, with checksum 0x52^0x01^0x8B = 0xD8.
		/// </summary>
		byte[] PointsData(int address, bool direction, bool motorOn)
		{
			address--;

			byte[] data = new byte[4];
			data[0] = 0x52; // 0x52 '0xR
			data[1] = (byte)(address / 4); // The upper 8 bits of address, divided by 4

			int third = 0x80; // Base
			third |= ((address % 4) << 1); // The lower 2 bits, left-shifted by 1
			if (direction)
			{
				third |= 0x01;	// The direction
			}
			if (motorOn)
			{
				third |= 0x08;	// The active bit
			}

			data[2] = (byte)third;

			this.CheckSum(data);

			return data;
		}

		public void Points(int address, bool direction)
		{
			byte[] dataOn = this.PointsData(address, direction, true);
			byte[] dataOff = this.PointsData(address, direction, false);

			// The DataSet lock is held for the whole pulse, e.g. 3 × 250 ms, so other table users
			// wait; Log can still run on this thread because the lock is re-entrant.
			lock (this.DataSet)
			{
				this.Send(dataOn);
				for (int i = 0; i < Config.OffCount; i++)
				{
					Thread.Sleep(Config.Wait);
					this.Send(dataOff);
				}

				// Both packets are already sent before this lookup, so an unconfigured address is
				// still switched and then throws without recording a direction.
				TrainsDataSet.PointsRow[] pointsRows = (TrainsDataSet.PointsRow[])DataSet.Points.Select("Address = " + address.ToString());

				if (pointsRows.Length == 0)
				{
					throw new ApplicationException("Points Row not found:\t" + address.ToString());
				}
				if (pointsRows.Length > 1)
				{
					throw new ApplicationException("Points Row multiple address match found:\t" + address.ToString());
				}

				pointsRows[0].Direction = direction;
			}

			StringBuilder sb = new StringBuilder();
			sb.Append("Address:");
			sb.Append(address.ToString("X2"));
			sb.Append(", Direction:");
			sb.Append(direction);
			this.Log("Points On", dataOn, sb.ToString());
			this.Log("Points Off X " + Config.OffCount, dataOff, sb.ToString());
		}

		/// <summary>
		/// Values are tab-separated, either decimal or with a lowercase 0x prefix, and each is cut
		/// to its low byte; "0xE4\t18" sends 0xE4, 0x12 and the checksum 0xF6.
		/// </summary>
		public void Send(string data)
		{
			string[] terms = Text.Split(data, '\t', true, false);

			if (terms.Length == 0)
			{
				throw new ApplicationException("Empty Data.");
			}

			// The extra last slot is filled by CheckSum.
			byte[] buffer = new byte[terms.Length + 1];

			for (int i = 0; i < terms.Length; i++)
			{
				buffer[i] = (byte)ParseDecimalOrHex(terms[i]);
			}

			this.CheckSum(buffer);

			this.Send(buffer);
			this.Log("Send Data", buffer, "");
		}

		public void Speed(int address, int speed)
		{
			if (speed < -100)
			{
				speed = -100;
			}
			if (speed > 100)
			{
				speed = 100;
			}

			// Maps 0-100 percent to 0-31 steps with banker's rounding and puts the sign in bit 7:
			// 50 gives 15.5, rounded to 16; 100 gives 31; -50 gives 16|128 = 144.
			int speedValue = (int)Math.Round(0.31M * Math.Abs(speed), 0);

			if (speed < 0)
			{
				speedValue |= 128;
			}

			// Byte 3 takes the low byte of the address, and byte 5 is left for the checksum.
			byte[] buffer = new byte[6];
			buffer[0] = 0xE4; //0xE4  '0xD
			buffer[1] = 0x12; //0x12  '0x9 
			buffer[2] = 0x0; //0x0   'reg
			buffer[3] = (byte)address;
			buffer[4] = (byte)speedValue;

			this.CheckSum(buffer);

			lock (this.DataSet)
			{
				this.Send(buffer);

				// As in Points, the packet is sent before the row is checked; the row stores the
				// clamped percent, not the step value.
				TrainsDataSet.TrainsRow[] trainRows = (TrainsDataSet.TrainsRow[])DataSet.Trains.Select("Address = " + address.ToString());

				if (trainRows.Length == 0)
				{
					throw new ApplicationException("Train Row not found:\t" + address.ToString());
				}
				if (trainRows.Length > 1)
				{
					throw new ApplicationException("Train Row multiple address match found:\t" + address.ToString());
				}

				trainRows[0].Speed = speed;
			}

			StringBuilder sb = new StringBuilder();
			sb.Append("Address:");
			sb.Append(address.ToString("X2"));
			sb.Append(", speed:");
			sb.Append(speed);
			sb.Append("%");
			this.Log("Send", buffer, sb.ToString());
		}

		/// <summary>
		/// XOR of every byte except the last, written into the last byte; callers leave that slot
		/// free for it.
		/// </summary>
		void CheckSum(byte[] buffer)
		{
			byte sum = 0;
			for (int i = 0; i < buffer.Length - 1; i++)
			{
				sum ^= buffer[i];
			}

			buffer[buffer.Length - 1] = sum;
		}

		/// <summary>
		/// The same XOR, taken over header[0] and the whole body, and returned instead of stored.
		/// </summary>
		byte CheckSum(byte[] header, byte[] body)
		{
			byte sum = 0;
			sum ^= header[0];
			foreach (byte b in body)
			{
				sum ^= b;
			}
			return sum;
		}

		/// <summary>
		/// Callers get a snapshot taken under the lock, not the live tables; without logs only
		/// Trains and Points rows are imported, so Logs comes back empty.
		/// </summary>
		public TrainsDataSet Query(bool includeLogs)
		{
			TrainsDataSet dataSet;

			lock (this.DataSet)
			{
				if(includeLogs)
				{
					dataSet = (TrainsDataSet)this.DataSet.Copy();
				}
				else
				{
					dataSet = new TrainsDataSet();
					foreach (DataRow row in this.DataSet.Trains.Rows)
					{
						dataSet.Trains.ImportRow(row);
					}
					foreach (DataRow row in this.DataSet.Points.Rows)
					{
						dataSet.Points.ImportRow(row);
					}
				}
			}

			return dataSet;
		}

		public void ClearLog()
		{
			lock(this.DataSet)
			{
				this.DataSet.Logs.Clear();
			}
		}

		static int ParseDecimalOrHex(string text)
		{
			// Only a lowercase 0x prefix selects hex; "0X..." goes on to Int32.Parse, which
			// throws.
			if (text.StartsWith("0x"))
			{
				return Int32.Parse(text.Substring(2), NumberStyles.AllowHexSpecifier);
			}

			return Int32.Parse(text);
		}

		/// <summary>
		/// Writes the byte count, a colon, then each byte as 0x hex, all tab-separated: {0x52,
		/// 0x01} gives "2\t:\t0x52\t0x01".
		/// </summary>
		static string BytesToTabLine(byte[] buffer)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append(buffer.Length);
			sb.Append("\t:");
			foreach (byte b in buffer)
			{
				sb.Append("\t");
				sb.Append("0x");
				sb.Append(b.ToString("X2"));
			}

			return sb.ToString();
		}
	}
}

/*
 * Stand-in for the XpressNet TCP interface (a device, not rebuilt here). Listens on 127.0.0.1 at the
 * port on its command line (5550 by default, as the sample TrainServer.txt), takes one connection
 * after another, prints each block of bytes it receives as hex and sends it back.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Dorranor.Trains.Stubs
{
	public static class XnTcpStub
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? Int32.Parse(args[0]) : 5550;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("XnTcpStub, Listening:\t127.0.0.1:" + port);

			byte[] buffer = new byte[256];
			while (true)
			{
				using (Socket socket = listener.AcceptSocket())
				{
					Console.WriteLine("XnTcpStub, Connected.");
					try
					{
						int count;
						while ((count = socket.Receive(buffer)) > 0)
						{
							Console.WriteLine(BitConverter.ToString(buffer, 0, count).Replace('-', ' '));
							socket.Send(buffer, count, SocketFlags.None);
						}
					}
					catch (SocketException ex)
					{
						Console.WriteLine("XnTcpStub, " + ex.Message);
					}
					Console.WriteLine("XnTcpStub, Disconnected.");
				}
			}
		}
	}
}

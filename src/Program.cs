using System;
using System.ServiceModel;

namespace Dorranor.Trains
{
	public static class Program
	{
		public static void Main()
		{
			using (TrainServer server = new TrainServer())
			{
				ServiceHost host = Program.Host(server);
				Console.ReadLine();
				host.Close();
			}
		}

		/// <summary>
		/// Hosts the one TrainServer for every call, as ITrainServer at the "TrainServerNetwork" address.
		/// </summary>
		public static ServiceHost Host(TrainServer server)
		{
			string address = Dorranor.Config.RemotingAddress("TrainServerNetwork");

			NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
			binding.MaxReceivedMessageSize = 1073741824; // One GB, as TrainServer.MakeClient

			ServiceHost host = new ServiceHost(server);
			host.AddServiceEndpoint(typeof(ITrainServer), binding, address);
			host.Open();

			Dorranor.Log.Info("TrainServer, Listening:\t" + address);
			return host;
		}
	}
}

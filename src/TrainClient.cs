/*
 * Forwards each ITrainServer command to the remote service through a proxy made fresh from a fixed
 * key, then hands that proxy to ServiceModels.Close in a finally block. The only state shared
 * between calls is the key, so commands may be called in any order and each stands alone.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Dorranor.Trains
{
	public class TrainClient : ITrainServer
	{

		/// <summary>
		/// Passed to TrainServer.MakeClient on every call; set once in the constructor and never
		/// changed.
		/// </summary>
		private string ServiceAppKey;


		public TrainClient()
		{
			ServiceAppKey = "TrainServerNetwork";
		}


		public void ClearLog()
		{
			// A new proxy is made per call, so no connection is held between commands.
			ITrainServer proxy = TrainServer.MakeClient(this.ServiceAppKey);
			try
			{
				proxy.ClearLog();
			}
			finally
			{
				// Running in finally means the proxy is closed even when the call throws; the
				// exception still propagates to the caller.
				ServiceModels.Close(proxy);
			}
		}

		public void Close()
		{
			ITrainServer proxy = TrainServer.MakeClient(this.ServiceAppKey);
			try
			{
				// Sends a remote Close command over its own fresh proxy; this client itself stays
				// usable afterwards.
				proxy.Close();
			}
			finally
			{
				ServiceModels.Close(proxy);
			}
		}

		public void Emergency()
		{
			ITrainServer proxy = TrainServer.MakeClient(this.ServiceAppKey);
			try
			{
				proxy.Emergency();
			}
			finally
			{
				ServiceModels.Close(proxy);
			}
		}

		public void Normal()
		{
			ITrainServer proxy = TrainServer.MakeClient(this.ServiceAppKey);
			try
			{
				proxy.Normal();
			}
			finally
			{
				ServiceModels.Close(proxy);
			}
		}

		public void Points(int address, bool direction)
		{
			ITrainServer proxy = TrainServer.MakeClient(this.ServiceAppKey);
			try
			{
				proxy.Points(address, direction);
			}
			finally
			{
				ServiceModels.Close(proxy);
			}
		}

		public void PowerOff()
		{
			ITrainServer proxy = TrainServer.MakeClient(this.ServiceAppKey);
			try
			{
				proxy.PowerOff();
			}
			finally
			{
				ServiceModels.Close(proxy);
			}
		}

		public TrainsDataSet Query(bool includeLogs)
		{
			ITrainServer proxy = TrainServer.MakeClient(this.ServiceAppKey);
			try
			{
				// The returned data set is taken from the proxy before the finally block closes
				// it.
				return proxy.Query(includeLogs);
			}
			finally
			{
				ServiceModels.Close(proxy);
			}
		}

		public void Send(string data)
		{
			ITrainServer proxy = TrainServer.MakeClient(this.ServiceAppKey);
			try
			{
				proxy.Send(data);
			}
			finally
			{
				ServiceModels.Close(proxy);
			}
		}

		public void Speed(int address, int speed)
		{
			ITrainServer proxy = TrainServer.MakeClient(this.ServiceAppKey);
			try
			{
				proxy.Speed(address, speed);
			}
			finally
			{
				ServiceModels.Close(proxy);
			}
		}

	}

}

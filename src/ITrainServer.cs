/*
 * WCF service contract for controlling a train layout: raw command bytes, locomotive speed, points
 * switching, power modes, querying state and logs, clearing logs and closing the link.
 */
using System.ServiceModel;

namespace Dorranor.Trains
{
	[ServiceContract]
	public interface ITrainServer
	{
		[OperationContract]
		void Send(string data);

		[OperationContract]
		void Speed(int address, int speed);

		[OperationContract]
		void Points(int address, bool direction);

		[OperationContract]
		TrainsDataSet Query(bool includeLogs);

		[OperationContract]
		void Emergency();

		[OperationContract]
		void PowerOff();

		[OperationContract]
		void Normal();

		[OperationContract]
		void ClearLog();

		[OperationContract]
		void Close();
	}
}

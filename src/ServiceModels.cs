using System;
using System.ServiceModel;

namespace Dorranor
{
	public static class ServiceModels
	{
		/// <summary>
		/// Closes a WCF proxy, or aborts it where it is faulted or closing fails, so that the
		/// exception of the call itself is the one the caller sees.
		/// </summary>
		public static void Close(object proxy)
		{
			ICommunicationObject channel = (ICommunicationObject)proxy;
			try
			{
				if (channel.State == CommunicationState.Faulted)
				{
					channel.Abort();
				}
				else
				{
					channel.Close();
				}
			}
			catch (Exception)
			{
				channel.Abort();
			}
		}
	}
}

using System.Configuration;

namespace Dorranor
{
	/// <summary>
	/// Settings from the running program's App.config (appSettings).
	/// </summary>
	public static class Config
	{
		/// <summary>
		/// The folder that holds Data\Trains\TrainServer.txt.
		/// </summary>
		public static string ProgramData
		{
			get { return ConfigurationManager.AppSettings["ProgramData"]; }
		}

		/// <summary>
		/// The net.tcp address of the service that the key names.
		/// </summary>
		public static string RemotingAddress(string key)
		{
			return ConfigurationManager.AppSettings[key];
		}
	}
}

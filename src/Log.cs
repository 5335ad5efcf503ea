using System;

namespace Dorranor
{
	/// <summary>
	/// Writes each line, with its time and level, to the console of the program that hosts the server.
	/// </summary>
	public static class Log
	{
		public static void Info(string text)
		{
			Log.Write("Info", text);
		}

		public static void Warning(string text)
		{
			Log.Write("Warning", text);
		}

		public static void Error(string text, Exception exception)
		{
			Log.Write("Error", text + "\t" + exception);
		}

		static void Write(string level, string text)
		{
			Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + level + "\t" + text);
		}
	}
}

using System;
using System.IO;

namespace TALBETIX
{
	/// <summary>
	/// Appends lines to XBitmap.log in the program's base directory.
	/// </summary>
	public static class Log
	{
		static readonly object Sync = new object();

		/// <summary>
		/// Appends the message as one line, led by the date and time.
		/// </summary>
		public static void Write(string message)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XBitmap.log");
			lock (Sync)
			{
				File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
			}
		}
	}
}

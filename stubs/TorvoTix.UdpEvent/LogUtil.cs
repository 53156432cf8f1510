// Stand-in for the host's TorvoTix.UdpEvent logger: each line goes to CrmIntegration.log in
// WorkingFolder and to the console. Nothing goes on the network.
using System;
using System.IO;

namespace TorvoTix.UdpEvent
{
	public static class LogUtil
	{
		private static readonly object s_lock = new object();

		/// <summary>The folder of the log and of the plug-in's settings files.</summary>
		public static string WorkingFolder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

		public static void Log(string format, params object[] args)
		{
			string line = DateTime.Now.ToString("HH:mm:ss.fff ") + (args.Length > 0 ? string.Format(format, args) : format);
			lock (s_lock)
			{
				Console.WriteLine(line);
				try
				{
					File.AppendAllText(Path.Combine(WorkingFolder, "CrmIntegration.log"), line + Environment.NewLine);
				}
				catch (Exception)
				{
				}
			}
		}
	}
}

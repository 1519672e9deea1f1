using System;
using System.IO;

namespace Shared
{
	public enum TraceLogType
	{
		Errors
	}

	/// <summary>
	/// Logger: each Save appends one line (time, logger name and category, type, text) to a file.
	/// </summary>
	public class TraceLog
	{
		private string name;
		private string category;

		public static TraceLog getLogger(string name, string category)
		{
			TraceLog log = new TraceLog();
			log.name = name;
			log.category = category;
			return log;
		}

		/// <summary>
		/// Called from catch blocks, so a failed write is dropped and never throws.
		/// </summary>
		public void Save(string file, string text, TraceLogType type = TraceLogType.Errors)
		{
			try
			{
				File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}/{2}] {3}: {4}{5}",
					DateTime.Now, name, category, type, text, Environment.NewLine));
			}
			catch (Exception)
			{
			}
		}
	}

	public static class LogInit
	{
		public static string getLogFilename()
		{
			return Path.Combine(Path.GetTempPath(), "Beldetro.log");
		}

		/// <summary>
		/// One file per day and type, for example Beldetro_Errors_20261213.log.
		/// </summary>
		public static string getLogDateFilename(TraceLogType type)
		{
			return Path.Combine(Path.GetTempPath(), string.Format("Beldetro_{0}_{1:yyyyMMdd}.log", type, DateTime.Today));
		}

		public static string formatException(Exception e)
		{
			return e.ToString();
		}
	}
}

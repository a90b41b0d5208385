/*
 * Appends timestamped lines to dravira.log in the app's data folder. Callers on pool threads and
 * inside their own catch blocks rely on it never throwing, so a failed write is dropped.
 */
using System;
using System.IO;

namespace dravira
{
	public static class Logger
	{
		private static readonly object writeLock = new object();

		public static void Log(string message)
		{
			Append(message);
		}

		public static void LogError(Exception ex, string context)
		{
			Append($"ERROR {context}: {ex?.Message}");
		}

		private static void Append(string text)
		{
			try
			{
				var path = ConfigManager.PathOf("dravira.log");
				lock (writeLock)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
				}
			}
			catch { }
		}
	}
}

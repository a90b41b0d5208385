/*
 * Remembers the last notification the user has read, so that polling does not report it again.
 */
using System.IO;

namespace dravira
{
	public static class NotificationStorage
	{
		private const string LastReadFile = "last_notification.txt";

		public static string LoadLastRead()
		{
			try
			{
				var path = ConfigManager.PathOf(LastReadFile);
				if (File.Exists(path)) return File.ReadAllText(path);
			}
			catch { }
			return string.Empty;
		}

		public static void SaveLastRead(string message)
		{
			ConfigManager.WriteFile(LastReadFile, message ?? string.Empty);
		}
	}
}

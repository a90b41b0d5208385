/*
 * Keeps the app's own files in the DraviRa folder under the user's application data: the app tags
 * picked in App mode, the credentials of the last login and the optional config.ini. The folder is
 * looked up again at each call, and a load finds an empty value where nothing is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace dravira
{
	public static class ConfigManager
	{
		private const string SelectedAppsFile = "selected_apps.json";
		private const string CredentialsFile = "credentials.json";
		private const string IniFile = "config.ini";

		/// <summary>
		/// Full path of a file in the app's data folder; Logger and NotificationStorage use it too.
		/// </summary>
		internal static string PathOf(string fileName)
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraviRa", fileName);
		}

		internal static void WriteFile(string fileName, string text)
		{
			var path = PathOf(fileName);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		public static List<string> LoadSelectedApps()
		{
			try
			{
				var path = PathOf(SelectedAppsFile);
				if (File.Exists(path))
				{
					return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? new List<string>();
				}
			}
			catch { }
			return new List<string>();
		}

		public static void SaveSelectedApps(List<string> apps)
		{
			WriteFile(SelectedAppsFile, JsonSerializer.Serialize(apps ?? new List<string>()));
		}

		/// <summary>
		/// (email, password) of the last successful login, or (null, null) when none is saved or the
		/// file cannot be read; the request handlers of the mode pages call it without a guard.
		/// </summary>
		public static (string, string) LoadCredentials()
		{
			try
			{
				var path = PathOf(CredentialsFile);
				if (File.Exists(path))
				{
					var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
					if (saved != null && saved.TryGetValue("email", out var email) && saved.TryGetValue("password", out var password))
					{
						return (email, password);
					}
				}
			}
			catch { }
			return (null, null);
		}

		public static void SaveCredentials(string email, string password)
		{
			WriteFile(CredentialsFile, JsonSerializer.Serialize(new Dictionary<string, string> { { "email", email }, { "password", password } }));
		}

		public static void ClearCredentials()
		{
			var path = PathOf(CredentialsFile);
			if (File.Exists(path)) File.Delete(path);
		}

		/// <summary>
		/// Reads 'key=value' under '[section]' in config.ini; section and key match without regard to
		/// case. The default comes back when the file, the section or the key is missing.
		/// </summary>
		public static string GetIniValue(string section, string key, string defaultValue)
		{
			var path = PathOf(IniFile);
			if (!File.Exists(path)) return defaultValue;
			string currentSection = null;
			foreach (var rawLine in File.ReadAllLines(path))
			{
				var line = rawLine.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					currentSection = line.Substring(1, line.Length - 2).Trim();
					continue;
				}
				int eq = line.IndexOf('=');
				if (eq <= 0 || !string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)) continue;
				if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
				{
					return line.Substring(eq + 1).Trim();
				}
			}
			return defaultValue;
		}
	}
}

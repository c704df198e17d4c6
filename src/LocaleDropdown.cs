using System;
using System.Collections.Generic;
using System.IO;

// English texts by key, read once from Resources/strings_en.txt ("key=text" lines); an unknown key gives the key.
public static class LocaleDropdown
{
	private static Dictionary<string, string> strings;

	public static string GetString(string key)
	{
		if (strings == null)
		{
			strings = new Dictionary<string, string>();
			foreach (var line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Resources", "strings_en.txt")))
			{
				int i = line.IndexOf('=');
				if (i > 0)
				{
					strings[line.Substring(0, i)] = line.Substring(i + 1);
				}
			}
		}
		return strings.TryGetValue(key, out var text) ? text : key;
	}
}

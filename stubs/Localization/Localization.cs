// Stand-in for the host's Localization library: IniFile reads and writes settings files through
// the ini-parser package, and Constants.Strings holds the texts the plug-in shows.
using System.IO;
using System.Resources;
using IniParser;
using IniParser.Model;

namespace Localization
{
	public class IniFile
	{
		private readonly string m_path;
		private readonly FileIniDataParser m_parser = new FileIniDataParser();

		public IniFile(string path)
		{
			m_path = path;
		}

		/// <summary>The value of the key, or null when the file, section or key is missing.</summary>
		public string ReadString(string section, string key)
		{
			if (!File.Exists(m_path))
				return null;
			KeyDataCollection keys = m_parser.ReadFile(m_path)[section];
			return keys == null ? null : keys[key];
		}

		public int ReadInteger(string section, string key, int defaultValue)
		{
			int value;
			return int.TryParse(ReadString(section, key), out value) ? value : defaultValue;
		}

		/// <summary>"1" and "true" read true, "0" and "false" false, anything else the default.</summary>
		public bool ReadBoolean(string section, string key, bool defaultValue)
		{
			string value = ReadString(section, key);
			bool result;
			if (value == "1" || value == "0")
				return value == "1";
			return bool.TryParse(value, out result) ? result : defaultValue;
		}

		/// <summary>Sets the key and writes the file at once.</summary>
		public void WriteString(string section, string key, string value)
		{
			IniData data = File.Exists(m_path) ? m_parser.ReadFile(m_path) : new IniData();
			data.Sections.AddSection(section);
			data[section][key] = value;
			m_parser.WriteFile(m_path, data);
		}
	}

	public static class Constants
	{
		/// <summary>The texts of Strings.resx, by key.</summary>
		public static readonly ResourceManager Strings = new ResourceManager("Localization.Strings", typeof(Constants).Assembly);
	}
}

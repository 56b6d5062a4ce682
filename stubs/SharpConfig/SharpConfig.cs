// Replacement for SharpConfig (not served here): reads an ini file into sections of key/value
// settings, as Configuration.LoadFromFile and config[section][key].StringValue are called.
using System;
using System.Collections.Generic;
using System.IO;

namespace SharpConfig
{
    public class Configuration
    {
        readonly Dictionary<string, Section> _sections = new Dictionary<string, Section>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A section that is not in the file is made empty on first use.</summary>
        public Section this[string name] => _sections.TryGetValue(name, out var s) ? s : _sections[name] = new Section();

        public static Configuration LoadFromFile(string filename)
        {
            var config = new Configuration();
            var section = config[""];
            foreach (var raw in File.ReadAllLines(filename))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    section = config[line.Substring(1, line.Length - 2).Trim()];
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq > 0) section[line.Substring(0, eq).Trim()].StringValue = line.Substring(eq + 1).Trim().Trim('"');
            }
            return config;
        }
    }

    public class Section
    {
        readonly Dictionary<string, Setting> _settings = new Dictionary<string, Setting>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A missing key gives an empty setting, as in the library this replaces.</summary>
        public Setting this[string name] => _settings.TryGetValue(name, out var s) ? s : _settings[name] = new Setting();
    }

    public class Setting
    {
        public string StringValue { get; set; } = "";
    }
}

// Stand-in of the maker's library ClrLib: a reader and writer of ini files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ClrLib
{
    public interface IIniFile : IDisposable
    {
        string sGetValue(string section, string key);
        string sGetValue(string section, string key, string defaultValue);
        void vWriteEntry(string section, string key, string value);
        void vDeleteEntry(string section, string key);
        List<IniFile.Entry> GetValues(string section);
        void vSave();
    }

    /// <summary>
    /// Loads the file once; a missing file reads as empty and is made on save. Section and key
    /// names are matched without regard to case. Dispose saves what has not been saved.
    /// </summary>
    public class IniFile : IIniFile
    {
        public class Entry
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }

        public class IniFileEntryDoesNotExistException : Exception
        {
            public IniFileEntryDoesNotExistException(string message) : base(message)
            {
            }
        }

        private class Section
        {
            public string Name;
            public List<Entry> Entries = new List<Entry>();
        }

        private readonly string m_path;
        private readonly List<Section> m_sections = new List<Section>();
        private bool m_changed;

        public IniFile(IFileSystem fileSystem, string path)
        {
            m_path = path;
            if (!File.Exists(path))
            {
                return;
            }
            Section current = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    current = FindSection(name) ?? AddSection(name);
                }
                else if (current != null && line.Contains("=") && !line.StartsWith(";"))
                {
                    int separator = line.IndexOf('=');
                    current.Entries.Add(new Entry { Key = line.Substring(0, separator).Trim(), Value = line.Substring(separator + 1).Trim() });
                }
            }
        }

        public string sGetValue(string section, string key)
        {
            Section found = FindSection(section);
            if (found == null)
            {
                throw new IniFileEntryDoesNotExistException("[" + section + "] " + key + " in " + m_path);
            }
            Entry entry = FindEntry(found, key);
            return entry == null ? null : entry.Value;
        }

        public string sGetValue(string section, string key, string defaultValue)
        {
            Entry entry = GetEntry(section, key);
            return entry == null ? defaultValue : entry.Value;
        }

        public Entry GetEntry(string section, string key)
        {
            Section found = FindSection(section);
            return found == null ? null : FindEntry(found, key);
        }

        public List<Entry> GetValues(string section)
        {
            Section found = FindSection(section);
            if (found == null)
            {
                throw new IniFileEntryDoesNotExistException("[" + section + "] in " + m_path);
            }
            return new List<Entry>(found.Entries);
        }

        /// <summary>
        /// Sets the value, adding section and key where needed; null leaves the key with no value.
        /// </summary>
        public void vWriteEntry(string section, string key, string value)
        {
            vAddEntry(section, key, value, true);
        }

        public void vAddEntry(string section, string key, string value, bool overwrite)
        {
            Section found = FindSection(section) ?? AddSection(section);
            Entry entry = FindEntry(found, key);
            if (entry == null)
            {
                found.Entries.Add(new Entry { Key = key, Value = value ?? "" });
            }
            else if (overwrite)
            {
                entry.Value = value ?? "";
            }
            m_changed = true;
        }

        public void vDeleteEntry(string section, string key)
        {
            Section found = FindSection(section);
            if (found != null && found.Entries.RemoveAll(e => SameName(e.Key, key)) > 0)
            {
                m_changed = true;
            }
        }

        public void vSave()
        {
            var text = new StringBuilder();
            foreach (Section section in m_sections)
            {
                text.Append('[').Append(section.Name).Append(']').AppendLine();
                foreach (Entry entry in section.Entries)
                {
                    text.Append(entry.Key).Append('=').Append(entry.Value).AppendLine();
                }
                text.AppendLine();
            }
            string folder = Path.GetDirectoryName(m_path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(m_path, text.ToString());
            m_changed = false;
        }

        public void Dispose()
        {
            if (m_changed)
            {
                vSave();
            }
        }

        private Section FindSection(string name)
        {
            return m_sections.FirstOrDefault(s => SameName(s.Name, name));
        }

        private Section AddSection(string name)
        {
            var section = new Section { Name = name };
            m_sections.Add(section);
            return section;
        }

        private static Entry FindEntry(Section section, string key)
        {
            return section.Entries.FirstOrDefault(e => SameName(e.Key, key));
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

// Stand-in of the maker's localization library: texts come from a .localize file, one Key=Text a line.
using System;
using System.Collections.Generic;
using System.IO;

namespace LocalizationClr
{
    public interface ILocalizationWrapper
    {
        string Localize(string key);
    }

    /// <summary>
    /// Reads the whole file once. A key the file lacks is returned as it is.
    /// </summary>
    public class LocalizationWrapper : ILocalizationWrapper
    {
        private readonly Dictionary<string, string> m_texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public LocalizationWrapper(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (separator > 0 && !line.StartsWith(";"))
                {
                    m_texts[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Replace("\\n", Environment.NewLine);
                }
            }
        }

        public string Localize(string key)
        {
            string text;
            return m_texts.TryGetValue(key, out text) ? text : key;
        }
    }
}

// Stand-in of the maker's library ClrLib: file system calls, paths and files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace ClrLib
{
    public interface IFileSystem
    {
        string GetApplicationExecutablePath();
        string[] GetFiles(string folder);
        void Copy(string source, string destination, bool overwrite);
        void SaveXmlDocument(string path, XmlDocument document);
    }

    public class FileSystem : IFileSystem
    {
        public string GetApplicationExecutablePath()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location;
        }

        /// <summary>
        /// The files directly in the folder, not those of its subfolders.
        /// </summary>
        public string[] GetFiles(string folder)
        {
            return Directory.GetFiles(folder);
        }

        public void Copy(string source, string destination, bool overwrite)
        {
            File.Copy(source, destination, overwrite);
        }

        public void SaveXmlDocument(string path, XmlDocument document)
        {
            document.Save(path);
        }
    }

    /// <summary>
    /// Path texts; both '\' and '/' separate folders.
    /// </summary>
    public static class Str
    {
        private static readonly char[] Separators = { '\\', '/' };

        public static string sFilenameFromPath(string path)
        {
            return path.Substring(path.LastIndexOfAny(Separators) + 1);
        }

        public static string sStripFilenameFromPath(string path)
        {
            int separator = path.LastIndexOfAny(Separators);
            return separator < 0 ? "" : path.Substring(0, separator);
        }

        public static string sParentPath(string path)
        {
            return sStripFilenameFromPath(path.TrimEnd(Separators));
        }

        /// <summary>
        /// A longer text keeps its start and end around "...", so it is max characters long.
        /// </summary>
        public static string sShortenText(string text, int max)
        {
            if (text == null || text.Length <= max)
            {
                return text;
            }
            int head = (max - 3) / 2;
            return text.Substring(0, head) + "..." + text.Substring(text.Length - (max - 3 - head));
        }
    }

    public static class FileUtil
    {
        /// <summary>
        /// The files in folder that match pattern and are not listed in excluded, ordered by name.
        /// </summary>
        public static List<string> GetFiles(string folder, string pattern, List<string> excluded)
        {
            return Directory.GetFiles(folder, pattern)
                .Where(file => !excluded.Contains(file))
                .OrderBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}

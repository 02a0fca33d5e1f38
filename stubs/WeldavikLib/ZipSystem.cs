// Stand-in of the maker's library ClrLib: zip archives, on System.IO.Compression.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ClrLib
{
    /// <summary>
    /// vLoad only stores the archive path that vExtract later opens, and vAddFile gathers paths
    /// that vCompress writes flat into a fresh archive, reporting whole-number percentages to the
    /// progress sink.
    /// </summary>
    public interface IWeldavikProgress
    {
        int Value { set; }
    }

    public interface IZipSystem
    {
        void vLoad(string zipPath);
        void vExtract(string folder);
        void vAddFile(string path);
        void vCompress(IWeldavikProgress progress, string zipPath);
    }

    public class ZipSystem : IZipSystem
    {
        private string m_zipPath;
        private readonly List<string> m_files = new List<string>();

        public void vLoad(string zipPath)
        {
            m_zipPath = zipPath;
        }

        /// <summary>
        /// Unpacks the loaded zip into folder; entries keep their subfolders and times.
        /// </summary>
        public void vExtract(string folder)
        {
            using (ZipArchive archive = ZipFile.OpenRead(m_zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.Combine(folder, entry.FullName.Replace('\\', '/'));
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }

        public void vAddFile(string path)
        {
            m_files.Add(path);
        }

        /// <summary>
        /// Writes the added files, without their folders, into a new zip; progress goes from 0 to 100.
        /// </summary>
        public void vCompress(IWeldavikProgress progress, string zipPath)
        {
            progress.Value = 0;
            File.Delete(zipPath);
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (int i = 0; i < m_files.Count; i++)
                {
                    archive.CreateEntryFromFile(m_files[i], Str.sFilenameFromPath(m_files[i]));
                    progress.Value = (i + 1) * 100 / m_files.Count;
                }
            }
            progress.Value = 100;
        }
    }
}

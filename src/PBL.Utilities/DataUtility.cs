/*
 * Writes export output to disk. One SaveFile overload writes a single UTF-8 text file after
 * creating its folder. The other builds a zip from a dictionary of text entries (UTF-8 encoded)
 * and then a dictionary of binary entries, treating a null dictionary as empty.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PBL.Utilities
{
    /// <summary>Writes the export files: a text file, or a zip of named text and binary files.</summary>
    public static class DataUtility
    {
        public static void SaveFile(string fileName, string directory, string content)
        {
            Directory.CreateDirectory(directory);
            // Encoding.UTF8 makes WriteAllText begin the file with a byte-order mark, and an
            // existing file of that name is overwritten.
            File.WriteAllText(Path.Combine(directory, fileName), content, Encoding.UTF8);
        }

        public static void SaveFile(string zipPath, Dictionary<string, string> textFiles, Dictionary<string, byte[]> binaryFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            // File.Create truncates any existing zip. Disposing the archive writes its directory
            // and closes the file, so the zip is complete only after this block.
            using (var zip = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create))
            {
                foreach (var file in textFiles ?? new Dictionary<string, string>())
                {
                    Write(zip, file.Key, Encoding.UTF8.GetBytes(file.Value));
                }
                foreach (var file in binaryFiles ?? new Dictionary<string, byte[]>())
                {
                    Write(zip, file.Key, file.Value);
                }
            }
        }

        private static void Write(ZipArchive zip, string name, byte[] content)
        {
            using (var stream = zip.CreateEntry(name).Open())
            {
                stream.Write(content, 0, content.Length);
            }
        }

        /// <summary>The CSV with a first line saying that it is Unicode, when asked.</summary>
        public static string AddUnicodeDisclaimer(this StringBuilder csv, bool isApplyUnicode)
        {
            // The marker line ends with Environment.NewLine, so its line ending depends on the
            // platform.
            return isApplyUnicode ? "Unicode (UTF-8)" + System.Environment.NewLine + csv : csv.ToString();
        }
    }
}

using System;
using System.IO;
using System.Text;

namespace ZalveZo
{
    /// <summary>Writes a file through a temporary copy, so a crash mid-write never leaves a half-written file behind.</summary>
    public static class SafeFile
    {
        public static void Write(string path, Action<Stream> write)
        {
            // The temp file sits beside the target. A leftover from a crash is overwritten by the
            // next File.Create.
            string temp = path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(temp))
            {
                write(stream);
            }

            // File.Replace needs an existing target, so a first write moves instead.
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
                return;
            }
            File.Move(temp, path);
        }

        /// <summary>Writes <paramref name="text"/> as UTF-8 without a byte order mark.</summary>
        public static void WriteText(string path, string text)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            Write(path, s => s.Write(bytes, 0, bytes.Length));
        }
    }
}

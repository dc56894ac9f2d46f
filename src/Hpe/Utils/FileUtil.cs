using System.IO;
using System.Text;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// File reads that share the file with writers: the file is opened with read, write and
    /// delete sharing, so a file another process (e.g. the emulator) holds open can still be read,
    /// and the reader never blocks that process.
    /// </summary>
    public static class FileUtil
    {
        /// <summary>
        /// Reads the whole file as bytes without locking it.
        /// </summary>
        public static byte[] ReadAllBytesWithoutLocking(string path)
        {
            using var stream = OpenWithoutLocking(path);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        /// <summary>
        /// Reads the whole file as text without locking it; the encoding is detected from a byte
        /// order mark, UTF-8 otherwise.
        /// </summary>
        public static string ReadAllTextWithoutLocking(string path)
        {
            using var stream = OpenWithoutLocking(path);
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }

        private static FileStream OpenWithoutLocking(string path) =>
            new FileStream(
                Require.NotEmpty(path),
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
    }
}

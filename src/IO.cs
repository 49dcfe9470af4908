/*
 * Serialises numbers, strings and arrays to binary streams, gzips byte arrays, and wraps file line
 * counting and the WinForms open and save dialogs. Reader and Writer share one layout, so anything
 * written must be read back with the matching methods in the same order. The dialog helpers return
 * an empty string on cancel instead of null.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace BrivoZo
{
    /// <summary>
    /// Reads what Writer writes: little-endian numbers, length-prefixed strings, and arrays as an
    /// int count followed by the items.
    /// </summary>
    public static class Reader
    {
        public static int ReadInt(BinaryReader reader) => reader.ReadInt32();
        public static uint ReadUInt(BinaryReader reader) => reader.ReadUInt32();
        public static bool ReadBool(BinaryReader reader) => reader.ReadBoolean();
        public static double ReadDouble(BinaryReader reader) => reader.ReadDouble();
        /// <summary>
        /// BinaryReader strings carry a 7-bit encoded length prefix followed by UTF-8 bytes,
        /// matching BinaryWriter.Write(string).
        /// </summary>
        public static string ReadString(BinaryReader reader) => reader.ReadString();

        public static int[] ReadIntArray(BinaryReader reader)
        {
            // The count comes first. A count of 0 gives an empty array, and a negative count makes
            // the array creation throw OverflowException.
            var array = new int[reader.ReadInt32()];
            for (var i = 0; i < array.Length; i++) array[i] = reader.ReadInt32();
            return array;
        }

        public static uint[] ReadUIntArray(BinaryReader reader)
        {
            var array = new uint[reader.ReadInt32()];
            for (var i = 0; i < array.Length; i++) array[i] = reader.ReadUInt32();
            return array;
        }

        public static bool[] ReadBoolArray(BinaryReader reader)
        {
            var array = new bool[reader.ReadInt32()];
            for (var i = 0; i < array.Length; i++) array[i] = reader.ReadBoolean();
            return array;
        }
    }

    /// <summary>
    /// Writes in the layout Reader reads.
    /// </summary>
    public static class Writer
    {
        public static void Write(BinaryWriter writer, int value) => writer.Write(value);
        public static void Write(BinaryWriter writer, uint value) => writer.Write(value);
        public static void Write(BinaryWriter writer, bool value) => writer.Write(value);
        public static void Write(BinaryWriter writer, double value) => writer.Write(value);
        public static void Write(BinaryWriter writer, string value) => writer.Write(value);

        public static void Write(BinaryWriter writer, int[] array)
        {
            // A null array throws on Length, so nothing is written for it and no null marker
            // exists for Reader to read.
            writer.Write(array.Length);
            foreach (var item in array) writer.Write(item);
        }

        public static void Write(BinaryWriter writer, uint[] array)
        {
            writer.Write(array.Length);
            foreach (var item in array) writer.Write(item);
        }

        public static void Write(BinaryWriter writer, bool[] array)
        {
            writer.Write(array.Length);
            foreach (var item in array) writer.Write(item);
        }
    }

    /// <summary>
    /// GZip compression of byte arrays.
    /// </summary>
    public static class Compression
    {
        public static byte[] Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray, because disposing flushes the
                // final block and footer.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                // Disposing the GZipStream has already closed output, and ToArray still works on a
                // closed MemoryStream.
                return output.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            // Input that is not gzip data makes the copy below throw InvalidDataException.
            using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }
    }

    public static class Files
    {
        public static long CountLines(string path)
        {
            // Lines are read lazily and counted as a long. An empty file gives 0, and a last line
            // without a newline still counts.
            return File.ReadLines(path).LongCount();
        }

        /// <summary>
        /// Filter takes the dialog form ("Text files (*.txt)|*.txt"). Returns "" when cancelled.
        /// </summary>
        public static string OpenFileDialog(string folder, string filter, string title)
        {
            // CheckFileExists keeps the dialog open until an existing file is chosen.
            using (var dialog = new OpenFileDialog { InitialDirectory = folder, Filter = filter, Title = title, CheckFileExists = true })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : "";
            }
        }

        public static string SaveFileDialog(string folder, string filter, string title)
        {
            using (var dialog = new SaveFileDialog { InitialDirectory = folder, Filter = filter, Title = title })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : "";
            }
        }
    }
}

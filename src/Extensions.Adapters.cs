namespace BrivoZo
{
    static public partial class Extensions
    {
        /// <summary>
        /// For classes with a string Path property (Data and its documents, Database, Sound), where
        /// `Path.GetFileName(path)` binds to the property: the file name of path, as
        /// System.IO.Path.GetFileName. The property's own value is not used.
        /// </summary>
        public static string GetFileName(this string _, string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        /// <summary>
        /// The colour as 0xAABBGGRR, the layout of the project's uint colours (Ink, Tint).
        /// </summary>
        public static uint ToUInt(this System.Drawing.Color color)
        {
            return Sprockets.Color.SwapRedBlue((uint)color.ToArgb());
        }

        /// <summary>
        /// Lets a dictionary's pairs be taken apart in a foreach, as in `foreach (var (n, t) in program)`.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}

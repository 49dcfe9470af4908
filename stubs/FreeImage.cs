// Stand-in for the FreeImage .NET wrapper (FreeImageAPI, FreeImageNET.dll), which no package
// registry serves. It declares only the members this project calls, with the wrapper's names,
// over the native FreeImage library (Debian's libfreeimage3, libfreeimage.so.3), which does the
// real work. The native library initialises itself when it is loaded.

using System;
using System.Runtime.InteropServices;

namespace FreeImageAPI
{
    /// <summary>
    /// Handle of a native FreeImage bitmap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FIBITMAP
    {
        private IntPtr data;

        public bool IsNull => data == IntPtr.Zero;
    }

    public enum FREE_IMAGE_FORMAT
    {
        FIF_UNKNOWN = -1,
        FIF_BMP = 0,
        FIF_JPEG = 2,
        FIF_PNG = 13,
        FIF_TARGA = 17,
        FIF_GIF = 25,
    }

    [Flags]
    public enum FREE_IMAGE_LOAD_FLAGS
    {
        DEFAULT = 0,
    }

    [Flags]
    public enum FREE_IMAGE_SAVE_FLAGS
    {
        DEFAULT = 0,
        JPEG_QUALITYNORMAL = 0x0200,
    }

    public enum FREE_IMAGE_FILTER
    {
        FILTER_BOX = 0,
        FILTER_BICUBIC = 1,
        FILTER_BILINEAR = 2,
        FILTER_BSPLINE = 3,
        FILTER_CATMULLROM = 4,
        FILTER_LANCZOS3 = 5,
    }

    public enum FREE_IMAGE_QUANTIZE
    {
        FIQ_WUQUANT = 0,
        FIQ_NNQUANT = 1,
    }

    /// <summary>
    /// Scan lines are stored bottom-up; a 32-bit pixel is stored as the bytes blue, green, red,
    /// alpha.
    /// </summary>
    public static class FreeImage
    {
        private const string LIB = "libfreeimage.so.3";

        [DllImport(LIB, EntryPoint = "FreeImage_Allocate")]
        public static extern FIBITMAP Allocate(int width, int height, int bpp, uint red_mask, uint green_mask, uint blue_mask);

        public static FIBITMAP Allocate(int width, int height, int bpp) => Allocate(width, height, bpp, 0, 0, 0);

        [DllImport(LIB, EntryPoint = "FreeImage_Unload")]
        public static extern void Unload(FIBITMAP dib);

        [DllImport(LIB, EntryPoint = "FreeImage_GetBits")]
        public static extern IntPtr GetBits(FIBITMAP dib);

        [DllImport(LIB, EntryPoint = "FreeImage_GetWidth")]
        public static extern uint GetWidth(FIBITMAP dib);

        [DllImport(LIB, EntryPoint = "FreeImage_GetHeight")]
        public static extern uint GetHeight(FIBITMAP dib);

        [DllImport(LIB, EntryPoint = "FreeImage_GetFileType")]
        public static extern FREE_IMAGE_FORMAT GetFileType(string filename, int size);

        [DllImport(LIB, EntryPoint = "FreeImage_GetFIFFromFilename")]
        public static extern FREE_IMAGE_FORMAT GetFIFFromFilename(string filename);

        [DllImport(LIB, EntryPoint = "FreeImage_Load")]
        public static extern FIBITMAP Load(FREE_IMAGE_FORMAT fif, string filename, FREE_IMAGE_LOAD_FLAGS flags);

        [DllImport(LIB, EntryPoint = "FreeImage_Save")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool Save(FREE_IMAGE_FORMAT fif, FIBITMAP dib, string filename, FREE_IMAGE_SAVE_FLAGS flags);

        [DllImport(LIB, EntryPoint = "FreeImage_ConvertTo24Bits")]
        public static extern FIBITMAP ConvertTo24Bits(FIBITMAP dib);

        [DllImport(LIB, EntryPoint = "FreeImage_ConvertTo32Bits")]
        public static extern FIBITMAP ConvertTo32Bits(FIBITMAP dib);

        /// <summary>
        /// Reduces a 24-bit bitmap to 8-bit palettised.
        /// </summary>
        [DllImport(LIB, EntryPoint = "FreeImage_ColorQuantize")]
        public static extern FIBITMAP ColorQuantize(FIBITMAP dib, FREE_IMAGE_QUANTIZE quantize);

        [DllImport(LIB, EntryPoint = "FreeImage_Rescale")]
        public static extern FIBITMAP Rescale(FIBITMAP dib, int dst_width, int dst_height, FREE_IMAGE_FILTER filter);
    }
}

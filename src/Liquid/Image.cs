/*
 * Holds a 32-bit pixel image as a row-major uint array inside a GLTexture, where pixel (x, y) is
 * at index y * Width + x. On top of that array it offers pixel editing, scrolling and rolling of
 * rectangles, rescaling, file and Base64 input and output, and lookup of named rectangles from a
 * sprite-sheet XML file. The editing methods set isModified and clear isRefreshed. SwapBuffers or
 * Sync later push the array to the texture with glTexture.Update and set isRefreshed again. Each
 * constructor overload starts with the parameterless Constructor, which resets all state and
 * registers the imageRescaled and imageResized events that Rescale and Resize broadcast.
 */
using System.Text;
using System.Xml;
using OpenTK.Graphics.OpenGL;
using FreeImageAPI;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;
using BrivoZo.Exec;

namespace BrivoZo.Liquid;

/// <summary>
/// A Document whose content is a single GLTexture; most public properties read straight through
/// glTexture, so they must not be used while it is null.
/// </summary>
public class Image : Document {
  /// <summary>
  /// Upper bound for both dimensions, copied from ResourceManager when constructed and used by
  /// every size check in this class.
  /// </summary>
  protected int maxTextureSize;
  protected GLTexture glTexture;
  /// <summary>
  /// Scroll offsets stored by Shift, already reduced modulo Width and Height; nothing else in this
  /// class reads or changes them.
  /// </summary>
  protected int scx;
  protected int scy;
  /// <summary>
  /// When true, SwapBuffers clears the pixels after uploading them, and Sync skips its upload.
  /// </summary>
  protected bool doubleBuffered;
  /// <summary>
  /// False means Data has changed since the last glTexture.Update; SwapBuffers and Sync use it to
  /// avoid redundant uploads.
  /// </summary>
  protected bool isRefreshed;
  /// <summary>
  /// Named rectangles from LoadSheet, keyed by lower-case name, so lookups must lower-case the name
  /// too.
  /// </summary>
  protected Dictionary<string, SubTexture> subTextures;

  public int MaxTextureSize { get => maxTextureSize; }
  public GLTexture GLTexture { get => glTexture; }
  public int Width { get => glTexture.Width; }
  public int Height { get => glTexture.Height; }
  public int Size { get => glTexture.Size; }
  public uint[] Data { get => glTexture.Data; }
  public TextureWrapMode TextureWrapMode { get => glTexture.TextureWrapMode; }
  public bool LinearFilter { get => glTexture.LinearFilter; }
  public int SCX { get => scx; }
  public int SCY { get => scy; }
  public bool DoubleBuffered { get => doubleBuffered; }
  public bool IsRefreshed {
    get => isRefreshed;
    set => isRefreshed = value;
  }

  public Image(Sandbox sandbox, int id) : base(sandbox, id) { }

  public override string Inspect() {
    return $"Image (Resolution: {Width}x{Height})";
  }

  public override string[] ToStream() {
    return [ path ?? "" ];
  }

  /// <summary>
  /// Base setup shared by every overload: resets fields to an empty, single-buffered image with no
  /// texture and registers the two events raised by Rescale and Resize.
  /// </summary>
  public void Constructor() {
    base.Constructor();
    dataType = DataType.Image;
    fileFilter = process.FileManager.GetImageFileFilter();
    path = "";
    maxTextureSize = ResourceManager.MaxTextureSize;
    glTexture = null;
    scx = 0;
    scy = 0;
    doubleBuffered = false;
    isRefreshed = false;
    subTextures = [ ];
    RegisterEvent("imageRescaled");
    RegisterEvent("imageResized");
  }

  /// <summary>
  /// Both dimensions must be within 1..maxTextureSize; otherwise IllegalQuantity is raised and
  /// glTexture stays null.
  /// </summary>
  public void Constructor(int width, int height) {
    Constructor();
    if (width < 1 || width > maxTextureSize
        || height < 1 || height > maxTextureSize) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    glTexture = new GLTexture(width, height);
  }

  public void Constructor(int width, int height, uint[] data) {
    Constructor();
    if (width < 1 || width > maxTextureSize
        || height < 1 || height > maxTextureSize) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    glTexture = new GLTexture(width, height, data);
  }

  /// <summary>
  /// If the file is missing or fails to load, an error is raised and glTexture is left null.
  /// </summary>
  public void Constructor(string path) {
    Constructor();
    loadFile(path);
  }

  public void Constructor(string path, int size) {
    // Stops early when loading failed, because Rescale reads Width and Height through glTexture.
    Constructor(path);
    if (process.IsErrorRaised) return;
    Rescale(size, true);
  }

  public void Constructor(string path, int width, int height) {
    Constructor(path);
    if (process.IsErrorRaised) return;
    Rescale(width, height);
  }

  /// <summary>
  /// Deep copy: the pixel array is cloned, so edits to either image do not affect the other; wrap
  /// mode, filter and path are carried over.
  /// </summary>
  public void Constructor(Image image) {
    Constructor();
    int width = image.Width;
    int height = image.Height;
    uint[] data = (uint[])image.Data.Clone();
    TextureWrapMode textureWrapMode = image.TextureWrapMode;
    bool linearFilter = image.LinearFilter;
    glTexture = new GLTexture(width, height, data, textureWrapMode, linearFilter);
    path = image.Path;
  }

  public void Constructor(Image image, int size) {
    Constructor(image);
    // Fits the copy into a size by size square, padding it as Rescale(size, pad) does.
    Rescale(size, true);
  }

  public void Constructor(Image image, int width, int height) {
    Constructor(image);
    Rescale(width, height);
  }

  /// <summary>
  /// Reads the string written by Serialize; the reader is opened with leaveOpen true so the
  /// caller's stream stays usable after disposal.
  /// </summary>
  public override void Deserialize(Stream stream) {
    using BinaryReader reader =
        new(stream, System.Text.Encoding.Default, true);
    string s = Reader.ReadString(reader);
    CastFromBase64(s, true);
  }

  public override void Serialize(Stream stream) {
    using BinaryWriter writer =
        new(stream, System.Text.Encoding.Default, true);
    // Always the compressed form, which Deserialize undoes with CastFromBase64(s, true).
    string s = CastToBase64(true);
    Writer.Write(writer, s);
  }

  /// <summary>
  /// Replaces any texture with a fresh 256 by 256 one filled with a fixed colour, marked as
  /// modified and not yet uploaded.
  /// </summary>
  private void init() {
    glTexture?.Free();
    glTexture = null;
    glTexture = new GLTexture(256, 256);
    doubleBuffered = false;
    subTextures = [ ];
    Extensions.Fill(Data, Color.Negative(Color.Plasma));
    isModified = true;
    isRefreshed = false;
  }

  protected override void create() {
    initFileStructure();
    init();
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Creates the file on disk at once by saving the freshly initialised 256 by 256 image.
  /// </summary>
  protected override void createFile(string path) {
    initFileStructure(path);
    init();
    saveFile();
  }

  protected override void loadFile(string path) {
    // FindMedia returns an empty string when nothing matches, which becomes FileNotFound with only
    // the file name in the message.
    string fn = process.FileManager.FindMedia(path);
    if (fn == "") {
      RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
      return;
    }
    initFileStructure(fn);
    // The old texture is freed before loading, so after a load failure glTexture is null.
    glTexture?.Free();
    glTexture = null;
    // Loads from this.path, as set up by initFileStructure, not from the parameter.
    glTexture = ResourceManager.LoadImage(this.path);
    if (glTexture == null) {
      RaiseError(ErrorCode.Denied);
      return;
    }
    doubleBuffered = false;
    isModified = false;
    // Freshly loaded pixels count as unmodified and already in sync with the texture.
    isRefreshed = true;
  }

  protected override void saveFile() {
    FREE_IMAGE_FORMAT freeImageFormat = FREE_IMAGE_FORMAT.FIF_UNKNOWN;
    FREE_IMAGE_SAVE_FLAGS flags = 0;
    // The format comes only from the extension, compared case-insensitively; for example
    // "Photo.JPEG" saves as JPEG with normal quality, and ".tiff" raises BadFileFormat without
    // writing.
    switch (System.IO.Path.GetExtension(path).ToLower()) {
      case ".bmp":
        freeImageFormat = FREE_IMAGE_FORMAT.FIF_BMP;
        break;
      case ".gif":
        freeImageFormat = FREE_IMAGE_FORMAT.FIF_GIF;
        break;
      case ".jpg":
      case ".jpeg":
        freeImageFormat = FREE_IMAGE_FORMAT.FIF_JPEG;
        flags = FREE_IMAGE_SAVE_FLAGS.JPEG_QUALITYNORMAL;
        break;
      case ".png":
        freeImageFormat = FREE_IMAGE_FORMAT.FIF_PNG;
        break;
      case ".tga":
        freeImageFormat = FREE_IMAGE_FORMAT.FIF_TARGA;
        break;
      default:
        RaiseError(ErrorCode.BadFileFormat);
        return;
    }
    if (!ResourceManager.SaveImage(freeImageFormat, flags, path, Width,
        Height, Data)) {
      RaiseError(ErrorCode.Denied);
      return;
    }
    // Only a successful write clears isModified and announces dataSaved.
    isModified = false;
    BroadcastEvent("dataSaved");
  }

  public Color.RGBA[] CastToRGBA() {
    Color.RGBA[] a = new Color.RGBA[Size];
    for (int i = 0; i < Size; i++) a[i].UInt = Data[i];
    return a;
  }

  /// <summary>
  /// Layout is 4 bytes of width, 4 bytes of height, then 4 bytes per pixel, all in BitConverter's
  /// host byte order; a 2 by 2 image gives 8 + 16 = 24 bytes before optional compression.
  /// </summary>
  public string CastToBase64(bool compressed = false) {
    byte[] e = new byte[Data.Length * 4 + 8];
    int j = 0;

    byte[] temp = BitConverter.GetBytes(Width);
    temp.CopyTo(e, j);
    j += 4;

    temp = BitConverter.GetBytes(Height);
    temp.CopyTo(e, j);
    j += 4;

    foreach (uint u in Data) {
      temp = BitConverter.GetBytes(u);
      e[j] = temp[0];
      e[j + 1] = temp[1];
      e[j + 2] = temp[2];
      e[j + 3] = temp[3];
      j += 4;
    }
    if (!compressed) {
      return Convert.ToBase64String(e);
    }
    return Convert.ToBase64String(Compression.Compress(e));
  }

  /// <summary>
  /// compressed must match the flag used by CastToBase64, since the compressed and uncompressed
  /// strings are not interchangeable.
  /// </summary>
  public void CastFromBase64(string s, bool compressed = false) {
    byte[] e;
    if (!compressed) {
      e = Convert.FromBase64String(s);
    } else {
      e = Compression.Decompress(Convert.FromBase64String(s));
    }
    // Needs at least the 8-byte width and height header before anything can be read.
    if (e == null || e.Length < 8) {
      RaiseError(ErrorCode.BadFileFormat);
      return;
    }
    int j = 0;
    int width = BitConverter.ToInt32(e, j);
    j += 4;
    int height = BitConverter.ToInt32(e, j);
    j += 4;
    if (width < 1 || width > maxTextureSize
        || height < 1 || height > maxTextureSize) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    // Computed in long so that width * height * 4 cannot overflow int; trailing extra bytes are
    // accepted and ignored.
    if ((long)e.Length - 8 < (long)width * height * 4) {
      RaiseError(ErrorCode.BadFileFormat);
      return;
    }
    // Resize gives Data exactly width * height entries, so the copy loop below reads that many
    // pixels.
    Resize(width, height);
    int k = Data.Length;
    for (int i = 0; i < k; i++) {
      uint z = BitConverter.ToUInt32(e, j);
      Data[i] = z;
      j += 4;
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Rotates each column of the inclusive rectangle down by count rows, wrapping the bottom rows to
  /// the top; count is reduced modulo the rectangle height, so 7 on 5 rows acts as 2.
  /// </summary>
  protected void rollDown(int x1, int y1, int x2, int y2, int count = 1) {
    count %= y2 - y1 + 1;
    uint[] a = new uint[count];
    for (int x = x1; x <= x2; x++) {
      int p1 = (y2 - count) * Width + x;
      int p2 = y2 * Width + x;
      int q = p2;
      // Saves the bottom count pixels from the bottom up; for column values A B C D E and count 2
      // this gives a = [E, D].
      for (int j = 0; j < count; j++) {
        a[j] = Data[q];
        q -= Width;
      }
      for (int y = y2; y >= y1 + count; y--) {
        Data[p2] = Data[p1];
        p1 -= Width;
        p2 -= Width;
      }
      // p2 now sits just above the shifted block, so writing a upward yields D E A B C, the
      // original order.
      for (int j = 0; j < count; j++) {
        Data[p2] = a[j];
        p2 -= Width;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Same rotation as rollDown, but along each row: the leftmost count pixels move to the right end
  /// in their original order.
  /// </summary>
  protected void rollLeft(int x1, int y1, int x2, int y2, int count = 1) {
    count %= x2 - x1 + 1;
    uint[] a = new uint[count];
    for (int y = y1; y <= y2; y++) {
      int p1 = y * Width + x1 + count;
      int p2 = y * Width + x1;
      int q = p2;
      for (int j = 0; j < count; j++) {
        a[j] = Data[q];
        q++;
      }
      for (int x = x1; x <= x2 - count; x++) {
        Data[p2] = Data[p1];
        p1++;
        p2++;
      }
      for (int j = 0; j < count; j++) {
        Data[p2] = a[j];
        p2++;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Mirror of rollLeft: the rightmost count pixels, saved right to left, are written back from the
  /// left edge leftward.
  /// </summary>
  protected void rollRight(int x1, int y1, int x2, int y2, int count = 1) {
    count %= x2 - x1 + 1;
    uint[] a = new uint[count];
    for (int y = y1; y <= y2; y++) {
      int p1 = y * Width + x2 - count;
      int p2 = y * Width + x2;
      int q = p2;
      for (int j = 0; j < count; j++) {
        a[j] = Data[q];
        q--;
      }
      for (int x = x2; x >= x1 + count; x--) {
        Data[p2] = Data[p1];
        p1--;
        p2--;
      }
      for (int j = 0; j < count; j++) {
        Data[p2] = a[j];
        p2--;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Rotates each column up: for A B C D E and count 2 the result is C D E A B.
  /// </summary>
  protected void rollUp(int x1, int y1, int x2, int y2, int count = 1) {
    count %= y2 - y1 + 1;
    uint[] a = new uint[count];
    for (int x = x1; x <= x2; x++) {
      int p1 = (y1 + count) * Width + x;
      int p2 = y1 * Width + x;
      int q = p2;
      for (int j = 0; j < count; j++) {
        a[j] = Data[q];
        q += Width;
      }
      for (int y = y1 + count; y <= y2; y++) {
        Data[p2] = Data[p1];
        p1 += Width;
        p2 += Width;
      }
      for (int j = 0; j < count; j++) {
        Data[p2] = a[j];
        p2 += Width;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Unlike the roll methods, count is clamped to the rectangle height rather than wrapped, and
  /// vacated pixels become 0, so a count at least as large as the height clears the rectangle.
  /// </summary>
  protected void scrollDown(int x1, int y1, int x2, int y2, int count = 1) {
    count = Math.Min(count, y2 - y1 + 1);
    for (int x = x1; x <= x2; x++) {
      int p1 = (y2 - count) * Width + x;
      int p2 = y2 * Width + x;
      for (int y = y2; y >= y1 + count; y--) {
        Data[p2] = Data[p1];
        p1 -= Width;
        p2 -= Width;
      }
      for (int j = 0; j < count; j++) {
        Data[p2] = 0;
        p2 -= Width;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Shifts each row left by count and zero-fills the right end; for A B C D E and count 2 the
  /// result is C D E 0 0.
  /// </summary>
  protected void scrollLeft(int x1, int y1, int x2, int y2, int count = 1) {
    count = Math.Min(count, x2 - x1 + 1);
    for (int y = y1; y <= y2; y++) {
      int p1 = y * Width + x1 + count;
      int p2 = y * Width + x1;
      for (int x = x1; x <= x2 - count; x++) {
        Data[p2] = Data[p1];
        p1++;
        p2++;
      }
      for (int j = 0; j < count; j++) {
        Data[p2] = 0;
        p2++;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  protected void scrollRight(int x1, int y1, int x2, int y2, int count = 1) {
    count = Math.Min(count, x2 - x1 + 1);
    for (int y = y1; y <= y2; y++) {
      int p1 = y * Width + x2 - count;
      int p2 = y * Width + x2;
      for (int x = x2; x >= x1 + count; x--) {
        Data[p2] = Data[p1];
        p1--;
        p2--;
      }
      for (int j = 0; j < count; j++) {
        Data[p2] = 0;
        p2--;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Shifts each column up by count and zero-fills the bottom count rows of the rectangle.
  /// </summary>
  protected void scrollUp(int x1, int y1, int x2, int y2, int count = 1) {
    count = Math.Min(count, y2 - y1 + 1);
    for (int x = x1; x <= x2; x++) {          // For each column.
      int p1 = (y1 + count) * Width + x;
      int p2 = y1 * Width + x;
      for (int y = y1 + count; y <= y2; y++) {   // For each row.
        Data[p2] = Data[p1];
        p1 += Width;
        p2 += Width;
      }
      for (int j = 0; j < count; j++) {
        Data[p2] = 0;
        p2 += Width;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  public virtual void Clear(uint ink = 0) {
    Extensions.Fill(Data, ink);
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Uploads any pending changes before switching, passing false so the current pixels are not
  /// cleared.
  /// </summary>
  public void DoubleBuffer() {
    doubleBuffered = true;
    SwapBuffers(false);
  }

  /// <summary>
  /// No range check and no change of flags; index must be within 0..Size-1.
  /// </summary>
  public uint FastPeek(int index) {
    return Data[index];
  }

  /// <summary>
  /// Skips the range check of Poke but still marks the image changed, so the next sync uploads it.
  /// </summary>
  public void FastPoke(int index, uint color) {
    Data[index] = color;
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Swaps each row with its mirror row; with an odd height the middle row stays in place.
  /// </summary>
  public void Flip() {
    for (int y = 0; y < Height / 2; y++) {
      int p1 = y * Width;
      int p2 = (Height - 1 - y) * Width;
      for (int x = 0; x < Width; x++) {
        uint i = Data[p1];
        Data[p1] = Data[p2];
        Data[p2] = i;
        p1++;
        p2++;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Returns a copy, so changing the result does not affect the image.
  /// </summary>
  public uint[] GetData() {
    return (uint[])Data.Clone();
  }

  public uint Peek(int index) {
    if (index < 0 || index >= Size) {
      RaiseError(ErrorCode.IllegalQuantity);
      return 0;
    }
    return Data[index];
  }

  public void Poke(int index, uint color) {
    if (index < 0 || index >= Size) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    Data[index] = color;
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Only pixels exactly equal to color change, keeping their low 24 bits; with alpha 0x80,
  /// 0xFF112233 becomes 0x80112233.
  /// </summary>
  public void ReplaceAlpha(uint color, byte alpha) {
    if (alpha < 0 || alpha > 255) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    uint a = (uint)alpha << 24;
    for (int i = 0; i < Size; i++) {
      uint ink = Data[i];
      if (ink == color) {
        Data[i] = (ink & 0x00FFFFFF) | a;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  public void ReplaceColor(uint oldColor, uint newColor) {
    for (int i = 0; i < Size; i++) {
      if (Data[i] == oldColor) {
        Data[i] = newColor;
      }
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Hook called after Rescale and Resize replace or clear the pixels, before their events are
  /// broadcast.
  /// </summary>
  protected virtual void imageChanged() { }

  /// <summary>
  /// Shrinks the image to fit a size by size square while keeping its aspect ratio, never enlarging
  /// it; with pad it is centred on a zero-filled square.
  /// </summary>
  public void Rescale(int size, bool pad = true) {
    int width = Width;
    int height = Height;
    // For 400 by 200 and size 100: f = 0.25, giving 100 by 50; an image already within size keeps
    // its dimensions and is only padded.
    if (width > size || height > size) {
      if (width > height) {
        double f = (double)size / width;
        width = size;
        height = (int)((double)height * f);
      } else {
        double f = (double)size / height;
        width = (int)((double)width * f);
        height = size;
      }
    }
    Rescale(width, height);
    if (width == size && height == size) return;
    if (pad) {
      GLTexture g = new(size, size);
      Extensions.Fill(g.Data, 0u);
      // Centres the image: for 100 by 50 in a 100 by 100 square, x = 0 and y = 25, so rows 25 to
      // 74 hold the picture.
      int x = (size - width) / 2;
      int y = (size - height) / 2;
      int z = 0;
      for (int j = 0; j < height; j++) {
        int p2 = ((j + y) * size) + x;
        for (int i = 0; i < width; i++) {
          g.Data[p2 + i] = glTexture.Data[z++];
        }
      }

      glTexture.Free();
      glTexture = null;
      glTexture = g;
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Resamples through FreeImage with a box filter into a new texture of exactly width by height,
  /// discarding the old one.
  /// </summary>
  public void Rescale(int width, int height) {
    if (width < 1 || width > maxTextureSize
        || height < 1 || height > maxTextureSize) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    // Equal dimensions are a no-op: no flags change and no event is sent.
    if (Width == width && Height == height) return;
    FIBITMAP bitmap = FreeImage.Allocate(Width, Height, 32);
    int size = Width * Height;
    IntPtr bits = FreeImage.GetBits(bitmap);
    for (int i = 0; i < size; i++) {
      uint v = Data[i];
      uint b = v & 0x000000FF;
      uint g = (v >> 8) & 0x000000FF;
      uint r = (v >> 16) & 0x000000FF;
      uint a = (v >> 24) & 0x000000FF;
      // Swaps the lowest and third bytes of each pixel for FreeImage; the reverse swap after
      // scaling restores Data's layout.
      int temp = (int)r | ((int)g << 8) | ((int)b << 16) | ((int)a << 24);
      System.Runtime.InteropServices.Marshal.WriteInt32(bits, i * 4, temp);
    }

    FIBITMAP scale = FreeImage.Rescale(bitmap, width, height,
        FREE_IMAGE_FILTER.FILTER_BOX);
    size = width * height;
    // Pixels are read back in the same row order they were written, so the image keeps its
    // vertical orientation.
    bits = FreeImage.GetBits(scale);
    uint[] data = new uint[size];
    for (int i = 0; i < size; i++) {
      int temp = System.Runtime.InteropServices.Marshal.ReadInt32(bits, i * 4);
      uint b = (uint)(temp & 0x000000FF);
      uint g = ((uint)temp >> 8) & 0x000000FF;
      uint r = ((uint)temp >> 16) & 0x000000FF;
      uint a = ((uint)temp >> 24) & 0x000000FF;
      data[i] = r | (g << 8) | (b << 16) | (a << 24);
    }
    // Both FreeImage bitmaps are unmanaged and are released here, once the scaled pixels have been
    // copied out.
    FreeImage.Unload(bitmap);
    FreeImage.Unload(scale);

    glTexture.Free();
    glTexture = null;
    glTexture = new(width, height, data);
    isModified = true;
    isRefreshed = false;
    imageChanged();
    BroadcastEvent("imageRescaled");
  }

  /// <summary>
  /// With no texture or different dimensions it allocates a new texture; with the same dimensions
  /// it zeroes the existing pixels instead.
  /// </summary>
  public virtual void Resize(int width, int height) {

    if (glTexture == null) {
      glTexture = new GLTexture(width, height);
    }
    else if (Width != width || Height != height) {
      glTexture.Free();
      glTexture = null;
      glTexture = new GLTexture(width, height);
    }
    else {
      Extensions.Fill(Data, 0u);
    }
    isModified = true;
    isRefreshed = false;
    imageChanged();
    BroadcastEvent("imageResized");
  }

  public void Roll(ScrollDirection scrollDirection, int count = 1) {
    // Count is limited to 0..255 before being wrapped or clamped by the helper.
    if (count < 0 || count > 255) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    Roll(scrollDirection, 0, 0, Width - 1, Height - 1, count);
  }

  /// <summary>
  /// Corners are inclusive and may be given in either order; they are swapped into order after all
  /// range checks pass.
  /// </summary>
  public void Roll(ScrollDirection scrollDirection,
                   int x1, int y1, int x2, int y2, int count = 1) {
    if (x1 < 0 || x1 >= Width || x2 < 0 || x2 >= Width) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    if (y1 < 0 || y1 >= Height || y2 < 0 || y2 >= Height) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    if (count < 0 || count > 255) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    if (x1 > x2) Util.Swap(ref x1, ref x2);
    if (y1 > y2) Util.Swap(ref y1, ref y2);
    switch (scrollDirection) {
      case ScrollDirection.Up:
        rollUp(x1, y1, x2, y2, count);
        break;
      case ScrollDirection.Down:
        rollDown(x1, y1, x2, y2, count);
        break;
      case ScrollDirection.Left:
        rollLeft(x1, y1, x2, y2, count);
        break;
      case ScrollDirection.Right:
        rollRight(x1, y1, x2, y2, count);
        break;
      default:
        RaiseError(ErrorCode.IllegalQuantity);
        break;
    }
  }

  public void Scroll(ScrollDirection scrollDirection, int count = 1) {
    if (count < 0 || count > 255) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    Scroll(scrollDirection, 0, 0, Width - 1, Height - 1, count);
  }

  /// <summary>
  /// Same validation as Roll, but dispatches to the scroll helpers, which zero-fill instead of
  /// wrapping.
  /// </summary>
  public void Scroll(ScrollDirection scrollDirection,
                     int x1, int y1, int x2, int y2, int count = 1) {
    if (x1 < 0 || x1 >= Width || x2 < 0 || x2 >= Width) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    if (y1 < 0 || y1 >= Height || y2 < 0 || y2 >= Height) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    if (count < 0 || count > 255) {
      RaiseError(ErrorCode.IllegalQuantity);
      return;
    }
    if (x1 > x2) Util.Swap(ref x1, ref x2);
    if (y1 > y2) Util.Swap(ref y1, ref y2);
    switch (scrollDirection) {
      case ScrollDirection.Up:
        scrollUp(x1, y1, x2, y2, count);
        break;
      case ScrollDirection.Down:
        scrollDown(x1, y1, x2, y2, count);
        break;
      case ScrollDirection.Left:
        scrollLeft(x1, y1, x2, y2, count);
        break;
      case ScrollDirection.Right:
        scrollRight(x1, y1, x2, y2, count);
        break;
      default:
        RaiseError(ErrorCode.IllegalQuantity);
        break;
    }
  }

  /// <summary>
  /// The new data must have exactly Size entries; it is copied into the existing array rather than
  /// replacing it.
  /// </summary>
  public void SetData(uint[] data) {
    if (data.Length != Data.Length) {
      RaiseError(ErrorCode.Denied);
      return;
    }
    for (int i = 0; i < data.Length; i++) {
      Data[i] = data[i];
    }
    isModified = true;
    isRefreshed = false;
  }

  /// <summary>
  /// Reduces each offset modulo the image dimension; for Width 100, scx = 250 is stored as 50.
  /// </summary>
  public void Shift(int scx, int scy) {
    scx = scx % Width;
    scy = scy % Height;
    this.scx = scx;
    this.scy = scy;
  }

  public void SingleBuffer() {
    doubleBuffered = false;
    SwapBuffers(false);
  }

  public void Smooth(bool linearFilter) {
    glTexture.Smooth(linearFilter);
  }

  /// <summary>
  /// Uploads pending changes, then, in double-buffered mode and when asked, clears the pixels for
  /// the next frame.
  /// </summary>
  public void SwapBuffers(bool clearScreen = true) {
    // Sync with framebuffer before clearing.
    if (!isRefreshed) {
      glTexture.Update();
      isRefreshed = true;
    }
    if (clearScreen && doubleBuffered) Clear();
  }

  /* Sync framebuffer with texture before primitive drawing commands. */
  public void Sync() {
    if (!doubleBuffered && !isRefreshed) {
      glTexture.Update();
      isRefreshed = true;
    }
  }

  public uint Sample(double x, double y) {
    // Coordinates wrap into the texture, so 1.25 samples like 0.25 and -0.25 like 0.75.
    int a = ((int)Math.Floor(x * Width) % Width + Width) % Width;
    int b = ((int)Math.Floor(y * Height) % Height + Height) % Height;
    return Data[b * Width + a];
  }

  /// <summary>
  /// Case-insensitive, matching the lower-case keys stored by LoadSheet.
  /// </summary>
  public bool HasSubTexture(string name) {
    name = name.ToLower();
    return subTextures.ContainsKey(name);
  }

  public SubTexture GetSubTexture(string name) {
    name = name.ToLower();
    if (!subTextures.ContainsKey(name)) {
      RaiseError(ErrorCode.ItemNotFound, name);
      // On a missing name the result is a zeroed rectangle, after ItemNotFound is raised.
      return default;
    }
    return subTextures[name];
  }

  public List<string> GetSubTextureNames() {
    List<string> names = [ ];
    foreach (var KeyValue in subTextures) {
      names.Add(KeyValue.Key);
    }
    return names;
  }

  /// <summary>
  /// A missing attribute reads as 0; a null collection raises Denied and also gives 0.
  /// </summary>
  private int getNamedInt(XmlAttributeCollection attributes, string name) {
    if (attributes == null) {
      RaiseError(ErrorCode.Denied);
      return 0;
    }
    XmlNode node = attributes.GetNamedItem(name);
    if (node == null || node.Value == null) {
      return 0;
    }
    return Util.Int(node.Value);
  }

  /// <summary>
  /// A missing attribute reads as an empty string; a null collection raises Denied.
  /// </summary>
  private string getNamedString(XmlAttributeCollection attributes, string name) {
    if (attributes == null) {
      RaiseError(ErrorCode.Denied);
      return "";
    }
    XmlNode node = attributes.GetNamedItem(name);
    if (node == null || node.Value == null) {
      return "";
    }
    return node.Value;
  }

  /// <summary>
  /// Reads a TextureAtlas XML file, loads the image named by its imagePath attribute into this
  /// image, and rebuilds subTextures from its SubTexture elements.
  /// </summary>
  public void LoadSheet(string path, string stripText = "") {
    string fn = process.FileManager.FindMedia(path);
    if (fn == "") {
      RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
      return;
    }

    XmlDocument xmlDocument = new();
    if (xmlDocument == null) {
      RaiseError(ErrorCode.Denied);
      return;
    }
    // Without a resolver, external resources referenced by the XML are not fetched during Load.
    xmlDocument.XmlResolver = null;
    try {
      xmlDocument.Load(fn);
    } catch {
      RaiseError(ErrorCode.Denied);
      return;
    }
    if (xmlDocument.DocumentElement == null) {
      RaiseError(ErrorCode.Denied);
      return;
    }
    // The root element must be TextureAtlas; anything else raises Denied before any image is
    // loaded.
    XmlNode? xmlNode =
        xmlDocument.DocumentElement.SelectSingleNode("/TextureAtlas");
    if (xmlNode == null) {
      RaiseError(ErrorCode.Denied);
      return;
    }
    XmlAttributeCollection? attributes = xmlNode.Attributes;
    string imagePath = getNamedString(attributes, "imagePath");
    string fn1 = process.FileManager.FindMedia(imagePath);
    if (fn1 == "") {
      RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(imagePath));
      return;
    }
    // Replaces the current pixels and path with the sheet image, which is why the old rectangles
    // are cleared below.
    loadFile(fn1);   // Loads the sheet of images.

    XmlNodeList nodes = xmlNode.SelectNodes("SubTexture");
    if (nodes == null) {
      RaiseError(ErrorCode.Denied);
      return;
    }
    // These subtextures must refer to the sprite sheet we just loaded.
    subTextures.Clear();
    foreach (XmlNode node in nodes) {
      attributes = node.Attributes;
      string name = getNamedString(attributes, "name").ToLower();
      // The suffix test runs on the lower-cased name, so stripText only matches if written in
      // lower case; "Hero.png" with ".png" becomes "hero".
      if (stripText != "" && name.EndsWith(stripText)) {
        name = name.Substring(0, name.Length - stripText.Length);
      }
      int x = getNamedInt(attributes, "x");
      int y = getNamedInt(attributes, "y");
      int width = getNamedInt(attributes, "width");
      int height = getNamedInt(attributes, "height");
      SubTexture r;
      // A repeated name is accepted only with an identical rectangle; a different one raises
      // DuplicateKey and stops, keeping the entries already added.
      if (!subTextures.ContainsKey(name)) {
        r = new() { X = x, Y = y, Width = width, Height = height };
        subTextures.Add(name, r);
      }
      else {
        r = subTextures[name];
        if (r.X != x || r.Y != y || r.Width != width || r.Height != height) {
          RaiseError(ErrorCode.DuplicateKey, name);
          return;
        }
      }
    }
  }

  /// <summary>
  /// Releases the texture before the base class disposes the rest.
  /// </summary>
  protected override void dispose() {
    glTexture?.Free();
    base.dispose();
  }

  protected override void shutdown() {
    glTexture = null;
    base.shutdown();
    subTextures = null;
  }

  /// <summary>
  /// A rectangle in pixels of the sheet image loaded by LoadSheet; missing XML attributes leave its
  /// fields at 0.
  /// </summary>
  public struct SubTexture {
    public int X, Y, Width, Height;
  }
}

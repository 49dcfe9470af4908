using System.Runtime.InteropServices;

namespace BrivoZo.Sprockets;

/// <summary>
/// Colour helpers. A colour is a packed uint with red in the low byte, then green, blue, and
/// alpha in the high byte (0xAABBGGRR), the layout of the pixel data and of the GL ink.
/// </summary>
public static class Color
{
    /// <summary>
    /// One packed colour seen as its four bytes, red first.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct RGBA
    {
        [FieldOffset(0)] public uint UInt;
        [FieldOffset(0)] public byte R;
        [FieldOffset(1)] public byte G;
        [FieldOffset(2)] public byte B;
        [FieldOffset(3)] public byte A;
    }

    /// <summary>
    /// Hue degrees the plasma colour moves on each update tick; at 60 ticks a second a full turn
    /// takes six seconds.
    /// </summary>
    private const float PLASMA_STEP = 1.0f;

    private static readonly System.Random random = new System.Random();
    private static float plasmaHue;

    public const uint Black = 0xFF000000;
    public const uint White = 0xFFFFFFFF;
    public const uint LiquidRed = 0xFF4030E0;   // r 0xE0, g 0x30, b 0x40
    public const uint LiquidBlue = 0xFFE07030;  // r 0x30, g 0x70, b 0xE0

    /// <summary>
    /// Named colours ("red", "silver", ...) and the 256 colours of the VGA default palette as
    /// "vga.0" to "vga.255". Filled by Init.
    /// </summary>
    public static Dictionary<string, uint> CLUT { get; private set; } = new Dictionary<string, uint>();

    /// <summary>
    /// The colour cycling through the hues, advanced by UpdatePlasmaColor.
    /// </summary>
    public static uint Plasma { get; private set; } = 0xFF0000FF;

    /// <summary>
    /// A new opaque colour on every read.
    /// </summary>
    public static uint Random => 0xFF000000 | (uint)random.Next(0x1000000);

    public static void Init()
    {
        CLUT = new Dictionary<string, uint>();
        string[] names =
        {
            "black", "#000000", "gray", "#808080", "silver", "#C0C0C0", "white", "#FFFFFF",
            "maroon", "#800000", "red", "#FF0000", "purple", "#800080", "fuchsia", "#FF00FF",
            "green", "#008000", "lime", "#00FF00", "olive", "#808000", "yellow", "#FFFF00",
            "navy", "#000080", "blue", "#0000FF", "teal", "#008080", "aqua", "#00FFFF",
            "orange", "#FFA500"
        };
        for (int i = 0; i < names.Length; i += 2)
        {
            CLUT[names[i]] = Cast(names[i + 1]);
        }
        addVGAPalette();
        plasmaHue = 0.0f;
        UpdatePlasmaColor();
    }

    public static void UpdatePlasmaColor()
    {
        plasmaHue = (plasmaHue + PLASMA_STEP) % 360.0f;
        HSV2RGB(plasmaHue, 1.0f, 1.0f, out float r, out float g, out float b);
        Plasma = Cast((int)r, (int)g, (int)b);
    }

    #region Packing

    public static uint Cast(int r, int g, int b, int a = 255)
    {
        return (uint)(r & 255) | ((uint)(g & 255) << 8) | ((uint)(b & 255) << 16) | ((uint)(a & 255) << 24);
    }

    /// <summary>
    /// "#RRGGBB" gives an opaque colour; "#RRGGBBAA" carries its alpha. The '#' may be left out.
    /// </summary>
    public static uint Cast(string s)
    {
        string hex = s.Trim().TrimStart('#');
        uint v = Convert.ToUInt32(hex, 16);
        if (hex.Length <= 6)
        {
            return Cast((int)(v >> 16), (int)(v >> 8), (int)v);
        }
        return Cast((int)(v >> 24), (int)(v >> 16), (int)(v >> 8), (int)v);
    }

    /// <summary>
    /// The reverse of Cast(string): "#RRGGBB" for an opaque colour, otherwise "#RRGGBBAA".
    /// </summary>
    public static string Cast(uint c)
    {
        string s = $"#{GetRed(c):X2}{GetGreen(c):X2}{GetBlue(c):X2}";
        return GetAlpha(c) == 255 ? s : s + $"{GetAlpha(c):X2}";
    }

    public static int GetRed(uint c) => (int)(c & 255);
    public static int GetGreen(uint c) => (int)((c >> 8) & 255);
    public static int GetBlue(uint c) => (int)((c >> 16) & 255);
    public static int GetAlpha(uint c) => (int)(c >> 24);

    public static uint WithAlpha(uint c, byte alpha) => (c & 0x00FFFFFF) | ((uint)alpha << 24);

    /// <summary>
    /// Swaps the red and blue bytes, converting between this layout and .NET's 0xAARRGGBB.
    /// </summary>
    public static uint SwapRedBlue(uint c) => (c & 0xFF00FF00) | ((c & 255) << 16) | ((c >> 16) & 255);

    #endregion

    #region Arithmetic

    /// <summary>
    /// Multiplies the two colours channel by channel, alpha included, so white leaves the other
    /// colour unchanged: a white-with-alpha texel mixed with the ink gives the ink with that alpha.
    /// </summary>
    public static uint Mix(uint a, uint b)
    {
        return Cast(GetRed(a) * GetRed(b) / 255, GetGreen(a) * GetGreen(b) / 255,
            GetBlue(a) * GetBlue(b) / 255, GetAlpha(a) * GetAlpha(b) / 255);
    }

    /// <summary>
    /// Inverts red, green and blue; alpha is kept.
    /// </summary>
    public static uint Negative(uint c) => c ^ 0x00FFFFFF;

    /// <summary>
    /// Divides each colour channel by 1 + intensity: 1 halves the brightness, 3 quarters it.
    /// Alpha is kept.
    /// </summary>
    public static uint Darken(uint c, float intensity)
    {
        float f = 1.0f / (1.0f + intensity);
        return Cast((int)(GetRed(c) * f), (int)(GetGreen(c) * f), (int)(GetBlue(c) * f), GetAlpha(c));
    }

    /// <summary>
    /// Divides each channel's distance to white by 1 + intensity: 1 goes half way to white.
    /// Alpha is kept.
    /// </summary>
    public static uint Lighten(uint c, float intensity)
    {
        float f = 1.0f / (1.0f + intensity);
        return Cast(255 - (int)((255 - GetRed(c)) * f), 255 - (int)((255 - GetGreen(c)) * f),
            255 - (int)((255 - GetBlue(c)) * f), GetAlpha(c));
    }

    /// <summary>
    /// Linear blend of every channel, alpha included: t = 0 gives c1, t = 1 gives c2.
    /// </summary>
    public static uint Gradient(uint c1, uint c2, float t)
    {
        int lerp(int x, int y) => (int)Math.Round(x + (y - x) * t);
        return Cast(lerp(GetRed(c1), GetRed(c2)), lerp(GetGreen(c1), GetGreen(c2)),
            lerp(GetBlue(c1), GetBlue(c2)), lerp(GetAlpha(c1), GetAlpha(c2)));
    }

    /// <summary>
    /// Hue in degrees (any value, taken modulo 360), saturation and value from 0 to 1; red, green
    /// and blue come out from 0 to 255.
    /// </summary>
    public static void HSV2RGB(float h, float s, float v, out float r, out float g, out float b)
    {
        h %= 360.0f;
        if (h < 0.0f) h += 360.0f;
        float c = v * s;
        float x = c * (1.0f - Math.Abs(h / 60.0f % 2.0f - 1.0f));
        float m = v - c;
        int sector = (int)(h / 60.0f);
        (r, g, b) = sector switch
        {
            0 => (c, x, 0.0f),
            1 => (x, c, 0.0f),
            2 => (0.0f, c, x),
            3 => (0.0f, x, c),
            4 => (x, 0.0f, c),
            _ => (c, 0.0f, x),
        };
        r = (r + m) * 255.0f;
        g = (g + m) * 255.0f;
        b = (b + m) * 255.0f;
    }

    #endregion

    /// <summary>
    /// The VGA default palette from its 6-bit DAC values: 16 EGA colours, 16 greys, then 24 hues
    /// at three saturations for each of three brightnesses, and 8 blacks.
    /// </summary>
    private static void addVGAPalette()
    {
        int[] ega = { 0x000000, 0x00002A, 0x002A00, 0x002A2A, 0x2A0000, 0x2A002A, 0x2A1500, 0x2A2A2A,
                      0x151515, 0x15153F, 0x153F15, 0x153F3F, 0x3F1515, 0x3F153F, 0x3F3F15, 0x3F3F3F };
        int[] grays = { 0, 5, 8, 11, 14, 17, 20, 24, 28, 32, 36, 40, 45, 50, 56, 63 };
        int[][] levels =
        {
            new[] { 0, 16, 31, 47, 63 }, new[] { 31, 39, 47, 55, 63 }, new[] { 45, 49, 54, 58, 63 },
            new[] { 0, 7, 14, 21, 28 }, new[] { 14, 17, 21, 24, 28 }, new[] { 20, 22, 24, 26, 28 },
            new[] { 0, 4, 8, 12, 16 }, new[] { 8, 10, 12, 14, 16 }, new[] { 11, 12, 13, 15, 16 }
        };
        // Level indexes of red, green and blue for the 24 hues, from blue through red, yellow,
        // green and cyan back towards blue.
        int[] ri = { 0, 1, 2, 3, 4, 4, 4, 4, 4, 4, 4, 4, 4, 3, 2, 1, 0, 0, 0, 0, 0, 0, 0, 0 };
        int[] gi = { 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 4, 4, 4, 4, 4, 4, 4, 4, 3, 2, 1 };
        int[] bi = { 4, 4, 4, 4, 4, 3, 2, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 4, 4, 4 };
        int dac(int v) => (v * 255 + 31) / 63;
        int n = 0;
        foreach (int e in ega)
        {
            CLUT[$"vga.{n++}"] = Cast(dac(e >> 16), dac((e >> 8) & 63), dac(e & 63));
        }
        foreach (int v in grays)
        {
            CLUT[$"vga.{n++}"] = Cast(dac(v), dac(v), dac(v));
        }
        foreach (int[] l in levels)
        {
            for (int i = 0; i < 24; i++)
            {
                CLUT[$"vga.{n++}"] = Cast(dac(l[ri[i]]), dac(l[gi[i]]), dac(l[bi[i]]));
            }
        }
        while (n < 256)
        {
            CLUT[$"vga.{n++}"] = Black;
        }
    }
}

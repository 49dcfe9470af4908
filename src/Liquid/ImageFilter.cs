using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Runs one filter at a time on an image, in place: each filter reads the current pixels,
    /// builds a new array of the same size and writes it back with SetData, which marks the image
    /// for upload. Alpha is kept as it was unless a filter says otherwise.
    /// </summary>
    public class ImageFilter : Object
    {
        protected Image image;

        public ImageFilter(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect() => "ImageFilter";

        public void Constructor(Image image)
        {
            base.Constructor();
            this.image = image;
        }

        protected override void shutdown()
        {
            image = null;
            base.shutdown();
        }

        #region Helpers

        // Pixel layout: red in the low byte, then green, blue, and alpha in the high byte.
        private static int red(uint c) => (int)(c & 0xFF);
        private static int green(uint c) => (int)((c >> 8) & 0xFF);
        private static int blue(uint c) => (int)((c >> 16) & 0xFF);
        private static int alpha(uint c) => (int)(c >> 24);

        private static int clamp(int c) => c < 0 ? 0 : c > 255 ? 255 : c;

        private static uint rgba(int r, int g, int b, int a)
        {
            return (uint)clamp(r) | ((uint)clamp(g) << 8) | ((uint)clamp(b) << 16) | ((uint)clamp(a) << 24);
        }

        private static uint rgba(double r, double g, double b, int a)
        {
            return rgba((int)Math.Round(r), (int)Math.Round(g), (int)Math.Round(b), a);
        }

        private static int luma(uint c) => (299 * red(c) + 587 * green(c) + 114 * blue(c)) / 1000;

        private static int mod(int a, int n) => ((a % n) + n) % n;

        /// <summary>
        /// Pixel at (x, y) with the coordinates wrapped around the image.
        /// </summary>
        private uint wrapped(uint[] src, int x, int y)
        {
            return src[mod(y, image.Height) * image.Width + mod(x, image.Width)];
        }

        /// <summary>
        /// Pixel at (x, y) with the coordinates clamped to the edges.
        /// </summary>
        private uint clamped(uint[] src, int x, int y)
        {
            x = x < 0 ? 0 : x >= image.Width ? image.Width - 1 : x;
            y = y < 0 ? 0 : y >= image.Height ? image.Height - 1 : y;
            return src[y * image.Width + x];
        }

        /// <summary>
        /// Applies f to every pixel independently.
        /// </summary>
        private void map(Func<uint, uint> f)
        {
            uint[] src = image.Data;
            uint[] dst = new uint[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                dst[i] = f(src[i]);
            }
            image.SetData(dst);
        }

        /// <summary>
        /// Geometric distortion: each destination pixel takes the source pixel at the (wrapped)
        /// position that f returns for it.
        /// </summary>
        private void remap(Func<int, int, Tuple<double, double>> f)
        {
            uint[] src = image.Data;
            uint[] dst = new uint[src.Length];
            int w = image.Width, h = image.Height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Tuple<double, double> p = f(x, y);
                    dst[y * w + x] = wrapped(src, (int)Math.Floor(p.Item1), (int)Math.Floor(p.Item2));
                }
            }
            image.SetData(dst);
        }

        /// <summary>
        /// 3x3 convolution of the colour channels (row-major kernel), divided by div and offset by
        /// bias; abs takes the magnitude of the result, for edge detection.
        /// </summary>
        private void convolve(int[] kernel, int div, int bias, bool abs = false)
        {
            uint[] src = image.Data;
            uint[] dst = new uint[src.Length];
            int w = image.Width, h = image.Height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int r = 0, g = 0, b = 0, k = 0;
                    for (int j = -1; j <= 1; j++)
                    {
                        for (int i = -1; i <= 1; i++)
                        {
                            uint c = clamped(src, x + i, y + j);
                            r += kernel[k] * red(c);
                            g += kernel[k] * green(c);
                            b += kernel[k] * blue(c);
                            k++;
                        }
                    }
                    if (abs)
                    {
                        r = Math.Abs(r);
                        g = Math.Abs(g);
                        b = Math.Abs(b);
                    }
                    dst[y * w + x] = rgba(r / div + bias, g / div + bias, b / div + bias, alpha(src[y * w + x]));
                }
            }
            image.SetData(dst);
        }

        /// <summary>
        /// Per-channel maximum (dilate) or minimum (erode) over the 3x3 neighbourhood.
        /// </summary>
        private void morph(bool max)
        {
            uint[] src = image.Data;
            uint[] dst = new uint[src.Length];
            int w = image.Width, h = image.Height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int r = max ? 0 : 255, g = r, b = r;
                    for (int j = -1; j <= 1; j++)
                    {
                        for (int i = -1; i <= 1; i++)
                        {
                            uint c = clamped(src, x + i, y + j);
                            r = max ? Math.Max(r, red(c)) : Math.Min(r, red(c));
                            g = max ? Math.Max(g, green(c)) : Math.Min(g, green(c));
                            b = max ? Math.Max(b, blue(c)) : Math.Min(b, blue(c));
                        }
                    }
                    dst[y * w + x] = rgba(r, g, b, alpha(src[y * w + x]));
                }
            }
            image.SetData(dst);
        }

        /// <summary>
        /// RGB (0..255) to hue in degrees 0..360, saturation and value 0..1.
        /// </summary>
        private static void rgb2hsv(uint c, out double h, out double s, out double v)
        {
            double r = red(c) / 255.0, g = green(c) / 255.0, b = blue(c) / 255.0;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            double d = max - min;
            v = max;
            s = max == 0.0 ? 0.0 : d / max;
            if (d == 0.0) h = 0.0;
            else if (max == r) h = 60.0 * (((g - b) / d + 6.0) % 6.0);
            else if (max == g) h = 60.0 * ((b - r) / d + 2.0);
            else h = 60.0 * ((r - g) / d + 4.0);
        }

        private static uint hsv2rgb(double h, double s, double v, int a)
        {
            h = ((h % 360.0) + 360.0) % 360.0;
            s = Math.Max(0.0, Math.Min(1.0, s));
            v = Math.Max(0.0, Math.Min(1.0, v));
            double c = v * s;
            double x = c * (1.0 - Math.Abs((h / 60.0) % 2.0 - 1.0));
            double m = v - c;
            double r, g, b;
            switch ((int)(h / 60.0))
            {
                case 0: r = c; g = x; b = 0; break;
                case 1: r = x; g = c; b = 0; break;
                case 2: r = 0; g = c; b = x; break;
                case 3: r = 0; g = x; b = c; break;
                case 4: r = x; g = 0; b = c; break;
                default: r = c; g = 0; b = x; break;
            }
            return rgba((r + m) * 255.0, (g + m) * 255.0, (b + m) * 255.0, a);
        }

        /// <summary>
        /// Smooth value noise in 0..1 from a wrapping 16x16 grid of random values.
        /// </summary>
        private static double valueNoise(double[] grid, double x, double y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            double fx = x - xi, fy = y - yi;
            fx = fx * fx * (3.0 - 2.0 * fx);
            fy = fy * fy * (3.0 - 2.0 * fy);
            double a = grid[mod(yi, 16) * 16 + mod(xi, 16)], b = grid[mod(yi, 16) * 16 + mod(xi + 1, 16)];
            double c = grid[mod(yi + 1, 16) * 16 + mod(xi, 16)], d = grid[mod(yi + 1, 16) * 16 + mod(xi + 1, 16)];
            return (a + (b - a) * fx) * (1.0 - fy) + (c + (d - c) * fx) * fy;
        }

        #endregion

        #region Colour filters

        /// <summary>
        /// Adds hue (degrees), saturation and value (0..1 units) to every pixel.
        /// </summary>
        public void AdjustHSV(float hue, float saturation, float value)
        {
            map(c =>
            {
                rgb2hsv(c, out double h, out double s, out double v);
                return hsv2rgb(h + hue, s + saturation, v + value, alpha(c));
            });
        }

        /// <summary>
        /// Multiplies hue, saturation and value of every pixel by the factors.
        /// </summary>
        public void ScaleHSV(float hue, float saturation, float value)
        {
            map(c =>
            {
                rgb2hsv(c, out double h, out double s, out double v);
                return hsv2rgb(h * hue, s * saturation, v * value, alpha(c));
            });
        }

        /// <summary>
        /// Adds the offsets (0..255 units) to the red, green and blue channels.
        /// </summary>
        public void AdjustRGB(float red, float green, float blue)
        {
            map(c => rgba(ImageFilter.red(c) + red, ImageFilter.green(c) + green, ImageFilter.blue(c) + blue, alpha(c)));
        }

        public void ScaleRGB(float red, float green, float blue)
        {
            map(c => rgba(ImageFilter.red(c) * red, ImageFilter.green(c) * green, ImageFilter.blue(c) * blue, alpha(c)));
        }

        /// <summary>
        /// Sends each channel through a cosine curve with the given frequency: 1 gives a soft
        /// S-curve from 0 to 255, 2 rises and falls again, higher values give colour bands.
        /// </summary>
        public void SineRGB(float red, float green, float blue)
        {
            Func<int, float, double> wave = (v, f) => 127.5 - 127.5 * Math.Cos(Math.PI * f * v / 255.0);
            map(c => rgba(wave(ImageFilter.red(c), red), wave(ImageFilter.green(c), green), wave(ImageFilter.blue(c), blue), alpha(c)));
        }

        public void GrayScale()
        {
            map(c =>
            {
                int l = luma(c);
                return rgba(l, l, l, alpha(c));
            });
        }

        public void Invert()
        {
            map(c => (c & 0xFF000000) | (~c & 0x00FFFFFF));
        }

        public void Sepia()
        {
            map(c =>
            {
                int r = red(c), g = green(c), b = blue(c);
                return rgba(0.393 * r + 0.769 * g + 0.189 * b, 0.349 * r + 0.686 * g + 0.168 * b, 0.272 * r + 0.534 * g + 0.131 * b, alpha(c));
            });
        }

        /// <summary>
        /// Keeps the pixels within threshold (per channel) of keepColor in colour and turns all
        /// others to gray.
        /// </summary>
        public void Pixels(uint keepColor, int threshold)
        {
            map(c =>
            {
                if (Math.Abs(red(c) - red(keepColor)) <= threshold
                    && Math.Abs(green(c) - green(keepColor)) <= threshold
                    && Math.Abs(blue(c) - blue(keepColor)) <= threshold)
                {
                    return c;
                }
                int l = luma(c);
                return rgba(l, l, l, alpha(c));
            });
        }

        /// <summary>
        /// Adds a random amount in -noiseDegree..noiseDegree to each colour channel.
        /// </summary>
        public void Noise(int noiseDegree, int seed)
        {
            if (noiseDegree < 0)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            Random random = new Random(seed);
            map(c => rgba(red(c) + random.Next(-noiseDegree, noiseDegree + 1),
                green(c) + random.Next(-noiseDegree, noiseDegree + 1),
                blue(c) + random.Next(-noiseDegree, noiseDegree + 1), alpha(c)));
        }

        /// <summary>
        /// Histogram equalization of each colour channel on its own.
        /// </summary>
        public void EqualizeFull()
        {
            uint[] src = image.Data;
            int[][] lut = new int[3][];
            for (int ch = 0; ch < 3; ch++)
            {
                int[] hist = new int[256];
                foreach (uint c in src)
                {
                    hist[(int)(c >> (ch * 8)) & 0xFF]++;
                }
                lut[ch] = new int[256];
                int sum = 0;
                for (int i = 0; i < 256; i++)
                {
                    sum += hist[i];
                    lut[ch][i] = (int)((long)sum * 255 / src.Length);
                }
            }
            map(c => rgba(lut[0][red(c)], lut[1][green(c)], lut[2][blue(c)], alpha(c)));
        }

        /// <summary>
        /// Stretches each colour channel linearly so its darkest value becomes 0 and its brightest
        /// 255.
        /// </summary>
        public void EqualizeStretch()
        {
            uint[] src = image.Data;
            int[] min = { 255, 255, 255 };
            int[] max = { 0, 0, 0 };
            foreach (uint c in src)
            {
                for (int ch = 0; ch < 3; ch++)
                {
                    int v = (int)(c >> (ch * 8)) & 0xFF;
                    min[ch] = Math.Min(min[ch], v);
                    max[ch] = Math.Max(max[ch], v);
                }
            }
            Func<int, int, int> stretch = (v, ch) => max[ch] > min[ch] ? (v - min[ch]) * 255 / (max[ch] - min[ch]) : v;
            map(c => rgba(stretch(red(c), 0), stretch(green(c), 1), stretch(blue(c), 2), alpha(c)));
        }

        /// <summary>
        /// Reduces the image to 16 colours with the median cut algorithm: the pixel set is split
        /// at the median of its widest channel until there are 16 boxes, and every pixel takes
        /// the average colour of its box.
        /// </summary>
        public void MedianCut()
        {
            const int numColors = 16;
            uint[] src = image.Data;
            uint[] dst = new uint[src.Length];
            List<int[]> boxes = new List<int[]> { Enumerable.Range(0, src.Length).ToArray() };
            while (boxes.Count < numColors)
            {
                int best = -1, bestChannel = 0, bestRange = 0;
                for (int n = 0; n < boxes.Count; n++)
                {
                    if (boxes[n].Length < 2) continue;
                    for (int ch = 0; ch < 3; ch++)
                    {
                        int lo = 255, hi = 0;
                        foreach (int i in boxes[n])
                        {
                            int v = (int)(src[i] >> (ch * 8)) & 0xFF;
                            lo = Math.Min(lo, v);
                            hi = Math.Max(hi, v);
                        }
                        if (hi - lo > bestRange)
                        {
                            best = n;
                            bestChannel = ch;
                            bestRange = hi - lo;
                        }
                    }
                }
                // Every box is a single colour: nothing left to split.
                if (best < 0) break;
                int shift = bestChannel * 8;
                int[] sorted = boxes[best].OrderBy(i => (src[i] >> shift) & 0xFF).ToArray();
                int half = sorted.Length / 2;
                boxes[best] = sorted.Take(half).ToArray();
                boxes.Add(sorted.Skip(half).ToArray());
            }
            foreach (int[] box in boxes)
            {
                long r = 0, g = 0, b = 0;
                foreach (int i in box)
                {
                    r += red(src[i]);
                    g += green(src[i]);
                    b += blue(src[i]);
                }
                foreach (int i in box)
                {
                    dst[i] = rgba((int)(r / box.Length), (int)(g / box.Length), (int)(b / box.Length), alpha(src[i]));
                }
            }
            image.SetData(dst);
        }

        #endregion

        #region Neighbourhood filters

        public void Blur()
        {
            convolve(new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 }, 9, 0);
        }

        public void Sharpen()
        {
            convolve(new[] { 0, -1, 0, -1, 5, -1, 0, -1, 0 }, 1, 0);
        }

        /// <summary>
        /// Sobel kernel that responds to horizontal edges (changes from row to row).
        /// </summary>
        public void EdgeHorizontal()
        {
            convolve(new[] { -1, -2, -1, 0, 0, 0, 1, 2, 1 }, 1, 0, true);
        }

        /// <summary>
        /// Sobel kernel that responds to vertical edges (changes from column to column).
        /// </summary>
        public void EdgeVertical()
        {
            convolve(new[] { -1, 0, 1, -2, 0, 2, -1, 0, 1 }, 1, 0, true);
        }

        /// <summary>
        /// Relief lit from the top left on a mid-gray base.
        /// </summary>
        public void Emboss()
        {
            convolve(new[] { -1, -1, 0, -1, 0, 1, 0, 1, 1 }, 1, 128);
        }

        /// <summary>
        /// The emboss relief added onto the original colours instead of onto gray.
        /// </summary>
        public void Sculpture()
        {
            convolve(new[] { -1, -1, 0, -1, 1, 1, 0, 1, 1 }, 1, 0);
        }

        public void Dilate()
        {
            morph(true);
        }

        public void Erode()
        {
            morph(false);
        }

        /// <summary>
        /// Averages 9 pixels along a line through each pixel; direction is the angle of the line
        /// in degrees.
        /// </summary>
        public void MotionBlur(int direction)
        {
            uint[] src = image.Data;
            uint[] dst = new uint[src.Length];
            int w = image.Width, h = image.Height;
            double a = direction * Math.PI / 180.0;
            double dx = Math.Cos(a), dy = Math.Sin(a);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int r = 0, g = 0, b = 0;
                    for (int k = -4; k <= 4; k++)
                    {
                        uint c = clamped(src, x + (int)Math.Round(k * dx), y + (int)Math.Round(k * dy));
                        r += red(c);
                        g += green(c);
                        b += blue(c);
                    }
                    dst[y * w + x] = rgba(r / 9, g / 9, b / 9, alpha(src[y * w + x]));
                }
            }
            image.SetData(dst);
        }

        /// <summary>
        /// Cross-fades a band of fill pixels at each edge with the mirrored band at the opposite
        /// edge, so the first and last column (and row) meet and the image tiles without seams.
        /// </summary>
        public void MakeTileable(int fill)
        {
            if (fill < 0)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            int w = image.Width, h = image.Height;
            int fx = Math.Min(fill, w / 2), fy = Math.Min(fill, h / 2);
            uint[] src = image.Data;
            uint[] tmp = new uint[src.Length];
            uint[] dst = new uint[src.Length];
            Func<uint, uint, double, uint> mix = (c1, c2, t) => rgba(
                red(c1) + (red(c2) - red(c1)) * t, green(c1) + (green(c2) - green(c1)) * t,
                blue(c1) + (blue(c2) - blue(c1)) * t, (int)Math.Round(alpha(c1) + (alpha(c2) - alpha(c1)) * t));
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Distance to the nearer vertical edge; the weight is 1/2 at the edge itself.
                    int d = Math.Min(x, w - 1 - x);
                    uint c = src[y * w + x];
                    tmp[y * w + x] = d < fx ? mix(c, src[y * w + (w - 1 - x)], (fx - d) / (2.0 * fx)) : c;
                }
            }
            for (int y = 0; y < h; y++)
            {
                int d = Math.Min(y, h - 1 - y);
                for (int x = 0; x < w; x++)
                {
                    uint c = tmp[y * w + x];
                    dst[y * w + x] = d < fy ? mix(c, tmp[(h - 1 - y) * w + x], (fy - d) / (2.0 * fy)) : c;
                }
            }
            image.SetData(dst);
        }

        /// <summary>
        /// Darkens the image with the rings of a wood grain: rings around a random centre, bent by
        /// smooth noise from seed.
        /// </summary>
        public void Wood(int seed)
        {
            Random random = new Random(seed);
            double[] grid = new double[16 * 16];
            for (int i = 0; i < grid.Length; i++)
            {
                grid[i] = random.NextDouble();
            }
            int w = image.Width, h = image.Height;
            double cx = random.NextDouble() * w, cy = -random.NextDouble() * h;
            double rings = 12.0 + random.NextDouble() * 12.0;
            uint[] src = image.Data;
            uint[] dst = new uint[src.Length];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    double dx = (x - cx) / w, dy = (y - cy) / h;
                    double d = Math.Sqrt(dx * dx + dy * dy) * rings + valueNoise(grid, x * 8.0 / w, y * 8.0 / h) * 2.0;
                    double grain = 0.5 + 0.5 * Math.Sin(d * 2.0 * Math.PI);
                    double f = 0.6 + 0.4 * grain * grain;
                    uint c = src[y * w + x];
                    dst[y * w + x] = rgba(red(c) * f, green(c) * f, blue(c) * f, alpha(c));
                }
            }
            image.SetData(dst);
        }

        #endregion

        #region Distortions

        /// <summary>
        /// Shifts the image by (xMove, yMove) pixels, wrapping at the edges.
        /// </summary>
        public void MoveDistort(int xMove, int yMove)
        {
            remap((x, y) => Tuple.Create((double)(x - xMove), (double)(y - yMove)));
        }

        /// <summary>
        /// Shrinks the image to half size and repeats it two by two.
        /// </summary>
        public void Tile()
        {
            remap((x, y) => Tuple.Create(x * 2.0, y * 2.0));
        }

        /// <summary>
        /// Shifts rows sideways by hAmp pixels along a sine with hFreq waves down the image, and
        /// columns up and down by vAmp pixels along a sine with vFreq waves across it.
        /// </summary>
        public void SineDistort(double hAmp, double hFreq, double vAmp, double vFreq)
        {
            int w = image.Width, h = image.Height;
            remap((x, y) => Tuple.Create(x + hAmp * Math.Sin(2.0 * Math.PI * hFreq * y / h),
                y + vAmp * Math.Sin(2.0 * Math.PI * vFreq * x / w)));
        }

        /// <summary>
        /// Mirrors a wedge of the image around the centre numSides times.
        /// </summary>
        public void Kaleidoscope(int numSides)
        {
            if (numSides < 1)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            double cx = image.Width / 2.0, cy = image.Height / 2.0;
            double wedge = 2.0 * Math.PI / numSides;
            remap((x, y) =>
            {
                double dx = x - cx, dy = y - cy;
                double r = Math.Sqrt(dx * dx + dy * dy);
                double a = Math.Atan2(dy, dx) + Math.PI;
                int n = (int)(a / wedge);
                a -= n * wedge;
                // Every other wedge is mirrored so neighbouring wedges meet seamlessly.
                if ((n & 1) == 1) a = wedge - a;
                return Tuple.Create(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            });
        }

        /// <summary>
        /// Log-polar transform around the centre: x runs around the full circle, y runs outwards
        /// from radius 1 to the edge on a logarithmic scale.
        /// </summary>
        public void LogPolar()
        {
            int w = image.Width, h = image.Height;
            double cx = w / 2.0, cy = h / 2.0;
            double logMax = Math.Log(Math.Min(cx, cy));
            remap((x, y) =>
            {
                double a = 2.0 * Math.PI * x / w;
                double r = Math.Exp(logMax * y / h);
                return Tuple.Create(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            });
        }

        /// <summary>
        /// Wraps the image around the inside of a tunnel seen along its axis: the angle around the
        /// centre picks the column, and the depth, rate image heights times the radius over the
        /// distance, picks the row, so the repeats crowd together towards the centre.
        /// </summary>
        public void Tunnel(double rate)
        {
            int w = image.Width, h = image.Height;
            double cx = w / 2.0, cy = h / 2.0;
            double radius = Math.Min(cx, cy);
            remap((x, y) =>
            {
                double dx = x - cx, dy = y - cy;
                double d = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1.0);
                double u = (Math.Atan2(dy, dx) + Math.PI) / (2.0 * Math.PI) * w;
                double v = rate * radius / d * h;
                return Tuple.Create(u, v);
            });
        }

        /// <summary>
        /// Rotates the pixels inside the central circle by up to swirlDegree degrees: the full
        /// angle at the centre, falling to none at the rim as (1 - r/R) to the power twistRate.
        /// </summary>
        public void Twirl(double twistRate, double swirlDegree)
        {
            double cx = image.Width / 2.0, cy = image.Height / 2.0;
            double radius = Math.Min(cx, cy);
            double swirl = swirlDegree * Math.PI / 180.0;
            remap((x, y) =>
            {
                double dx = x - cx, dy = y - cy;
                double r = Math.Sqrt(dx * dx + dy * dy);
                if (r >= radius) return Tuple.Create((double)x, (double)y);
                double a = Math.Atan2(dy, dx) + swirl * Math.Pow(1.0 - r / radius, twistRate);
                return Tuple.Create(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            });
        }

        #endregion
    }
}

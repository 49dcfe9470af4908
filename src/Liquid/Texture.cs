using System;

namespace BrivoZo.Liquid
{
	/// <summary>
	/// A fixed-size bitmap whose pixels come from procedural generators. Every generator overwrites
	/// the whole image with opaque pixels (Particle excepted, which uses alpha for its glow) and
	/// marks it for upload.
	/// </summary>
	public class Texture: Bitmap
	{
		private const int						SIZE = 256;

		public Texture(Exec.Sandbox sandbox, int id): base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return $"Texture (Resolution: {Width}x{Height})";
		}

		public void Constructor()
		{
			base.Constructor(SIZE, SIZE);
		}

		#region Helpers

		/// <summary>
		/// Packs channels in the pixel layout: red in the low byte, alpha in the high byte.
		/// </summary>
		private static uint rgba(int r, int g, int b, int a = 255)
		{
			return (uint)clamp(r) | ((uint)clamp(g) << 8) | ((uint)clamp(b) << 16) | ((uint)clamp(a) << 24);
		}

		private static int clamp(int c)
		{
			return c < 0 ? 0 : c > 255 ? 255 : c;
		}

		private static uint gray(double v)
		{
			int c = (int)(v * 255.0);
			return rgba(c, c, c);
		}

		private void changed()
		{
			isModified = true;
			isRefreshed = false;
		}

		#endregion

		/// <summary>
		/// Squares of dx by dy pixels, color first at the top-left corner.
		/// </summary>
		public void Checkerboard(int dx, int dy, uint color, uint color2)
		{
			if (dx < 1 || dy < 1)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					Data[y * Width + x] = ((x / dx + y / dy) & 1) == 0 ? color : color2;
				}
			}
			changed();
		}

		/// <summary>
		/// count random circles in random colours on black; antiAlias gives each edge a one-pixel
		/// blend instead of a hard cut.
		/// </summary>
		public void Blobs(int seed, int count, bool antiAlias)
		{
			Random random = new Random(seed);
			Clear(0xFF000000);
			for (int i = 0; i < count; i++)
			{
				double cx = random.NextDouble() * Width;
				double cy = random.NextDouble() * Height;
				double radius = 4.0 + random.NextDouble() * Width / 8.0;
				int r = random.Next(256), g = random.Next(256), b = random.Next(256);
				int x1 = Math.Max(0, (int)(cx - radius - 1)), x2 = Math.Min(Width - 1, (int)(cx + radius + 1));
				int y1 = Math.Max(0, (int)(cy - radius - 1)), y2 = Math.Min(Height - 1, (int)(cy + radius + 1));
				for (int y = y1; y <= y2; y++)
				{
					for (int x = x1; x <= x2; x++)
					{
						double dx = x + 0.5 - cx, dy = y + 0.5 - cy;
						double d = Math.Sqrt(dx * dx + dy * dy);
						// Coverage is 1 inside, 0 outside, and ramps over one pixel at the rim.
						double cover = antiAlias ? Math.Max(0.0, Math.Min(1.0, radius - d + 0.5)) : (d <= radius ? 1.0 : 0.0);
						if (cover <= 0.0)
						{
							continue;
						}
						int index = y * Width + x;
						uint old = Data[index];
						int r0 = (int)(old & 0xFF), g0 = (int)((old >> 8) & 0xFF), b0 = (int)((old >> 16) & 0xFF);
						Data[index] = rgba((int)(r0 + (r - r0) * cover), (int)(g0 + (g - g0) * cover), (int)(b0 + (b - b0) * cover));
					}
				}
			}
			changed();
		}

		/// <summary>
		/// A cellular automaton on a wrapping grid: random cells, then count generations of the
		/// majority rule (a cell lives with 5 or more live neighbours, or 4 if already alive), which
		/// grows cave-like shapes. Live cells are white, dead cells black.
		/// </summary>
		public void CellMachine(int count, int seed)
		{
			Random random = new Random(seed);
			int w = Width, h = Height;
			bool[] cells = new bool[w * h];
			bool[] next = new bool[w * h];
			for (int i = 0; i < cells.Length; i++)
			{
				cells[i] = random.Next(2) == 1;
			}
			for (int generation = 0; generation < count; generation++)
			{
				for (int y = 0; y < h; y++)
				{
					for (int x = 0; x < w; x++)
					{
						int n = 0;
						for (int j = -1; j <= 1; j++)
						{
							for (int i = -1; i <= 1; i++)
							{
								if ((i != 0 || j != 0) && cells[((y + j + h) % h) * w + (x + i + w) % w])
								{
									n++;
								}
							}
						}
						bool alive = cells[y * w + x];
						next[y * w + x] = n >= 5 || (alive && n == 4);
					}
				}
				bool[] t = cells;
				cells = next;
				next = t;
			}
			for (int i = 0; i < cells.Length; i++)
			{
				Data[i] = cells[i] ? 0xFFFFFFFFu : 0xFF000000u;
			}
			changed();
		}

		/// <summary>
		/// The Mandelbrot set over the complex rectangle left..right, top..bottom. A point escapes
		/// once |z|² exceeds bailout; escaped points are coloured by their smoothed iteration count,
		/// points inside the set are black.
		/// </summary>
		public void Mandelbrot(double left, double top, double right, double bottom, double bailout)
		{
			const int maxIterations = 256;
			for (int y = 0; y < Height; y++)
			{
				double ci = top + (bottom - top) * y / Height;
				for (int x = 0; x < Width; x++)
				{
					double cr = left + (right - left) * x / Width;
					double zr = 0.0, zi = 0.0, zr2 = 0.0, zi2 = 0.0;
					int i = 0;
					while (i < maxIterations && zr2 + zi2 <= bailout)
					{
						zi = 2.0 * zr * zi + ci;
						zr = zr2 - zi2 + cr;
						zr2 = zr * zr;
						zi2 = zi * zi;
						i++;
					}
					if (i >= maxIterations)
					{
						Data[y * Width + x] = 0xFF000000;
						continue;
					}
					double mu = i + 1 - Math.Log(Math.Log(Math.Sqrt(zr2 + zi2))) / Math.Log(2.0);
					double t = mu * 0.15;
					Data[y * Width + x] = rgba((int)(127.5 + 127.5 * Math.Sin(t)), (int)(127.5 + 127.5 * Math.Sin(t + 2.094)), (int)(127.5 + 127.5 * Math.Sin(t + 4.189)));
				}
			}
			changed();
		}

		/// <summary>
		/// A round white glow for particle sprites: alpha falls from the centre to zero at the edge
		/// as (1 - d/r) to the power density, so a higher density gives a smaller, harder core.
		/// </summary>
		public void Particle(double density)
		{
			double cx = Width / 2.0, cy = Height / 2.0;
			double radius = Math.Min(cx, cy);
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					double dx = x + 0.5 - cx, dy = y + 0.5 - cy;
					double d = Math.Sqrt(dx * dx + dy * dy) / radius;
					double a = d >= 1.0 ? 0.0 : Math.Pow(1.0 - d, density);
					Data[y * Width + x] = rgba(255, 255, 255, (int)(a * 255.0));
				}
			}
			changed();
		}

		#region Perlin noise

		private int[] perm;
		private double[,] gradients;

		private void initNoise(int seed)
		{
			Random random = new Random(seed);
			perm = new int[512];
			gradients = new double[256, 3];
			for (int i = 0; i < 256; i++)
			{
				perm[i] = i;
				double gx, gy, gz, len;
				do
				{
					gx = random.NextDouble() * 2.0 - 1.0;
					gy = random.NextDouble() * 2.0 - 1.0;
					gz = random.NextDouble() * 2.0 - 1.0;
					len = gx * gx + gy * gy + gz * gz;
				} while (len > 1.0 || len == 0.0);
				len = Math.Sqrt(len);
				gradients[i, 0] = gx / len;
				gradients[i, 1] = gy / len;
				gradients[i, 2] = gz / len;
			}
			for (int i = 255; i > 0; i--)
			{
				int j = random.Next(i + 1);
				int t = perm[i];
				perm[i] = perm[j];
				perm[j] = t;
			}
			for (int i = 0; i < 256; i++)
			{
				perm[i + 256] = perm[i];
			}
		}

		private static double fade(double t)
		{
			return t * t * t * (t * (t * 6.0 - 15.0) + 10.0);
		}

		private double grad(int hash, double x, double y, double z)
		{
			return gradients[hash, 0] * x + gradients[hash, 1] * y + gradients[hash, 2] * z;
		}

		/// <summary>
		/// Gradient noise at a 3D point, roughly in -1..1.
		/// </summary>
		private double noise3(double x, double y, double z)
		{
			int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y), zi = (int)Math.Floor(z);
			x -= xi;
			y -= yi;
			z -= zi;
			xi &= 255;
			yi &= 255;
			zi &= 255;
			double u = fade(x), v = fade(y), w = fade(z);
			int a = perm[xi] + yi, aa = perm[a] + zi, ab = perm[a + 1] + zi;
			int b = perm[xi + 1] + yi, ba = perm[b] + zi, bb = perm[b + 1] + zi;
			double x1 = lerp(u, grad(perm[aa], x, y, z), grad(perm[ba], x - 1, y, z));
			double x2 = lerp(u, grad(perm[ab], x, y - 1, z), grad(perm[bb], x - 1, y - 1, z));
			double y1 = lerp(v, x1, x2);
			x1 = lerp(u, grad(perm[aa + 1], x, y, z - 1), grad(perm[ba + 1], x - 1, y, z - 1));
			x2 = lerp(u, grad(perm[ab + 1], x, y - 1, z - 1), grad(perm[bb + 1], x - 1, y - 1, z - 1));
			double y2 = lerp(v, x1, x2);
			return lerp(w, y1, y2);
		}

		private static double lerp(double t, double a, double b)
		{
			return a + t * (b - a);
		}

		/// <summary>
		/// Sum of n octaves: each octave multiplies the coordinates by beta and divides the
		/// amplitude by alpha.
		/// </summary>
		private double harmonic(double x, double y, double z, int alpha, int beta, int n)
		{
			double sum = 0.0, scale = 1.0;
			for (int i = 0; i < n; i++)
			{
				sum += noise3(x, y, z) / scale;
				scale *= alpha;
				x *= beta;
				y *= beta;
				z *= beta;
			}
			return sum;
		}

		#endregion

		/// <summary>
		/// Harmonic Perlin noise sliced at depth z: n octaves, alpha the amplitude divisor and beta
		/// the frequency multiplier per octave. The base frequency puts 8 noise cells across the
		/// texture. Colour mode takes red, green and blue from three separate slices.
		/// </summary>
		public void PerlinNoise(int seed, int alpha, int beta, int n, int z, bool monochrome)
		{
			if (alpha < 1 || beta < 1 || n < 1)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			initNoise(seed);
			for (int y = 0; y < Height; y++)
			{
				double py = y * 8.0 / Height;
				for (int x = 0; x < Width; x++)
				{
					double px = x * 8.0 / Width;
					double r = harmonic(px, py, z, alpha, beta, n);
					if (monochrome)
					{
						Data[y * Width + x] = gray(0.5 + r * 0.5);
					}
					else
					{
						double g = harmonic(px, py, z + 100.5, alpha, beta, n);
						double b = harmonic(px, py, z + 200.5, alpha, beta, n);
						Data[y * Width + x] = rgba((int)((0.5 + r * 0.5) * 255.0), (int)((0.5 + g * 0.5) * 255.0), (int)((0.5 + b * 0.5) * 255.0));
					}
				}
			}
			perm = null;
			gradients = null;
			changed();
		}

		/// <summary>
		/// Classic plasma: the sum of a horizontal, a vertical and a radial sine wave, with hFreq,
		/// vFreq and kFreq waves across the texture. The sum is mapped through three phase-shifted
		/// sines to red, green and blue.
		/// </summary>
		public void SinePlasma(double hFreq, double vFreq, double kFreq)
		{
			double cx = Width / 2.0, cy = Height / 2.0;
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					double dx = x - cx, dy = y - cy;
					double v = Math.Sin(2.0 * Math.PI * hFreq * x / Width)
						+ Math.Sin(2.0 * Math.PI * vFreq * y / Height)
						+ Math.Sin(2.0 * Math.PI * kFreq * Math.Sqrt(dx * dx + dy * dy) / Width);
					double t = v * Math.PI / 3.0;
					Data[y * Width + x] = rgba((int)(127.5 + 127.5 * Math.Sin(t)), (int)(127.5 + 127.5 * Math.Sin(t + 2.094)), (int)(127.5 + 127.5 * Math.Sin(t + 4.189)));
				}
			}
			changed();
		}

		/// <summary>
		/// Subdivision plasma (diamond-square) on the wrapping texture, so it tiles. Random heights
		/// are seeded every n pixels (rounded down to a power of two); each halving of the step
		/// divides the random displacement by alpha, so a larger alpha gives a smoother result.
		/// Colour mode runs three independent plasmas for red, green and blue.
		/// </summary>
		public void SubPlasma(int seed, int n, int alpha, bool monochrome)
		{
			if (n < 1 || alpha < 1)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			Random random = new Random(seed);
			double[] r = subPlasma(random, n, alpha);
			double[] g = monochrome ? r : subPlasma(random, n, alpha);
			double[] b = monochrome ? r : subPlasma(random, n, alpha);
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					int i = (y % SIZE) * SIZE + x % SIZE;
					Data[y * Width + x] = rgba((int)(r[i] * 255.0), (int)(g[i] * 255.0), (int)(b[i] * 255.0));
				}
			}
			changed();
		}

		private double[] subPlasma(Random random, int n, int alpha)
		{
			int size = SIZE;
			double[] map = new double[size * size];
			int step = 1;
			while (step * 2 <= n && step * 2 <= size)
			{
				step *= 2;
			}
			for (int y = 0; y < size; y += step)
			{
				for (int x = 0; x < size; x += step)
				{
					map[y * size + x] = random.NextDouble();
				}
			}
			double amplitude = 1.0 / alpha;
			Func<int, int, double> at = (x, y) => map[((y + size) % size) * size + (x + size) % size];
			for (; step > 1; step /= 2)
			{
				int half = step / 2;
				// Diamond step: the centre of each square from its four corners.
				for (int y = half; y < size; y += step)
				{
					for (int x = half; x < size; x += step)
					{
						double avg = (at(x - half, y - half) + at(x + half, y - half) + at(x - half, y + half) + at(x + half, y + half)) / 4.0;
						map[y * size + x] = avg + (random.NextDouble() - 0.5) * amplitude;
					}
				}
				// Square step: the edge midpoints from their four diamond neighbours.
				for (int y = 0; y < size; y += half)
				{
					for (int x = (y / half % 2 == 0) ? half : 0; x < size; x += step)
					{
						double avg = (at(x - half, y) + at(x + half, y) + at(x, y - half) + at(x, y + half)) / 4.0;
						map[y * size + x] = avg + (random.NextDouble() - 0.5) * amplitude;
					}
				}
				amplitude /= alpha;
			}
			// Stretch the heights to the full 0..1 range.
			double min = map.Min(), max = map.Max();
			double range = max > min ? max - min : 1.0;
			for (int i = 0; i < map.Length; i++)
			{
				map[i] = (map[i] - min) / range;
			}
			return map;
		}
	}
}

using System;
using System.IO;
using System.Linq;
using BrivoZo.Liquid;
using OpenTK.Graphics.OpenGL;
using Xunit;
using GL = OpenTK.Graphics.OpenGL.GL;
using Graphics = BrivoZo.Sprockets.Graphics;
using LObject = BrivoZo.Liquid.Object;

namespace Tests
{
    /// <summary>
    /// The graphics layer under the running program: colour arithmetic through its callers, images
    /// saved and loaded through the FreeImage stand-in, and 2D drawing into a GL framebuffer read
    /// back, colour and pick value. Colours are 0xAABBGGRR (red in the low byte).
    /// </summary>
    [Collection("Program")]
    public class GraphicsLayerTests
    {
        private readonly ProgramFixture program;

        public GraphicsLayerTests(ProgramFixture program)
        {
            this.program = program;
        }

        private BrivoZo.Exec.Sandbox Sandbox => program.Interpreter.Sandbox;

        [Fact]
        public void ColourArithmeticThroughItsCallers()
        {
            // HSV takes the hue round the circle (-60 is 300, magenta) and through the sectors
            // (210: no red, half green, full blue); GRADIENT blends every channel, alpha too;
            // CLUT's named colours are cast from "#RRGGBB".
            Assert.Equal(0xFFFF00FFL, printed("HSV(-60,1,1)"));
            Assert.Equal(0xFFFF7F00L, printed("HSV(210,1,1)"));
            Assert.Equal(0x330A1433L, printed("GRADIENT(RGB(0,0,0,0),RGB(255,100,50,255),0.2)"));
            Assert.Equal(0xFF00A5FFL, printed("CLUT(\"orange\")"));

            // A bitmap stamps an image mixed with its ink, channel by channel, alpha included.
            program.Run(() =>
            {
                int owner = program.Interpreter.ThisId;
                Bitmap bitmap = Sandbox.ObjectFactory.NewBitmap(4, 2, owner);
                Image image = Sandbox.ObjectFactory.NewImage(2, 1, new uint[] { 0xFF0080FF, 0x80FFFFFF }, owner);
                bitmap.Write();
                bitmap.Ink = 0x80808080;
                bitmap.StampImage(1, 1, image);
                Assert.Equal(0x80004080u, bitmap.Point(1, 1));
                Assert.Equal(0x40808080u, bitmap.Point(2, 1));
                free(bitmap, image);
            });
        }

        [Fact]
        public void ImageSavedToAFileLoadsWithItsPixels()
        {
            string folder = program.Run(() => program.Interpreter.CurrentDirectory);
            string name = $"coretests-{Guid.NewGuid():N}";
            uint[] pixels = { 0xFF0000FF, 0xFF00FF00, 0xFFFF0000, 0x80FFFFFF, 0x00000000, 0xFF123456 };
            try
            {
                program.Run(() =>
                {
                    int owner = program.Interpreter.ThisId;
                    Image image = Sandbox.ObjectFactory.NewImage(3, 2, (uint[])pixels.Clone(), owner);
                    foreach (string extension in new[] { ".png", ".jpg", ".gif" })
                    {
                        Assert.True(image.SaveFileAs(Path.Combine(folder, name + extension)));
                    }

                    // PNG keeps every pixel, alpha included.
                    Image png = Sandbox.ObjectFactory.NewImage(Path.Combine(folder, name + ".png"), owner);
                    Assert.Equal(new[] { 3, 2 }, new[] { png.Width, png.Height });
                    Assert.Equal(pixels, png.Data);

                    // JPEG and GIF are written from 24 bits, so they read back opaque.
                    foreach (string extension in new[] { ".jpg", ".gif" })
                    {
                        Image loaded = Sandbox.ObjectFactory.NewImage(Path.Combine(folder, name + extension), owner);
                        Assert.Equal(new[] { 3, 2 }, new[] { loaded.Width, loaded.Height });
                        Assert.All(loaded.Data, pixel => Assert.Equal(0xFFu, pixel >> 24));
                        free(loaded);
                    }
                    free(image, png);
                });
            }
            finally
            {
                foreach (string extension in new[] { ".png", ".jpg", ".gif" }) File.Delete(Path.Combine(folder, name + extension));
            }
        }

        [Fact]
        public void RectangleDrawnIntoAFramebufferReadsBack() => program.Run(() =>
        {
            Framebuffer framebuffer = Sandbox.ObjectFactory.NewFramebuffer(32, 24, program.Interpreter.ThisId);
            Ortho gl = framebuffer.Ortho;
            gl.Clear(0xFF000000);
            gl.DepthLink(framebuffer.ThisId, 7);
            gl.Ink = 0xFF0000FF;
            gl.RectangleFill(2, 3, 5, 7);
            gl.DepthRegion(8);
            gl.Ink = 0xFF00FF00;
            gl.RectangleFill(5, 7, 9, 9);

            // Corners are inclusive, from the top left; the later rectangle covers the earlier.
            uint[] pixels = readPixels(framebuffer);
            uint at(int x, int y) => pixels[y * 32 + x];
            Assert.Equal(new[] { 0xFF0000FFu, 0xFF0000FFu, 0xFF00FF00u, 0xFF00FF00u },
                new[] { at(2, 3), at(4, 7), at(5, 7), at(9, 9) });
            Assert.Equal(new[] { 0xFF000000u, 0xFF000000u, 0xFF000000u }, new[] { at(1, 3), at(2, 2), at(10, 9) });
            Assert.Equal(4 * 5 + 5 * 3 - 1, pixels.Count(p => p != 0xFF000000u));

            // The pick value names the object and region drawn last under a pixel.
            Assert.Equal((framebuffer.ThisId, 7), pick(framebuffer, 3, 4));
            Assert.Equal((framebuffer.ThisId, 8), pick(framebuffer, 5, 7));
            Assert.Equal(-1, pick(framebuffer, 20, 20).Item1);
            free(framebuffer);
        });

        /// <summary>The framebuffer's colour buffer, top row first.</summary>
        private static uint[] readPixels(Framebuffer framebuffer)
        {
            Graphics.GLFramebuffer fb = framebuffer.GLFramebuffer;
            var data = new uint[fb.Width * fb.Height];
            GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, fb.Handle);
            GL.ReadPixels(0, 0, fb.Width, fb.Height, PixelFormat.Rgba, PixelType.UnsignedByte, data);
            GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
            return Enumerable.Range(0, fb.Height).SelectMany(y => data.Skip((fb.Height - 1 - y) * fb.Width).Take(fb.Width)).ToArray();
        }

        private static (int, int) pick(Framebuffer framebuffer, int x, int y)
        {
            Graphics.Ortho.ReadPick(framebuffer.GLFramebuffer, x, y, out int id, out int region);
            return (id, region);
        }

        /// <summary>Types PRINT expression and returns the number printed.</summary>
        private long printed(string expression)
        {
            string line = "PRINT " + expression;
            program.TypeLine(line);
            var lines = program.ScreenLines();
            int typed = lines.LastIndexOf(line);
            Assert.True(typed >= 0, program.ScreenText());
            Assert.True(long.TryParse(lines[typed + 1].Trim(), out long number), program.ScreenText());
            return number;
        }

        private void free(params LObject[] objects)
        {
            foreach (LObject obj in objects) Sandbox.ObjectPool.Free(obj);
            Sandbox.Sweep();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivoZo;
using BrivoZo.Liquid;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The graphics statements run as BASIC programs (drawing, bitmaps and fonts, tilesets,
    /// tilemaps and the text grid, sprites and shaders), checked on the pixels, tiles and sprite
    /// state the BasicView's objects hold afterwards. Colours are 0xAABBGGRR.
    /// </summary>
    [Collection("Program")]
    public class GraphicsStatementTests : IDisposable
    {
        private const uint Red = 0xFF0000FF, Green = 0xFF00FF00, Blue = 0xFFFF0000, White = 0xFFFFFFFF;

        private readonly ProgramFixture program;

        public GraphicsStatementTests(ProgramFixture program)
        {
            this.program = program;
        }

        // Every test leaves the view as it found it: no screen, bitmaps, tilemaps or sprites.
        public void Dispose() => program.TypeLine("CLEAR ALL");

        private BasicView view => program.Interpreter.BasicView;

        /// <summary>Runs the code after a CLS and returns the lines it printed.</summary>
        private List<string> run(string code)
        {
            program.RunProgramFile("CLS\n" + code + "\n");
            return program.ScreenLines().Where(line => line.Trim() != "").Select(line => line.Trim()).ToList();
        }

        private static uint at(Image image, int x, int y) => image.Data[y * image.Width + x];

        private Bitmap screenBitmap => program.Run(() => view.Screen.FatBitmap.Bitmap);

        private Bitmap bitmap(int id) => program.Run(() => view.Bitmaps[id].Bitmap);

        private string path(string name) => Path.Combine(program.Run(() => program.Interpreter.CurrentDirectory), name);

        [Fact]
        public void DrawingStatementsPaintTheScreenAndCopyBetweenBuffers()
        {
            run(string.Join("\n",
                "SCREEN BITMAP 64, 56",
                "INK $FF0000FF: RECT FILL 2, 2, 9, 9",
                "INK $FFFFFFFF: RECT 20, 2, 29, 11: LINE 0, 20, 63, 20",
                "INK $FF00FF00: FLOOD FILL 25, 6: CIRCLE FILL 50, 8, 4",
                "INK $FFFFFFFF: TEXT 32, 44, \"HI\" ALIGN 1, 1",
                "BITMAP 1 NEW 8, 8: TARGET BITMAP 1: FILL $FFFF0000: PLOT 0, 0",
                "TARGET SCREEN: BLIT BITMAP 1 TO 40, 24",
                "A$ = COPY$(2, 2, 3, 3): PASTE 10, 24, A$",
                "TARGET BITMAP 1: ROLL BITMAP LEFT 1"));

            Bitmap screen = screenBitmap;
            Assert.Equal(64, screen.Width);
            Assert.Equal(Red, at(screen, 9, 9));                 // RECT FILL, both corners inclusive
            Assert.Equal(0u, at(screen, 10, 10));
            Assert.Equal(White, at(screen, 20, 11));             // RECT outline
            Assert.Equal(Green, at(screen, 25, 6));              // FLOOD FILL inside the outline...
            Assert.Equal(0u, at(screen, 31, 6));                 // ...and not past it
            Assert.Equal(Green, at(screen, 50, 8));              // CIRCLE FILL
            Assert.Equal(White, at(screen, 63, 20));             // LINE
            Assert.Equal(Blue, at(screen, 47, 31));              // BLIT of bitmap 1 at 40,24...
            Assert.Equal(0u, at(screen, 48, 32));                // ...eight pixels wide
            Assert.Equal(Red, at(screen, 10, 24));               // PASTE of the 2x2 COPY$, mixed with the white ink
            Assert.Equal(0u, at(screen, 12, 24));                // the copy was 2x2

            // TEXT ALIGN 1,1 centres the text on 32,44.
            var text = Enumerable.Range(0, 64 * 56).Where(i => i / 64 > 32 && screen.Data[i] == White).ToList();
            Assert.NotEmpty(text);
            Assert.InRange(text.Min(i => i % 64) + text.Max(i => i % 64), 60, 68);
            Assert.InRange(text.Min(i => i / 64) + text.Max(i => i / 64), 82, 94);

            // ROLL wrapped bitmap 1's top-left pixel to its right edge.
            Bitmap buffer = bitmap(1);
            Assert.Equal(White, at(buffer, 7, 0));
            Assert.Equal(Blue, at(buffer, 0, 0));
        }

        [Fact]
        public void BitmapsAndFontsLoadSaveRescaleFilterAndGenerate()
        {
            string font = Program.AssetsPath + "Fonts/SourceSansPro-Regular.otf";
            var lines = run(string.Join("\n",
                "BITMAP 1 NEW 8, 4: TARGET BITMAP 1: FILL $FF00FF00: INK $FF0000FF: PLOT 1, 1",
                "BITMAP 1 SAVE \"gfxstmt.png\": BITMAP 1 SAVE \"gfxstmt.bmp\"",
                "BITMAP 1 SAVE \"gfxstmt.jpg\": BITMAP 1 SAVE \"gfxstmt.tga\"",
                "BITMAP 2 LOAD \"gfxstmt.png\": BITMAP 3 LOAD \"gfxstmt.bmp\"",
                "BITMAP 4 LOAD \"gfxstmt.jpg\": BITMAP 5 LOAD \"gfxstmt.tga\"",
                "BITMAP 6 LOAD \"gfxstmt.png\" RESCALE 16, 2",
                "BITMAP 7 NEW 4, 4: TARGET BITMAP 7: FILL $FF0000FF: FILTER BITMAP \"invert\"",
                "BITMAP 8 TEXTURE \"checkerboard\", \"8,8,4278190335,4278255360\"",
                "FONT 1 LOAD \"" + font + "\", 24",
                "BITMAP 9 NEW 100, 40: TARGET BITMAP 9: SET FONT 1: INK $FFFFFFFF: TEXT 0, 0, \"HELLO\"",
                "PRINT FONT.HEIGHT(1); \",\"; FONT.WIDTH(1, \"HELLO\")"));
            foreach (string name in new[] { "png", "bmp", "jpg", "tga" })
            {
                File.Delete(path("gfxstmt." + name));
            }

            // PNG, BMP and TGA keep the pixels exactly; JPEG keeps the size.
            foreach (int id in new[] { 2, 3, 5 })
            {
                Bitmap loaded = bitmap(id);
                Assert.Equal(new[] { 8, 4 }, new[] { loaded.Width, loaded.Height });
                Assert.Equal(Red, at(loaded, 1, 1));
                Assert.Equal(Green, at(loaded, 0, 0));
            }
            Assert.Equal(8, bitmap(4).Width);
            Bitmap rescaled = bitmap(6);
            Assert.Equal(new[] { 16, 2 }, new[] { rescaled.Width, rescaled.Height });
            Assert.Equal(Green, at(rescaled, 15, 1));

            Assert.Equal(0xFFFFFF00, at(bitmap(7), 2, 2));       // FILTER "invert" keeps alpha
            Bitmap texture = bitmap(8);
            Assert.IsType<Texture>(texture);
            Assert.Equal(new[] { Red, Green, Green, Red },
                new[] { at(texture, 0, 0), at(texture, 8, 0), at(texture, 0, 8), at(texture, 15, 15) });

            // The loaded font measures and draws the text.
            string[] metrics = lines.Last().Split(',');
            Assert.True(int.Parse(metrics[0]) > 20 && int.Parse(metrics[1]) > 50, string.Join("\n", lines));
            Assert.Contains(White, bitmap(9).Data);
        }

        [Fact]
        public void TilesetsTilemapsAndTheTextGridHoldTheirTiles()
        {
            run(string.Join("\n",
                "TILESET 1 NEW 8, 8: TARGET TILESET 1: CLEAR TILE 2, $FF0000FF: TILESET 1 MAP 65 TO 2",
                "BITMAP 1 NEW 32, 8: TARGET BITMAP 1: SET TILESET 1: BLIT TILES \"AA\" TO 16, 0 ALIGN 0, 1",
                "TILESET 1 SAVE \"gfxstmt.lts\": TILESET 2 LOAD \"gfxstmt.lts\"",
                "TILEMAP 1 NEW 10, 5, 2: TARGET TILEMAP 1: PUT TILE 1, 1, 7: PUT RECT FILL 0, 3, 2, 4, 9",
                "TILEMAP 1 SAVE \"gfxstmt.ltm\": TILEMAP 2 LOAD \"gfxstmt.ltm\": TILEMAP 3 COPY TILEMAP 2: TILEMAP 3 SET TILESET 1",
                "SCREEN TILEMAP 40, 25: TCLS 32: TLOCATE 3, 2: TPRINT \"AB\";",
                "TPOKE 0, 90, $FF0000FF, $FF00FF00, 1",
                "A$ = TCOPY$(2, 1, 3, 1): TPASTE 10, 5, A$",
                "TMIRROR 1: TFLIP 1: TROTATE 1: TLOCATE 1, 10: TPRINT \"C\";: TMIRROR 0: TFLIP 0: TROTATE 0"));
            File.Delete(path("gfxstmt.lts"));
            File.Delete(path("gfxstmt.ltm"));

            Tileset tileset = program.Run(() => view.Tilesets[2].Tileset);
            Assert.Equal(Red, program.Run(() => tileset.Image.Data[tileset.Y1[2] * tileset.Image.Width + tileset.X1[2] + 7]));
            // BLIT TILES draws the mapped tiles, centred on their drawn width.
            Bitmap stamped = bitmap(1);
            Assert.Equal(new[] { 0u, Red, Red, 0u }, new[] { at(stamped, 7, 0), at(stamped, 8, 0), at(stamped, 23, 7), at(stamped, 24, 0) });

            Tilemap tilemap = program.Run(() => view.Tilemaps[2].Tilemap);
            Assert.Equal(new[] { 10, 5 }, new[] { tilemap.Columns, tilemap.Rows });
            Assert.Equal(new[] { 7, 9, 9 }, program.Run(() => new[] { tilemap.GetTile(1, 1), tilemap.GetTile(0, 3), tilemap.GetTile(2, 4) }));
            Tilemap copy = program.Run(() => view.Tilemaps[3].Tilemap);
            Assert.Equal(7, program.Run(() => copy.GetTile(1, 1)));
            Assert.Same(program.Run(() => view.Tilesets[1].Tileset), program.Run(() => copy.Tileset));

            // The text grid: TLOCATE is 1-based, TPRINT writes the character tiles, TPOKE sets a
            // cell's tile, ink, highlight and attributes, TCOPY$/TPASTE copy cells, and
            // TMIRROR/TFLIP/TROTATE set the attributes of what is printed next.
            Tilemap grid = program.Run(() => view.Screen.FatTilemap.Tilemap);
            Assert.Equal(new[] { 65, 66, 65, 66 }, program.Run(() => new[] { grid.GetTile(2, 1), grid.GetTile(3, 1), grid.GetTile(10, 5), grid.GetTile(11, 5) }));
            Assert.Equal(new[] { 90u, Red, Green, 1u }, program.Run(() => new[] { (uint)grid.PeekTile(0), grid.PeekInk(0), grid.PeekHighlight(0), (uint)grid.PeekAttributes(0) }));
            Assert.Equal(7, program.Run(() => grid.PeekAttributes(9 * 40)));

            // TINPUT reads a line typed on the grid.
            var lines = new List<string>();
            program.RunProgramFile("SCREEN TILEMAP 40, 25\nTINPUT \"NAME? \"; N$\nPRINT \"GOT \" + N$\n", () =>
            {
                Tilemap input = null;
                program.WaitFor(() => (input = view.Screen.FatTilemap.Tilemap) != null && Program.Exec.BasicInterpreter.Sandbox.Focus == input, "TINPUT");
                program.Type("BOB");
            });
            Assert.Contains("GOT BOB", program.ScreenLines());
        }

        [Fact]
        public void SpritesMoveRotateScaleShowHideAndTakeAShader()
        {
            string shader = Program.AssetsPath + "Shaders/Grayscale.fs";
            run(string.Join("\n",
                "BITMAP 1 NEW 20, 20: SHADER 1 LOAD \"" + shader + "\"",
                "SPRITE 1 BIND BITMAP 1: SPRITE 1 MOVE 100, 50: SPRITE 1 MOVE RELATIVE 10, -10",
                "SPRITE 1 ROTATE 45 SCALE 2, 3 TINT $FF00FF00 PRIORITY 5 TAG \"HERO\" SHOW",
                "SPRITE 1 SET SHADER 1",
                "SPRITE 2 BIND BITMAP 1: SPRITE 2 SHOW: SPRITE 2 HIDE",
                "SPRITE 3 BIND BITMAP 1: SPRITE 3 MOVE TO 300, 200, 100"));

            Sprite sprite = program.Run(() => view.Sprites[1].Sprite);
            Shader shader1 = program.Run(() => view.Shaders[1].Shader);
            Assert.Equal(new[] { 110.0, 40.0, 45.0, 2.0, 3.0 }, program.Run(() => new[] { "x-position", "y-position", "z-rotate", "x-scale", "y-scale" }.Select(a => sprite.GetAttribute(a).CastToDouble()).ToArray()));
            Assert.Equal(Green, program.Run(() => sprite.GetAttribute("tint").CastToColor()));
            Assert.Equal(5, sprite.Priority);
            Assert.Equal(new[] { "HERO" }, sprite.Tags);
            Assert.True(sprite.IsVisible);
            Assert.Same(shader1, sprite.Shader);
            Assert.False(program.Run(() => view.Sprites[2].Sprite.IsVisible));

            // MOVE TO animates over 100 ms.
            Sprite moving = program.Run(() => view.Sprites[3].Sprite);
            program.WaitFor(() => moving.GetAttribute("x-position").CastToInt() == 300 && moving.GetAttribute("y-position").CastToInt() == 200, "SPRITE MOVE TO");

            // SET SHADER OFF goes back to the default shader; FREE empties the slot.
            run("SPRITE 1 SET SHADER OFF: SHADER 1 FREE: SPRITE 2 FREE");
            Assert.NotSame(shader1, sprite.Shader);
            Assert.NotNull(sprite.Shader);
            Assert.Null(program.Run(() => view.Shaders[1].Shader));
            Assert.Equal(BasicView.Mode.None, program.Run(() => view.Sprites[2].Mode));
        }

        [Fact]
        public void PixelOperatorsCombineTheInkWithThePixelBelow()
        {
            // Background $FF204060 under ink $80402010, one pixel per operator 1..16.
            run(string.Join("\n",
                "BITMAP 1 NEW 16, 2: TARGET BITMAP 1: FILL $FF204060",
                "FOR O = 1 TO 16: PIXEL OPERATOR O: INK $80402010: PLOT O - 1, 0: NEXT O",
                "PIXEL OPERATOR 1: PIXEL MASK $00FFFFFF: PLOT 0, 1: PIXEL MASK $FFFFFFFF",
                "BITMAP 2 NEW 4, 4: TARGET BITMAP 2: INK $FF0000FF: PLOT 1, 1",
                "PIXEL OPERATOR 16: INK $FF00FF00: PLOT 1, 1: PLOT 2, 2: PIXEL OPERATOR 1",
                "PRINT PIXEL.COLLISION($FF00FF00, $FF0000FF); PIXEL.COLLISION($FFFF0000, $FFFFFFFF)"));

            Bitmap ops = bitmap(1);
            uint[] expected =
            {
                0x80402010, // Write
                0xFF302F37, // Blend: the ink's alpha weighs the ink, and the opaque background stays opaque
                0x80202010, // Min
                0xFF404060, // Max
                0x80000000, // And
                0xFF606070, // Or
                0x7F606070, // Xor
                0xFF606070, // Add, clamped at 255
                0x7F002050, // Sub: the background less the ink
                0xBF303038, // Avg
                0x80080806, // Mult
                0xFF204060, // Zero: only onto black
                0x80402010, // Replace: only onto non-black
                0x80402010, // AlphaTest: the ink has alpha
                0x80402010, // Mask: the ink where the source has alpha
                0x80402010, // Collision
            };
            Assert.Equal(expected, Enumerable.Range(0, 16).Select(x => at(ops, x, 0)).ToArray());
            Assert.Equal(0xFF402010, at(ops, 0, 1)); // the mask keeps the background's alpha

            // The collision operator records the colours it drew over.
            Assert.Equal(new[] { Green, Green }, new[] { at(bitmap(2), 1, 1), at(bitmap(2), 2, 2) });
            Assert.Equal("-10", program.ScreenLines().Select(l => l.Trim()).Last(l => l != ""));
        }

        [Fact]
        public void ClipScrollRollAndSampleKeepToTheirBounds()
        {
            var lines = run(string.Join("\n",
                "BITMAP 1 NEW 32, 32: TARGET BITMAP 1: CLIP 10, 10, 20, 20: INK $FF0000FF",
                "RECT FILL 0, 0, 31, 31: LINE 0, 15, 31, 15: PLOT 5, 5: CIRCLE FILL 20, 20, 8",
                "BITMAP 2 NEW 8, 4: TARGET BITMAP 2: PLOT 0, 0: PLOT 7, 3",
                "SCROLL BITMAP RIGHT 1",
                "BITMAP 3 NEW 8, 4: TARGET BITMAP 3: PLOT 0, 0: PLOT 7, 3",
                "ROLL BITMAP RIGHT 1: ROLL BITMAP UP 1",
                "BITMAP 4 NEW 8, 4: TARGET BITMAP 4: PLOT 2, 1: PLOT 6, 1",
                "ROLL BITMAP LEFT 1 WINDOW 2, 0, 4, 3: SCROLL BITMAP DOWN 2 WINDOW 6, 0, 7, 3",
                "BITMAP 7 NEW 8, 4: TARGET BITMAP 7: PLOT 1, 0: ROLL BITMAP RIGHT 10",
                "BITMAP 8 NEW 8, 4: TARGET BITMAP 8: PLOT 1, 0: SCROLL BITMAP UP 9",
                "SCREEN TILEMAP 10, 4: PUT TILE 0, 0, 65: PUT TILE 9, 3, 66",
                "ROLL TILEMAP LEFT 1",
                "BITMAP 5 TEXTURE \"checkerboard\", \"64,64,4278190335,4278255360\": TARGET BITMAP 5",
                "PRINT SAMPLE(-0.1, 0.1) = SAMPLE(0.9, 1.1); SAMPLE(-0.1, 0.1) = POINT(230, 25)",
                "BITMAP 6 NEW 16, 16: TARGET BITMAP 6: VIEW FRUSTUM BITMAP 5, 0, 0, 0, 0.1, 0.5, 0.5"));

            // The clip holds every drawing statement to 10..20 on both axes.
            Bitmap clipped = bitmap(1);
            var drawn = Enumerable.Range(0, 32 * 32).Where(i => clipped.Data[i] != 0).ToList();
            Assert.Equal(11 * 11, drawn.Count);
            Assert.All(drawn, i => Assert.True(i % 32 >= 10 && i % 32 <= 20 && i / 32 >= 10 && i / 32 <= 20));

            // SCROLL drops what leaves the bitmap; ROLL brings it in on the other side.
            Bitmap scrolled = bitmap(2);
            Assert.Equal(new[] { 0u, Red, 0u }, new[] { at(scrolled, 0, 0), at(scrolled, 1, 0), at(scrolled, 0, 3) });
            Bitmap rolled = bitmap(3);
            Assert.Equal(new[] { Red, Red }, new[] { at(rolled, 1, 3), at(rolled, 0, 2) });
            Assert.Equal(2, rolled.Data.Count(p => p != 0));

            // A WINDOW moves only the pixels inside it, with the same wrap rule.
            Bitmap windowed = bitmap(4);
            Assert.Equal(new[] { Red, Red }, new[] { at(windowed, 4, 1), at(windowed, 6, 3) });
            Assert.Equal(2, windowed.Data.Count(p => p != 0));

            // A count past the bitmap's size wraps round for ROLL and clears it all for SCROLL.
            Assert.Equal(new[] { Red, 0u }, new[] { at(bitmap(7), 3, 0), at(bitmap(7), 1, 0) });
            Assert.All(bitmap(8).Data, p => Assert.Equal(0u, p));

            Tilemap grid = program.Run(() => view.Screen.FatTilemap.Tilemap);
            Assert.Equal(new[] { 65, 66 }, program.Run(() => new[] { grid.GetTile(9, 0), grid.GetTile(8, 3) }));

            // SAMPLE and VIEW FRUSTUM wrap texture coordinates, negative ones too.
            Assert.Equal("-1-1", lines.Last());
            Assert.Equal(15 * 16, bitmap(6).Data.Count(p => p != 0));
        }

        [Fact]
        public void SpriteHitsReportOverlapCirclesAndContainment()
        {
            var lines = run(string.Join("\n",
                "BITMAP 1 NEW 10, 10",
                "SPRITE 1 BIND BITMAP 1: SPRITE 1 MOVE 100, 100: SPRITE 1 CIRCLE 10: SPRITE 1 SHOW",
                "SPRITE 2 BIND BITMAP 1: SPRITE 2 MOVE 120, 100: SPRITE 2 CIRCLE 10: SPRITE 2 SHOW: SPRITE 2 TAG \"B\"",
                "PRINT SPRITE.HIT(1, 2)",
                "SPRITE 2 MOVE 105, 100: PRINT SPRITE.HIT(1, 2); \",\"; SPRITE.HIT(1); \",\"; SPRITE.HIT(1, \"B\"); \",\"; SPRITE.HIT(1, \"C\")",
                "SPRITE 2 MOVE 100, 100: SPRITE 2 CIRCLE 20: PRINT SPRITE.HIT(1, 2)",
                "SPRITE 2 HIDE: PRINT SPRITE.HIT(1, 2); \",\"; SPRITE.HIT(1)",
                "SPRITE 2 SHOW: SPRITE 2 MOVE 300, 300: PRINT SPRITE.HIT(1, 2)"));

            // Bit 1: the rectangles overlap; 2: the circles touch; 4: they overlap; 8: the other
            // circle holds this one. A hidden sprite hits nothing.
            Assert.Equal(new[] { "2", "5,5,5,0", "13", "0,0", "0" }, lines.Skip(lines.Count - 5));
        }

        [Fact]
        public void GraphicsStatementsReportTheInterpretersErrors()
        {
            var cases = new Dictionary<string, string>
            {
                ["PLOT 1, 1"] = "No Bitmap error",
                ["TCLS"] = "No Tilemap error",
                ["SPRITE 1 SHOW"] = "No Sprite error",
                ["SCREEN 9"] = "Illegal Quantity error",
                ["BITMAP 1 NEW 8, 8: TARGET BITMAP 1: CLIP 0, 0, 8, 8"] = "Illegal Quantity error",
                ["BITMAP 1 NEW 8, 8: SPRITE 1 BIND BITMAP 1: SPRITE 1 MOVE 100000, 1"] = "Illegal Quantity error",
                ["BITMAP 1 LOAD \"gfxstmt-none.png\""] = "File Not Found error",
                ["FONT 1 LOAD \"gfxstmt-none.ttf\", 20"] = "File Not Found error",
                ["SHADER 1 LOAD \"gfxstmt-none.fs\""] = "File Not Found error",
                ["BITMAP 1 NEW 8, 8: TARGET BITMAP 1: FILTER BITMAP \"nosuch\""] = "Valid Modifier Expected error",
                ["BITMAP 1 NEW 8, 8: TARGET BITMAP 1: FILTER BITMAP \"blur\", \"1\""] = "Invalid Number Of Arguments error",
                ["BITMAP 1 TEXTURE \"checkerboard\", \"8,8\""] = "Invalid Number Of Arguments error",
                ["BITMAP 1 TEXTURE \"subplasma\", \"1,4,0,0\""] = "Illegal Quantity error",
                ["SCREEN TILEMAP 40, 25: TLOCATE 99, 1"] = "Illegal Quantity error",
                ["BLIT"] = "Valid Modifier Expected error",
            };
            foreach (var c in cases)
            {
                var lines = run(c.Key);
                Assert.True(lines.Any(l => l.StartsWith(c.Value + " in line")), c.Key + " gave:\n" + string.Join("\n", lines));
                program.TypeLine("CLEAR ALL");
            }

            // A save that fails leaves the bitmap modified.
            Assert.Contains(run("BITMAP 1 NEW 8, 8: TARGET BITMAP 1: PLOT 1, 1: BITMAP 1 SAVE \"gfxstmt-none/x.png\""), l => l.StartsWith("Illegal Operation error in line"));
            Assert.True(bitmap(1).IsModified);
        }
    }
}

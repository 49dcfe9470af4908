/*
 * Records 2D drawing commands into two vertex buffers plus a list of draw instructions, and
 * replays them later through Ortho.DrawList. Untextured shapes and marker records (ghost
 * rectangles, depth links and regions, clip begins) append 8-float records to list1. Sprites,
 * tiles and text append 8-float textured vertices to list2. Consecutive compatible commands are
 * merged into one instruction by raising its Count. When a buffer nears STACK_LIMIT floats, nest
 * moves the current batch into the nested lists and starts a new one. Compile must run before
 * DrawList can draw the current batch, and resources used by commands stay retained in the object
 * pool until Clear or shutdown.
 */
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;
using static BrivoZo.Sprockets.Graphics.Ortho;

namespace BrivoZo.Liquid
{
   public class DisplayList:Object
   {
      /// <summary>
      /// Current ink colour, each component in 0..1 and white by default; it is copied into every
      /// vertex appended after it is set.
      /// </summary>
      protected float r;
      protected float g;
      protected float b;
      protected float a;

      /// <summary>
      /// Added to the integer coordinates of points, lines and outlines; fills and textured quads
      /// are not offset.
      /// </summary>
      private const float PIXEL_CENTER=0.375f;

      /// <summary>
      /// Untextured stream with 8 floats per vertex (x, y, r, g, b, a, then two zeros), so
      /// instruction Index values count in 8-float units.
      /// </summary>
      protected List<float> list1;
      /// <summary>
      /// Textured stream with the same 8-float layout, but the last two slots hold u and v.
      /// </summary>
      protected List<float> list2;

      protected List<DrawInstruction> drawInstructions;
      /// <summary>
      /// Arrays taken from list1 and list2 by Compile; null until then and again after nest or
      /// Clear.
      /// </summary>
      protected float[] data1;
      protected float[] data2;

      /// <summary>
      /// Batches moved out by nest; entry i of all three lists belongs to the same batch.
      /// </summary>
      protected List<List<DrawInstruction>> nestedDrawInstructions;
      protected List<float[]> nestedData1;
      protected List<float[]> nestedData2;

      /// <summary>
      /// Current tileset and font; each is held through ObjectPool.Copy and released with Free when
      /// it is replaced.
      /// </summary>
      protected Tileset tileset;
      protected Font font;

      /// <summary>
      /// Resources referenced by recorded commands, each retained once so it outlives the command
      /// until the list is cleared.
      /// </summary>
      protected List<Image> images;
      protected List<Tileset> tilesets;
      protected List<Font> fonts;

      /// <summary>
      /// Float count per buffer that triggers nest; at 8 floats per vertex this is 1048576
      /// vertices.
      /// </summary>
      private const int STACK_LIMIT=8388608;

      public DisplayList(Sandbox sandbox,int id):base(sandbox,id)
      {
      }

      public override string Inspect()
      {
         return "DisplayList";
      }

      /// <summary>
      /// Resets ink to white and the buffers to empty, and loads a default resource font when none
      /// is passed; SetFont then takes the list's own pool reference.
      /// </summary>
      public void Constructor(Font font=null)
      {
         base.Constructor();

         r=1.0f;
         g=1.0f;
         b=1.0f;
         a=1.0f;

         list1=new List<float>();
         list2=new List<float>();

         drawInstructions=new List<DrawInstruction>();
         data1=null;
         data2=null;

         nestedDrawInstructions=new List<List<DrawInstruction>>();
         nestedData1=new List<float[]>();
         nestedData2=new List<float[]>();

         tileset=null;
         if(font==null)
            font=sandbox.GetResourceFont("Code",15,FontFamily.Style.Regular);
         SetFont(font);

         images=new List<Image>();
         tilesets=new List<Tileset>();
         fonts=new List<Font>();
      }

      /// <summary>
      /// Moves the current batch into the nested lists, already as arrays, so nested batches never
      /// need Compile. The new batch starts at offset 0, so later Index values start from zero
      /// again.
      /// </summary>
      private void nest()
      {
         List<DrawInstruction> instructions=drawInstructions.Clone();
         float[] d1=list1.ToArray();
         float[] d2=list2.ToArray();

         nestedDrawInstructions.Add(instructions);
         nestedData1.Add(d1);
         nestedData2.Add(d2);

         list1.Clear();
         list2.Clear();

         drawInstructions.Clear();
         data1=null;
         data2=null;
      }

      #region Resource management
      /// <summary>
      /// Frees every retained image once, matching the single Copy made by addImage.
      /// </summary>
      private void clearImages()
      {
         foreach(var image in images)
            sandbox.ObjectPool.Free(image);
         images.Clear();
      }

      private void clearTilesets()
      {
         foreach(var image in tilesets)
            sandbox.ObjectPool.Free(image);
         tilesets.Clear();
      }

      private void clearFonts()
      {
         foreach(var font in fonts)
            sandbox.ObjectPool.Free(font);
         fonts.Clear();
      }

      /// <summary>
      /// The Contains check keeps one pool reference per distinct image however many times it is
      /// stamped, so the single Free in clearImages balances it.
      /// </summary>
      private void addImage(Image image)
      {
         if(!images.Contains(image))
         {
            sandbox.ObjectPool.Copy(image);
            images.Add(image);
         }
      }

      private void addTileset(Tileset tileset)
      {
         if(!tilesets.Contains(tileset))
         {
            sandbox.ObjectPool.Copy(tileset);
            tilesets.Add(tileset);
         }
      }

      private void addFont(Font font)
      {
         if(!fonts.Contains(font))
         {
            sandbox.ObjectPool.Copy(font);
            fonts.Add(font);
         }
      }
      #endregion

      #region Ink Color Property
      /// <summary>
      /// Packs the colour with red in the low byte, as 0xAABBGGRR. Example: r=1, g=0.5, b=0, a=1
      /// gives 255, 127 (truncated from 127.5), 0, 255, which is 0xFF007FFF. Because of truncation,
      /// a round trip can shift a component slightly (127/255 ≈ 0.498).
      /// </summary>
      public uint Ink
      {
         get
         {
            uint ri=(uint)(r*255);
            uint gi=(uint)(g*255);
            uint bi=(uint)(b*255);
            uint ai=(uint)(a*255);

            return ((ri<<0)|(gi<<8)|(bi<<16)|(ai<<24));
         }
         // Example: 0x80FF0000 gives red 0, green 0, blue 1 and alpha 128/255 ≈ 0.502.
         set
         {
            uint val=(uint)value;
            uint ri=(val>>0)&0xFF;
            uint gi=(val>>8)&0xFF;
            uint bi=(val>>16)&0xFF;
            uint ai=(val>>24)&0xFF;

            r=(float)ri/255.0f;
            g=(float)gi/255.0f;
            b=(float)bi/255.0f;
            a=(float)ai/255.0f;
         }
      }
      #endregion

      #region Low-level commands
      /// <summary>
      /// Zero texture coordinates pad the record so list1 shares the 8-float layout of list2.
      /// </summary>
      private void addPosColor(float x,float y)
      {
         list1.Add(x);list1.Add(y);
         list1.Add(r);list1.Add(g);list1.Add(b);list1.Add(a);
         list1.Add(0);list1.Add(0);
      }

      private void addPosColorTexCoord(float x,float y,float u,float v)
      {
         list2.Add(x);list2.Add(y);
         list2.Add(r);list2.Add(g);list2.Add(b);list2.Add(a);
         list2.Add(u);list2.Add(v);
      }

      /// <summary>
      /// Appends a marker record rather than a vertex: both corners go in the first four slots, and
      /// Count 0 leaves its meaning to Ortho.DrawList. It is never merged.
      /// </summary>
      private void ghostRectangle(int x1,int y1,int x2,int y2)
      {
         if(list1.Count+8>=STACK_LIMIT)
            nest();

         drawInstructions.Add(new DrawInstruction()
         {
            Tool=Tool.GhostRectangle,
            PrimitiveType=PrimitiveType.Points,
            Index=list1.Count/8,
            Count=0,
            IsTextureMapped=false,
            Handle=0,
         });

         list1.Add(x1);
         list1.Add(y1);
         list1.Add(x2);
         list1.Add(y2);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
      }

      private void sprite(int x,int y,GLTexture texture,float tx1,float ty1,float tx2,float ty2,
         bool isCentered=false)
      {
         // 48 floats is 6 vertices of 8 floats. The quad merges into the previous instruction only
         // when that one is also a sprite with the same texture handle.
         if(list2.Count+48>=STACK_LIMIT)
            nest();

         int handle=texture.Handle;
         int i=drawInstructions.Count;
         if(i>0&&drawInstructions[i-1].Tool==Tool.Sprite&&drawInstructions[i-1].Handle==handle)
            drawInstructions[i-1].Count+=6;
         else
         {
            drawInstructions.Add(new DrawInstruction()
            {
               Tool=Tool.Sprite,
               PrimitiveType=PrimitiveType.Triangles,
               Index=list2.Count/8,
               Count=6,
               IsTextureMapped=true,
               Handle=handle,
            });
         }

         // Example: a 32×16 texture centred at (100,50) spans x 84..116 and y 42..58; integer
         // halving drops the odd pixel of odd sizes.
         int pw=texture.Width;
         int ph=texture.Height;
         int x1=(isCentered)? x-pw/2: x;
         int y1=(isCentered)? y-ph/2: y;
         int x2=x1+pw;
         int y2=y1+ph;

         // Two triangles, (x1,y2),(x2,y1),(x1,y1) and (x1,y2),(x2,y2),(x2,y1), cover the quad with
         // matching texture corners.
         addPosColorTexCoord(x1,y2,tx1,ty2);
         addPosColorTexCoord(x2,y1,tx2,ty1);
         addPosColorTexCoord(x1,y1,tx1,ty1);

         addPosColorTexCoord(x1,y2,tx1,ty2);
         addPosColorTexCoord(x2,y2,tx2,ty2);
         addPosColorTexCoord(x2,y1,tx2,ty1);
      }

      private void tile(int x,int y,GLTileset tileset,int index)
      {
         // Tile quads share Tool.Tile with tiles(), so single tiles and tile strings on the same
         // texture merge into one instruction.
         if(list2.Count+48>=STACK_LIMIT)
            nest();

         int handle=tileset.Texture.Handle;
         int i=drawInstructions.Count;
         if(i>0&&drawInstructions[i-1].Tool==Tool.Tile&&drawInstructions[i-1].Handle==handle)
            drawInstructions[i-1].Count+=6;
         else
         {
            drawInstructions.Add(new DrawInstruction()
            {
               Tool=Tool.Tile,
               PrimitiveType=PrimitiveType.Triangles,
               Index=list2.Count/8,
               Count=6,
               IsTextureMapped=true,
               Handle=handle,
            });
         }

         // The quad size comes from the tileset's pixel size, and the texture rectangle comes from
         // the tile entry selected by index.
         GLTile glt=tileset.Tiles[index];
         int x1=x;
         int y1=y;
         int x2=x1+tileset.PixelWidth;
         int y2=y1+tileset.PixelHeight;
         float tx1=glt.TX1;
         float ty1=glt.TY1;
         float tx2=glt.TX2;
         float ty2=glt.TY2;

         addPosColorTexCoord(x1,y2,tx1,ty2);
         addPosColorTexCoord(x2,y1,tx2,ty1);
         addPosColorTexCoord(x1,y1,tx1,ty1);

         addPosColorTexCoord(x1,y2,tx1,ty2);
         addPosColorTexCoord(x2,y2,tx2,ty2);
         addPosColorTexCoord(x2,y1,tx2,ty1);
      }

      private void tiles(int x,int y,GLTileset tileset,string tiles)
      {
         // Room for the whole string is checked up front, so one string is never split across two
         // batches.
         if(list2.Count+tiles.Length*6*8>=STACK_LIMIT)
            nest();

         int handle=tileset.Texture.Handle;
         int i=drawInstructions.Count;
         if(i>0&&drawInstructions[i-1].Tool==Tool.Tile&&drawInstructions[i-1].Handle==handle)
            drawInstructions[i-1].Count+=tiles.Length*6;
         else
         {
            drawInstructions.Add(new DrawInstruction()
            {
               Tool=Tool.Tile,
               PrimitiveType=PrimitiveType.Triangles,
               Index=list2.Count/8,
               Count=tiles.Length*6,
               IsTextureMapped=true,
               Handle=handle,
            });
         }

         // Each character indexes tileset.Tiles directly, and tiles run left to right on one row.
         // Example: three tiles 8 pixels wide starting at x=10 land at 10, 18 and 26.
         foreach(var c in tiles)
         {
            GLTile glt=tileset.Tiles[c];
            int x1=x;
            int y1=y;
            int x2=x1+tileset.PixelWidth;
            int y2=y1+tileset.PixelHeight;
            float tx1=glt.TX1;
            float ty1=glt.TY1;
            float tx2=glt.TX2;
            float ty2=glt.TY2;

            addPosColorTexCoord(x1,y2,tx1,ty2);
            addPosColorTexCoord(x2,y1,tx2,ty1);
            addPosColorTexCoord(x1,y1,tx1,ty1);

            addPosColorTexCoord(x1,y2,tx1,ty2);
            addPosColorTexCoord(x2,y2,tx2,ty2);
            addPosColorTexCoord(x2,y1,tx2,ty1);

            x+=tileset.PixelWidth;
         }
      }

      private void print(int x,int y,GLFont font,string text)
      {
         // As with tiles, the whole string's vertices are reserved in a single check and counted
         // into one instruction.
         if(list2.Count+text.Length*6*8>=STACK_LIMIT)
            nest();

         int handle=font.Texture.Handle;
         int i=drawInstructions.Count;
         if(i>0&&drawInstructions[i-1].Tool==Tool.Text&&drawInstructions[i-1].Handle==handle)
            drawInstructions[i-1].Count+=text.Length*6;
         else
         {
            drawInstructions.Add(new DrawInstruction()
            {
               Tool=Tool.Text,
               PrimitiveType=PrimitiveType.Triangles,
               Index=list2.Count/8,
               Count=text.Length*6,
               IsTextureMapped=true,
               Handle=handle,
            });
         }

         foreach(var c in text)
         {
            GLCharacter glc=font.Characters[c];
            GLTile glt=font.Tiles[c];
            // The bearing X shifts the glyph's left edge, and the quad takes its size from the
            // glyph's own texture.
            int x1=x+glc.Bearing.X;
            // Character 0x48's vertical bearing is the reference, so a glyph with a smaller
            // Bearing.Y is placed lower by the difference, keeping glyph tops and bottoms
            // consistent across the line.
            int y1=y+(font.Characters[0x48].Bearing.Y-glc.Bearing.Y);
            int x2=x1+glc.Texture.Width;
            int y2=y1+glc.Texture.Height;
            float tx1=glt.TX1;
            float ty1=glt.TY1;
            float tx2=glt.TX2;
            float ty2=glt.TY2;

            addPosColorTexCoord(x1,y2,tx1,ty2);
            addPosColorTexCoord(x2,y1,tx2,ty1);
            addPosColorTexCoord(x1,y1,tx1,ty1);

            addPosColorTexCoord(x1,y2,tx1,ty2);
            addPosColorTexCoord(x2,y2,tx2,ty2);
            addPosColorTexCoord(x2,y1,tx2,ty1);

            // Advances by the glyph's advance rather than its bitmap width.
            x+=glc.Advance;
         }
      }

      /// <summary>
      /// Marker record holding id and region in its first two slots; Count 0 means no vertices are
      /// drawn from it directly.
      /// </summary>
      private void depthLink(int id,int region=0)
      {
         if(list1.Count+8>=STACK_LIMIT)
            nest();

         drawInstructions.Add(new DrawInstruction()
         {
            Tool=Tool.DepthLink,
            PrimitiveType=PrimitiveType.Points,
            Index=list1.Count/8,
            Count=0,
            IsTextureMapped=false,
            Handle=0,
         });

         list1.Add(id);
         list1.Add(region);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
      }

      /// <summary>
      /// Marker record holding only the region number in its first slot.
      /// </summary>
      private void depthRegion(int region=0)
      {
         if(list1.Count+8>=STACK_LIMIT)
            nest();

         drawInstructions.Add(new DrawInstruction()
         {
            Tool=Tool.DepthRegion,
            PrimitiveType=PrimitiveType.Points,
            Index=list1.Count/8,
            Count=0,
            IsTextureMapped=false,
            Handle=0,
         });

         list1.Add(region);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
      }

      /// <summary>
      /// Writes two 8-float records to list1: first the corners and the unpacked colour, then id
      /// and region.
      /// </summary>
      private void clipBegin(int x1,int y1,int x2,int y2,uint color,int id,int region=0)
      {
         if(list2.Count+16>=STACK_LIMIT)
            nest();

         drawInstructions.Add(new DrawInstruction()
         {
            Tool=Tool.ClipBegin,
            PrimitiveType=PrimitiveType.Points,
            Index=list1.Count/8,
            Count=0,
            IsTextureMapped=false,
            Handle=0,
         });

         // These locals shadow the ink fields, so the ink colour is unchanged. The colour is
         // unpacked with red in the low byte, the same layout as Ink.
         uint r=(uint)((color>>0 )&0xFF);
         uint g=(uint)((color>>8 )&0xFF);
         uint b=(uint)((color>>16)&0xFF);
         uint a=(uint)((color>>24));

         list1.Add(x1);
         list1.Add(y1);
         list1.Add(x2);
         list1.Add(y2);
         list1.Add((float)r/255.0f);
         list1.Add((float)g/255.0f);
         list1.Add((float)b/255.0f);
         list1.Add((float)a/255.0f);
         list1.Add(id);
         list1.Add(region);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
         list1.Add(0);
      }

      /// <summary>
      /// Appends no data and does no capacity check; Index records the list1 offset at the point
      /// the clip ends.
      /// </summary>
      private void clipEnd()
      {
         drawInstructions.Add(new DrawInstruction()
         {
            Tool=Tool.ClipEnd,
            PrimitiveType=PrimitiveType.Quads,
            Index=list1.Count/8,
            Count=0,
            IsTextureMapped=false,
            Handle=0,
         });
      }
      #endregion

      #region Public API
      /// <summary>
      /// Drops all batches and compiled arrays, resets ink to white and releases retained
      /// resources; the current tileset and font are kept.
      /// </summary>
      public void Clear()
      {
         r=1.0f;
         g=1.0f;
         b=1.0f;
         a=1.0f;

         list1.Clear();
         list2.Clear();

         drawInstructions.Clear();
         data1=null;
         data2=null;

         nestedDrawInstructions.Clear();
         nestedData1.Clear();
         nestedData2.Clear();

         clearImages();
         clearTilesets();
         clearFonts();
      }

      /// <summary>
      /// Consecutive plots merge into one Points instruction, one vertex each.
      /// </summary>
      public void Plot(int x,int y)
      {
         if(list1.Count+8>=STACK_LIMIT)
            nest();

         int i=drawInstructions.Count;
         if(i>0&&drawInstructions[i-1].Tool==Tool.Point)
            drawInstructions[i-1].Count++;
         else
         {
            drawInstructions.Add(new DrawInstruction()
            {
               Tool=Tool.Point,
               PrimitiveType=PrimitiveType.Points,
               Index=list1.Count/8,
               Count=1,
               IsTextureMapped=false,
               Handle=0,
            });
         }

         addPosColor(x+PIXEL_CENTER,y+PIXEL_CENTER);
      }

      /// <summary>
      /// Consecutive lines merge, because Lines pairs vertices two at a time.
      /// </summary>
      public void Line(int x1,int y1,int x2,int y2)
      {
         if(list1.Count+16>=STACK_LIMIT)
            nest();

         int i=drawInstructions.Count;
         if(i>0&&drawInstructions[i-1].Tool==Tool.Line)
            drawInstructions[i-1].Count+=2;
         else
         {
            drawInstructions.Add(new DrawInstruction()
            {
               Tool=Tool.Line,
               PrimitiveType=PrimitiveType.Lines,
               Index=list1.Count/8,
               Count=2,
               IsTextureMapped=false,
               Handle=0,
            });
         }

         addPosColor(x1+PIXEL_CENTER,y1+PIXEL_CENTER);
         addPosColor(x2+PIXEL_CENTER,y2+PIXEL_CENTER);
      }

      /// <summary>
      /// Not merged: each outline is a LineLoop, and merging would join separate triangles into one
      /// loop.
      /// </summary>
      public void Triangle(int x1,int y1,int x2,int y2,int x3,int y3)
      {
         if(list1.Count+24>=STACK_LIMIT)
            nest();

         drawInstructions.Add(new DrawInstruction()
         {
            Tool=Tool.Triangle,
            PrimitiveType=PrimitiveType.LineLoop,
            Index=list1.Count/8,
            Count=3,
            IsTextureMapped=false,
            Handle=0,
         });

         addPosColor(x1+PIXEL_CENTER,y1+PIXEL_CENTER);
         addPosColor(x2+PIXEL_CENTER,y2+PIXEL_CENTER);
         addPosColor(x3+PIXEL_CENTER,y3+PIXEL_CENTER);
      }

      /// <summary>
      /// Fills merge freely, since Triangles consumes vertices in independent groups of three.
      /// </summary>
      public void TriangleFill(int x1,int y1,int x2,int y2,int x3,int y3)
      {
         if(list1.Count+24>=STACK_LIMIT)
            nest();

         int i=drawInstructions.Count;
         if(i>0&&drawInstructions[i-1].Tool==Tool.TriangleFill)
            drawInstructions[i-1].Count+=3;
         else
         {
            drawInstructions.Add(new DrawInstruction()
            {
               Tool=Tool.TriangleFill,
               PrimitiveType=PrimitiveType.Triangles,
               Index=list1.Count/8,
               Count=3,
               IsTextureMapped=false,
               Handle=0,
            });
         }

         addPosColor(x1,y1);
         addPosColor(x2,y2);
         addPosColor(x3,y3);
      }

      /// <summary>
      /// Corners are not normalised here; the four offset vertices trace the outline in order.
      /// </summary>
      public void Rectangle(int x1,int y1,int x2,int y2)
      {
         if(list1.Count+32>=STACK_LIMIT)
            nest();

         drawInstructions.Add(new DrawInstruction()
         {
            Tool=Tool.Rectangle,
            PrimitiveType=PrimitiveType.LineLoop,
            Index=list1.Count/8,
            Count=4,
            IsTextureMapped=false,
            Handle=0,
         });

         addPosColor(x1+PIXEL_CENTER,y1+PIXEL_CENTER);
         addPosColor(x1+PIXEL_CENTER,y2+PIXEL_CENTER);
         addPosColor(x2+PIXEL_CENTER,y2+PIXEL_CENTER);
         addPosColor(x2+PIXEL_CENTER,y1+PIXEL_CENTER);
      }

      /// <summary>
      /// Corners are sorted, then the far edges are pushed out by one so both corners are inside
      /// the fill. Example: (2,3)-(0,1) becomes x 0..3 and y 1..4, which covers 3×3 pixels.
      /// </summary>
      public void RectangleFill(int x1,int y1,int x2,int y2)
      {
         if(list1.Count+48>=STACK_LIMIT)
            nest();

         int i=drawInstructions.Count;
         if(i>0&&drawInstructions[i-1].Tool==Tool.RectangleFill)
            drawInstructions[i-1].Count+=6;
         else
         {
            drawInstructions.Add(new DrawInstruction()
            {
               Tool=Tool.RectangleFill,
               PrimitiveType=PrimitiveType.Triangles,
               Index=list1.Count/8,
               Count=6,
               IsTextureMapped=false,
               Handle=0,
            });
         }

         if(x1>x2)
            Util.Swap(ref x1,ref x2);
         if(y1>y2)
            Util.Swap(ref y1,ref y2);
         x2++;
         y2++;

         addPosColor(x1,y2);
         addPosColor(x2,y1);
         addPosColor(x1,y1);

         addPosColor(x1,y2);
         addPosColor(x2,y2);
         addPosColor(x2,y1);
      }

      public void GhostRectangle(int x1,int y1,int x2,int y2)
      {
         ghostRectangle(x1,y1,x2,y2);
      }

      public void Circle(int cx,int cy,int radius)
      {
         Ellipse(cx,cy,radius,radius);
      }

      public void CircleFill(int cx,int cy,int radius)
      {
         EllipseFill(cx,cy,radius,radius);
      }

      /// <summary>
      /// 72 rim vertices 5 degrees apart, 576 floats, drawn as a closed loop with no offset.
      /// </summary>
      public void Ellipse(int cx,int cy,int xRadius,int yRadius)
      {
         if(list1.Count+576>=STACK_LIMIT)
            nest();

         drawInstructions.Add(new DrawInstruction()
         {
            Tool=Tool.Ellipse,
            PrimitiveType=PrimitiveType.LineLoop,
            Index=list1.Count/8,
            Count=72,
            IsTextureMapped=false,
            Handle=0,
         });

         const double TWOPI=2.0*Math.PI;
         for(int i=0;i<72;i++)
         {
            float x=(float)(xRadius*Math.Cos(i*TWOPI/72));
            float y=(float)(yRadius*Math.Sin(i*TWOPI/72));
            addPosColor(cx+x,cy+y);
         }
      }

      /// <summary>
      /// A centre vertex plus 73 rim vertices. The i=72 vertex repeats the first one to close the
      /// fan, giving 74 vertices and 592 floats.
      /// </summary>
      public void EllipseFill(int cx,int cy,int xRadius,int yRadius)
      {
         if(list1.Count+592>=STACK_LIMIT)
            nest();

         drawInstructions.Add(new DrawInstruction()
         {
            Tool=Tool.EllipseFill,
            PrimitiveType=PrimitiveType.TriangleFan,
            Index=list1.Count/8,
            Count=74,
            IsTextureMapped=false,
            Handle=0,
         });

         const double TWOPI=2.0*Math.PI;
         addPosColor(cx,cy);
         for(int i=0;i<=72;i++)
         {
            float x=(float)(xRadius*Math.Cos(i*TWOPI/72));
            float y=(float)(yRadius*Math.Sin(i*TWOPI/72));
            addPosColor(cx+x,cy+y);
         }
      }

      /// <summary>
      /// Draws 32 vertices as a strip; 256 floats.
      /// </summary>
      public void BezierCurve(int x0,int y0,int x1,int y1,int x2,int y2,int x3,int y3)
      {
         if(list1.Count+256>=STACK_LIMIT)
            nest();

         drawInstructions.Add(new DrawInstruction()
         {
            Tool=Tool.BezierCurve,
            PrimitiveType=PrimitiveType.LineStrip,
            Index=list1.Count/8,
            Count=32,
            IsTextureMapped=false,
            Handle=0,
         });

         //Cx = 3(P1 - P0)
         //Bx = 3(P2 - P1) - Cx
         //Ax = P3 - P0 - Cx - Bx
         //XX(t) = Ax*t^3 + Bx*t^2 + Cx*t + Csx
         //YY(t) = Ay*t^3 + By*t^2 + Cy*t + Csy
         double cx=3.0*(x1-x0);
         double bx=3.0*(x2-x1)-cx;
         double ax=x3-x0-cx-bx;

         double cy=3.0*(y1-y0);
         double by=3.0*(y2-y1)-cy;
         double ay=y3-y0-cy-by;

         // Steps of 1/31 mean i=31 reaches t=1, where ax+bx+cx+x0 equals x3, so the strip ends
         // exactly on the last control point.
         const double stepSize=1.0/31;
         addPosColor(x0,y0);
         for(int i=1;i<32;i++)
         {
            double t=i*stepSize;
            double t2=t*t;
            double t3=t2*t;

            float x=(float)(ax*t3+bx*t2+cx*t+x0);
            float y=(float)(ay*t3+by*t2+cy*t+y0);
            addPosColor(x,y);
         }
      }

      /// <summary>
      /// A null image raises an error and records nothing. Otherwise the image is retained for the
      /// list and synced before its texture is used, with texture coordinates covering the whole
      /// texture.
      /// </summary>
      public void Stamp(int x,int y,Image image,bool isCentered=false)
      {
         if(image==null)
         {
            RaiseError(ErrorCode.NullObject,"");
            return;
         }

         addImage(image);
         image.Sync();
         sprite(x,y,image.GLTexture,0.0f,0.0f,1.0f,1.0f,isCentered);
      }

      /// <summary>
      /// Passing the current tileset again does nothing. Otherwise the old one is released and the
      /// list holds the object returned by ObjectPool.Copy.
      /// </summary>
      public void SetTileset(Tileset tileset)
      {
         if(tileset==null)
         {
            RaiseError(ErrorCode.NullObject,"");
            return;
         }

         if(this.tileset!=tileset)
         {
            sandbox.ObjectPool.Free(this.tileset);
            this.tileset=null;
            this.tileset=sandbox.ObjectPool.Copy(tileset) as Tileset;
         }
      }

      /// <summary>
      /// Raises an error when no tileset has been set. The current tileset is also retained in the
      /// tilesets list, so the command keeps it even if SetTileset later replaces it.
      /// </summary>
      public void Tile(int x,int y,int tile)
      {
         if(tileset==null)
         {
            RaiseError(ErrorCode.NullObject,"");
            return;
         }

         addTileset(tileset);
         tileset.Image.Sync();
         this.tile(x,y,tileset.GLTileset,tile);
      }

      public void Tiles(int x,int y,string text)
      {
         if(tileset==null)
         {
            RaiseError(ErrorCode.NullObject,"");
            return;
         }

         addTileset(tileset);
         tileset.Image.Sync();
         // Text is first mapped through LookupChars, and each resulting character is used as a
         // tile index.
         string chars=tileset.LookupChars(text);
         tiles(x,y,tileset.GLTileset,chars);
      }

      public void SetFont(Font font)
      {
         if(font==null)
         {
            RaiseError(ErrorCode.NullObject,"");
            return;
         }

         if(this.font!=font)
         {
            sandbox.ObjectPool.Free(this.font);
            this.font=null;
            this.font=sandbox.ObjectPool.Copy(font) as Font;
         }
      }

      /// <summary>
      /// The font is retained before the empty-text check, so even an empty print keeps a reference
      /// until Clear.
      /// </summary>
      public void Print(int x,int y,string text,HorizontalAlignment hAlign=HorizontalAlignment.Left,
         VerticalAlignment vAlign=VerticalAlignment.Top)
      {
         if(font==null)
         {
            RaiseError(ErrorCode.NullObject,"");
            return;
         }

         addFont(font);
         if(text.Length==0)
            return;

         int w=font.GetWidth(text);
         int h=font.GetHeight();

         // Alignment uses integer halving. Example: a width of 101 moves a centred string left by
         // 50.
         switch(hAlign)
         {
         case HorizontalAlignment.Center:
            x-=w/2;
            break;
         case HorizontalAlignment.Right:
            x-=w;
            break;
         case HorizontalAlignment.Left:
            break;
         }

         switch(vAlign)
         {
         case VerticalAlignment.Center:
            y-=h/2;
            break;
         case VerticalAlignment.Bottom:
            y-=h;
            break;
         case VerticalAlignment.Top:
            break;
         }

         print(x,y,font.GLFont,text);
      }

      public void DepthLink(int id,int region=0)
      {
         depthLink(id,region);
      }

      public void DepthRegion(int region=0)
      {
         depthRegion(region);
      }

      public void ClipBegin(int x1,int y1,int x2,int y2,uint color,int id,int node=0)
      {
         clipBegin(x1,y1,x2,y2,color,id,node);
      }

      public void ClipEnd()
      {
         clipEnd();
      }

      /// <summary>
      /// Takes snapshots of the buffers; commands recorded afterwards are not in data1 or data2
      /// until Compile runs again.
      /// </summary>
      public void Compile()
      {
         data1=list1.ToArray();
         data2=list2.ToArray();
      }

      /// <summary>
      /// Draws nested batches in the order they were made, then the current batch. Any batch with
      /// null arrays or no instructions is skipped.
      /// </summary>
      public void DrawList()
      {
         for(int i=0;i<nestedDrawInstructions.Count;i++)
         {
            float[] d1=nestedData1[i];
            float[] d2=nestedData2[i];
            List<DrawInstruction> instructions=nestedDrawInstructions[i];
            if(d1!=null&&d2!=null&&instructions.Count>0)
               Sprockets.Graphics.Ortho.DrawList(d1,d2,instructions);
         }

         if(data1!=null&&data2!=null&&drawInstructions.Count>0)
            Sprockets.Graphics.Ortho.DrawList(data1,data2,drawInstructions);
      }
      #endregion

      #region Destructor
      /// <summary>
      /// Releases the current tileset and font and every retained resource before base.shutdown,
      /// then drops all references.
      /// </summary>
      protected override void shutdown()
      {
         sandbox.ObjectPool.Free(tileset);
         tileset=null;
         sandbox.ObjectPool.Free(font);
         font=null;

         clearImages();
         clearTilesets();
         clearFonts();

         base.shutdown();

         list1=null;
         list2=null;

         drawInstructions=null;
         data1=null;
         data2=null;

         nestedDrawInstructions=null;
         nestedData1=null;
         nestedData2=null;

         images=null;
         tilesets=null;
         fonts=null;
      }
      #endregion
   }
}

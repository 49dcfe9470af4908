/*
 * Records 3D geometry one vertex at a time into float lists and replays it through
 * Perspective.DrawList. Callers set the color, texture coordinate and texture state, then wrap
 * Vertex calls in Begin and End, which group the vertices into DrawInstruction runs. Compile must
 * run before DrawList, because DrawList skips the live segment while data1 or data2 is null.
 * Untextured vertices go to list1 and textured ones to list2, ten floats each. When list1 nears
 * STACK_LIMIT, the live segment moves into the nested lists and recording restarts at index zero.
 */
using OpenTK.Graphics.OpenGL;
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;
using static BrivoZo.Sprockets.Graphics.Perspective;

namespace BrivoZo.Liquid
{
    public class DisplayList3D : BrivoZo.Liquid.Object
    {
        /// <summary>
        /// At ten floats per vertex, 10485760 floats is 1048576 vertices.
        /// </summary>
        private const int STACK_LIMIT = 10485760; //Number of floats to reach until a new array is stacked
        protected OpenTK.Graphics.OpenGL.PrimitiveType mode;
		protected float r;
		protected float g;
		protected float b;
		protected float a;
        protected float u;
        protected float v;
        protected int index;
		protected int count;
		protected bool isTextureMapped;
        protected int handle;
		/// <summary>
		/// Untextured vertices, each stored as x, y, z, 1, r, g, b, a, 0, 0, so both lists share
		/// one ten-float stride.
		/// </summary>
		protected List<float> list1;
		/// <summary>
		/// Textured vertices in the same layout, with the current u and v in the last two slots.
		/// </summary>
		protected List<float> list2;
        protected List<DrawInstruction> drawInstructions;
		/// <summary>
		/// Copies made by Compile; while either is null, DrawList does not draw the live segment.
		/// </summary>
		protected float[] data1;
		protected float[] data2;
        //Nest list
        protected List<List<DrawInstruction>> nestedDrawInstructions;
        /// <summary>
        /// Entry i of nestedDrawInstructions, nestedData1 and nestedData2 together form one
        /// finished segment saved by nest.
        /// </summary>
        protected List<float[]> nestedData1;
        protected List<float[]> nestedData2;
        //Current image
        protected Image? image;
        //List of images
        protected List<Image> images;

		public DisplayList3D(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect() => "DisplayList3D";

        public void Constructor()
        {
            base.Constructor();
            r = 1;
            g = 1;
            b = 1;
            a = 1;
            u = 0;
            v = 0;
            index = 0;
            count = 0;
            isTextureMapped = false;
            handle = 0;
            list1 = new List<float>();
            list2 = new List<float>();
            drawInstructions = new List<DrawInstruction>();
            data1 = null;
            data2 = null;
            nestedDrawInstructions = new List<List<DrawInstruction>>();
            nestedData1 = new List<float[]>();
            nestedData2 = new List<float[]>();
            image = null;
            images = new List<Image>();
        }

        /// <summary>
        /// Closes the open run with End, then saves the instructions and both vertex lists as one
        /// nested segment and empties the live ones. Index returns to zero because instruction
        /// indices count vertices from the start of their own segment's lists.
        /// </summary>
        private void nest()
        {
            End();
            List<DrawInstruction> tmpDrawInstructions = drawInstructions.Clone();
            float[] tmpData1 = list1.ToArray();
            float[] tmpData2 = list2.ToArray();
            nestedDrawInstructions.Add(tmpDrawInstructions);
            nestedData1.Add(tmpData1);
            nestedData2.Add(tmpData2);
            list1.Clear();
            list2.Clear();
            drawInstructions.Clear();
            index = 0;
            data1 = null;
            data2 = null;
        }

        private void clearImages()
        {
            foreach (Image image in images)
            {
                sandbox.ObjectPool.Free(image);
            }
            images.Clear();
        }

        /// <summary>
        /// An image is registered with ObjectPool.Copy once, however often it is bound; clearImages
        /// pairs that with one Free per image.
        /// </summary>
        private void addImage(Image image)
        {
            if (!images.Contains(image))
            {
                sandbox.ObjectPool.Copy(image);
                images.Add(image);
            }
        }

        private void addPosColor(float x, float y, float z)
        {
            list1.Add(x);
            list1.Add(y);
            list1.Add(z);
            // The fourth slot is always 1, and the two trailing zeros keep the stride at ten
            // floats.
            list1.Add(1);
            list1.Add(r);
            list1.Add(g);
            list1.Add(b);
            list1.Add(a);
            list1.Add(0);
            list1.Add(0);
        }

        private void addPosColorTexCoord(float x, float y, float z, float u, float v)
        {
            list2.Add(x);
            list2.Add(y);
            list2.Add(z);
            list2.Add(1);
            list2.Add(r);
            list2.Add(g);
            list2.Add(b);
            list2.Add(a);
            list2.Add(u);
            list2.Add(v);
        }

		/// <summary>
		/// Resets the color to opaque white and drops all recorded and compiled geometry, nested
		/// segments and held images; the texture binding, u, v and the pending vertex count are
		/// left unchanged.
		/// </summary>
		public void Clear()
        {
            r = 1;
            g = 1;
            b = 1;
            a = 1;
            list1.Clear();
            list2.Clear();
            drawInstructions.Clear();
            data1 = null;
            data2 = null;
            nestedDrawInstructions.Clear();
            nestedData1.Clear();
            nestedData2.Clear();
            clearImages();
        }

		public void Begin(OpenTK.Graphics.OpenGL.PrimitiveType mode)
        {
            this.mode = mode;
            // Stores the first vertex of the coming run, counted in the list the current texture
            // state writes to; for example, list2 holding 40 floats gives index 4.
            index = (isTextureMapped ? list2.Count : list1.Count) / 10;
        }

        public void Vertex(float x, float y, float z)
        {
            // nest runs before the vertex is added, once ten more floats in list1 would reach
            // STACK_LIMIT.
            if (list1.Count + 10 >= STACK_LIMIT)
            {
                nest();
            }
            if (!isTextureMapped)
            {
                addPosColor(x, y, z);
            }
            else
            {
                addPosColorTexCoord(x, y, z, u, v);
            }
            // Counts vertices since the last End; End turns this into the run length.
            count++;
        }

        public void Color(uint color)
        {
            // Red is in the low byte, then green and blue, with alpha in the high byte; 0xFF0000FF
            // gives r = 1, g = 0, b = 0, a = 1.
            uint r = (color >>  0) & 0xFF;
            uint g = (color >>  8) & 0xFF;
            uint b = (color >> 16) & 0xFF;
            uint a = (color >> 24);
            this.r = r / 255.0f;
            this.g = g / 255.0f;
            this.b = b / 255.0f;
            this.a = a / 255.0f;
        }

        public void Color(float r, float g, float b, float a = 1)
        {
            // Each component is clamped to 0..1, so Color(2, -1, 0.5f) stores 1, 0, 0.5 and 1.
            this.r = Util.Clamp(r, 0f, 1f);
            this.g = Util.Clamp(g, 0f, 1f);
            this.b = Util.Clamp(b, 0f, 1f);
            this.a = Util.Clamp(a, 0f, 1f);
        }

        public void TexCoord(float u, float v)
        {
            this.u = u;
            this.v = v;
        }

        /// <summary>
        /// The handle stored here goes into the DrawInstruction made by the next End, so binding
        /// another image before End changes the handle for the whole run.
        /// </summary>
        public void BindTexture(Image image)
        {
            this.image = image;

            image.Sync(); //This needs to be here
            isTextureMapped = true;
            handle = image.GLTexture.Handle;
            addImage(image);
        }

        public void UnbindTexture()
        {
            this.image = null;
            isTextureMapped = false;
            handle = 0;
        }

        /// <summary>
        /// A run is merged into the previous instruction when mode, texture flag and handle all
        /// match: that instruction keeps its Index and its Count grows. Otherwise a new instruction
        /// starts at the index Begin recorded. Example: two Triangles runs of 3 vertices with the
        /// same texture become one instruction with Count 6.
        /// </summary>
        public void End()
        {
            int count = drawInstructions.Count;
            if (count > 0 && drawInstructions[count - 1].PrimitiveType == mode && drawInstructions[count - 1].IsTextureMapped == isTextureMapped && drawInstructions[count - 1].Handle == handle)
            {
                drawInstructions[count - 1].Count += this.count;
            }
            else
            {
                drawInstructions.Add(new DrawInstruction() { PrimitiveType = mode, Index = index, Count = this.count, IsTextureMapped = isTextureMapped, Handle = handle });
            }
            this.count = 0;
        }

        /// <summary>
        /// Copies the live lists; vertices added after this are not drawn until Compile runs again.
        /// </summary>
        public void Compile()
        {
            data1 = list1.ToArray();
            data2 = list2.ToArray();
        }

        /// <summary>
        /// Draws nested segments first, in the order they were saved, then the compiled live
        /// segment; any part with no instructions or a null array is skipped.
        /// </summary>
        public void DrawList()
        {
            for (int i = 0; i < nestedDrawInstructions.Count; i++)
            {
                float[] tmpData1 = nestedData1[i];
                float[] tmpData2 = nestedData2[i];
                List<DrawInstruction> tmpDrawInstructions = nestedDrawInstructions[i];
                if (tmpData1 != null && tmpData2 != null && tmpDrawInstructions.Count > 0)
                {
                    Sprockets.Graphics.Perspective.DrawList(tmpData1, tmpData2, tmpDrawInstructions);
                }
            }
            if (data1 != null && data2 != null && drawInstructions.Count > 0)
            {
                Sprockets.Graphics.Perspective.DrawList(data1, data2, drawInstructions);
            }
        }

        protected override void shutdown()
        {
            //Free all resources
            image = null;
            // Images are released before base.shutdown, and the collections are set to null only
            // after it.
            clearImages();

            base.shutdown();
            list1 = null;
            list2 = null;
            drawInstructions = null;
            data1 = null;
            data2 = null;
            nestedDrawInstructions = null;
            nestedData1 = null;
            nestedData2 = null;
            images = null;
        }
    }
}

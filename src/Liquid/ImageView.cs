/*
 * Displays an image through a child sprite inside a view that can optionally scroll and zoom. The
 * constructor keeps a pooled reference to the image, builds the sprite from it and picks a fixed
 * or scrolling layout. Zoom changes rescale and re-place the sprite, then recompute the document
 * extents in calcScrollBars. Image and shader are freed when replaced, and image, shader and
 * sprite are all freed in shutdown.
 */
namespace BrivoZo.Liquid
{
    using System;
    using BrivoZo.Exec;
    using BrivoZo.Sprockets;

    public class ImageView : View
    {
        #region Fields

        protected MenuBar menuBar;
        protected bool canZoom;
        /// <summary>
        /// Scale applied to the sprite and to the document size; starts at 1.0.
        /// </summary>
        protected double zoom;
        protected Image image;
        protected Shader shader;
        protected Sprite sprite;

        #endregion

        #region Constructors

        public ImageView(Sandbox sandbox, int id) :
            base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            int w = !this.isScrollView ? this.width : this.documentWidth;
            int h = !this.isScrollView ? this.height : this.documentHeight;

            return $"ImageView (Size: {w}x{h})";
        }

        #endregion

        #region Properties

        public double Zoom
        {
            get
            {
                return this.zoom;
            }
        }

        public Image Image
        {
            get
            {
                return this.image;
            }
        }

        public Shader Shader
        {
            get
            {
                return this.shader;
            }
        }

        public Sprite Sprite
        {
            get
            {
                return this.sprite;
            }
        }

        #endregion

        #region Methods

        public void Constructor(int width, int height, Image image, bool isScrollView,
            bool canZoom)
        {
            // Returning here leaves sprite null, which calcScrollBars reports as a 0 by 0
            // document.
            if (image == null)
            {
                this.RaiseError(ErrorCode.NullObject, "");
                return;
            }

            this.image = this.sandbox.ObjectPool.Copy(image) as Image;
            image.Smooth(true);
            this.sprite = this.sandbox.ObjectFactory.NewSprite(image, this.thisId);

            this.canZoom = canZoom;
            this.zoom = 1.0;

            // The view is fixed only when scrolling is not requested and the image fits; otherwise
            // the image size becomes the document size, so a 200x100 image in a 150x150 view
            // scrolls.
            if ((isScrollView == false) &&
                (width >= image.Width) &&
                (height >= image.Height))
            {
                this.Constructor(width, height, null);
            }
            else
            {
                this.Constructor(width, height, image.Width, image.Height, null);
            }

            this.SetBorderColor(Color.Cast(0, 0, 0));
            this.SetBackgroundColor(Color.Cast(16, 16, 16));

            this.sprite.Show();
            // Half the zoomed image size, the midpoint of its extent: a 200x100 image at zoom 1
            // gives (100, 50). ZoomIn and ZoomOut repeat this.
            int initialDisplacementX = (int)Math.Round(image.Width * this.zoom / 2.0);
            int initialDisplacementY = (int)Math.Round(image.Height * this.zoom / 2.0);
            this.sprite.Move(initialDisplacementX, initialDisplacementY);
            this.sprite.Scale(this.zoom);

            return;
        }

        #endregion

        #region Overridables

        protected override void calcScrollBars()
        {
            this.viewWidth = this.width;
            this.viewHeight = this.height;
            if (this.hasHSB)
            {
                this.viewHeight -= 17;
            }

            if (this.hasVSB)
            {
                this.viewWidth -= 17;
            }

            if (this.hasStatusBar)
            {
                this.viewHeight -= STATUSBAR;
            }

            // The document is the image scaled by zoom and rounded: 200x100 at 1.5 gives 300x150.
            this.documentWidth = (this.sprite != null) ?
                (int)Math.Round(this.image.Width * this.zoom) :
                0;
            this.hsbLeft = this.xOffset;
            this.hsbRight = this.xOffset + this.viewWidth - 1;

            this.documentHeight = (this.sprite != null) ?
                (int)Math.Round(this.image.Height * this.zoom) :
                0;
            this.vsbTop = this.yOffset;
            this.vsbBottom = this.yOffset + this.viewHeight - 1;

            this.updateScrollBars();
        }

        public override void AttachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            base.AttachMenus(menuBar, toolBar);
        }

        public override void DetachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            base.DetachMenus(menuBar, toolBar);
        }

        public void CanZoom(bool canZoom)
        {
            this.canZoom = canZoom;
        }

        public void SetImage(Image image)
        {
            if (image == null)
            {
                this.RaiseError(ErrorCode.NullObject, "");
                return;
            }

            // The old image is freed only when a different instance arrives; the sprite then gets
            // the new image and the extents follow its size.
            if (object.ReferenceEquals(this.image, image) == false)
            {
                this.sandbox.ObjectPool.Free(this.image);
                this.image = null;
                this.image = this.sandbox.ObjectPool.Copy(image) as Image;

                this.sprite.SetImage(image);
                this.calcScrollBars();
            }

            return;
        }

        public void SetShader(Shader shader)
        {
            if (shader == null)
            {
                this.RaiseError(ErrorCode.NullObject, "");
                return;
            }

            if (object.ReferenceEquals(this.shader, shader) == false)
            {
                this.sandbox.ObjectPool.Free(this.shader);
                this.shader = null;
                this.shader = this.sandbox.ObjectPool.Copy(shader) as Shader;

                this.sprite.SetShader(shader);
            }

            return;
        }

        public void ZoomIn(double factor)
        {
            if (this.canZoom)
            {
                // The limit is checked before adding, so zoom can end one step above 5.0: 4.95
                // plus 0.1 gives 5.05. Placement and extents are recomputed even when zoom stays
                // the same.
                if (this.zoom < 5.0)
                {
                    this.zoom += factor;
                }

                int initialDisplacementX = (int)Math.Round(this.image.Width * this.zoom / 2.0);
                int initialDisplacementY = (int)Math.Round(this.image.Height * this.zoom / 2.0);
                this.sprite.Move(initialDisplacementX, initialDisplacementY);
                this.sprite.Scale(this.zoom);
                this.calcScrollBars();
            }

            return;
        }

        public void ZoomOut(double factor)
        {
            if (this.canZoom)
            {
                // Likewise zoom can fall one step below 0.5: 0.55 minus 0.1 gives 0.45.
                if (this.zoom > 0.5)
                {
                    this.zoom -= factor;
                }

                int initialDisplacementX = (int)Math.Round(this.image.Width * this.zoom / 2.0);
                int initialDisplacementY = (int)Math.Round(this.image.Height * this.zoom / 2.0);
                this.sprite.Move(initialDisplacementX, initialDisplacementY);
                this.sprite.Scale(this.zoom);
                this.calcScrollBars();
            }

            return;
        }

        public override void onMouseWheel(Object from, Object to, int delta)
        {
            // Only wheel events aimed at the view or its sprite are handled, and none are passed
            // to the base.
            if (object.ReferenceEquals(to, this) || object.ReferenceEquals(to, this.sprite))
            {
                if (Input.ControlKey == false)
                {
                    // Scroll
                    this.yOffset -= delta * 10 * 10;
                    // Each wheel step moves 100 pixels, a positive delta moving toward the top;
                    // only the top is clamped here.
                    if (this.yOffset < 0)
                    {
                        this.yOffset = 0;
                    }

                    this.calcScrollBars();
                    return;
                }
                else
                {
                    // Zoom
                    if (delta < 0)
                    {
                        // With Control held each step zooms by 0.1; a delta of 0 changes nothing.
                        this.ZoomOut(0.1);
                        return;
                    }
                    else if (delta > 0)
                    {
                        this.ZoomIn(0.1);
                        return;
                    }
                }
            }

            return;
        }

        protected override void messageHandler(Message message)
        {
            base.messageHandler(message);
        }

        protected override void shutdown()
        {
            // Image, shader and sprite are released before the base shutdown runs.
            this.sandbox.ObjectPool.Free(this.image);
            this.image = null;
            this.sandbox.ObjectPool.Free(this.shader);
            this.shader = null;
            this.sandbox.ObjectPool.Free(this.sprite);
            this.sprite = null;

            base.shutdown();

            this.menuBar = null;
        }

        #endregion
    }
}

/*
 * A horizontal bar that can be dragged vertically and collapsed or expanded by double-click,
 * reporting both through broadcast events instead of moving itself. Mouse-down records the bar's
 * position and the mouse position, interrupt then broadcasts the vertical mouse travel on every
 * tick while dragging, and a listener can apply it with ReturnMove; mouse-up on the bar ends the
 * drag. Collapsing disables dragging until the divider is expanded again.
 */
namespace BrivoZo.Liquid
{
    using BrivoZo.Exec;
    using BrivoZo.Sprockets;

    public class HorizontalDivider : GraphicElement
    {
        #region Fields

        protected bool draggable;
        protected bool isCollapsed;
        protected int length;
        protected int thickness;
        protected bool moving;
        /// <summary>
        /// Bar position captured at the last mouse-down; ForceMove and ReturnMove rely on them, so
        /// before any drag both are 0.
        /// </summary>
        protected int X;
        protected int Y;
        /// <summary>
        /// Mouse position at drag start, from which dividerMoved measures dy.
        /// </summary>
        protected int clickedX;
        protected int clickedY;

        #endregion

        #region Constructors

        public HorizontalDivider(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "HorizontalDivider";
        }

        #endregion

        #region Properties

        public bool IsCollapsed
        {
            get
            {
                return this.isCollapsed;
            }
        }

        public int Thickness
        {
            get
            {
                return this.thickness;
            }
        }

        #endregion

        #region Methods

        public void Constructor(int length, int thickness)
        {
            this.Constructor();

            this.draggable = true;
            this.isCollapsed = false;

            this.length = length;
            this.thickness = thickness;

            this.acceptDoubleClick = true;

            this.RegisterEvent("dividerMove");
            this.RegisterEvent("dividerMoved");
            this.RegisterEvent("dividerCollapsed");
            this.RegisterEvent("dividerExpanded");
        }

        /// <summary>
        /// Keeps the X captured at the last drag start and sets y directly.
        /// </summary>
        public void ForceMove(int y)
        {
            this.Move(this.X, y);
        }

        /// <summary>
        /// dy is relative to the drag-start Y, matching dividerMoved, so calls do not accumulate: Y
        /// 100 with dy 15 moves to 115 whatever earlier calls did.
        /// </summary>
        public void ReturnMove(int dy)
        {
            this.Move(this.X, this.Y + dy);
        }

        public void SetLength(int length)
        {
            this.length = length;
        }

        #endregion

        #region Overridables

        public override void onMouseDown(Object from, Object to, int region)
        {
            if (object.ReferenceEquals(to, this))
            {
                if (this.draggable)
                {
                    this.moving = true;

                    this.X = this.GetAttribute("x-position").CastToInt();
                    this.Y = this.GetAttribute("y-position").CastToInt();

                    this.clickedX = Input.MouseXPosition;
                    this.clickedY = Input.MouseYPosition;
                    this.BroadcastEvent("dividerMove", "");
                }

                return;
            }

            base.onMouseDown(from, to, region);
        }

        public override void onMouseUp(Object from, Object to, int region)
        {
            if (object.ReferenceEquals(to, this))
            {
                // moving is only set while draggable, so this ends any drag in progress.
                if (this.draggable || this.moving)
                {
                    this.moving = false;
                }

                return;
            }

            base.onMouseUp(from, to, region);
        }

        public override void onDoubleClicked(Object from, Object to, int region)
        {
            if (object.ReferenceEquals(to, this))
            {
                // Collapsing from expanded sets draggable to false; expanding sets it back to
                // true.
                this.draggable = this.isCollapsed;

                this.isCollapsed = !this.isCollapsed;
                if (this.isCollapsed)
                {
                    this.BroadcastEvent("dividerCollapsed", "");
                }
                else
                {
                    this.BroadcastEvent("dividerExpanded", "");
                }

                return;
            }

            base.onDoubleClicked(from, to, region);
        }

        protected override void interrupt(int deltaTime)
        {
            base.interrupt(deltaTime);

            if (this.moving)
            {
                // Total travel since mouse-down, not since the last tick: clicked at 300 with the
                // mouse now at 280 sends "-20".
                int dy = Input.MouseYPosition - this.clickedY;
                this.BroadcastEvent("dividerMoved", $"{dy}");
            }

            return;
        }

        protected override void render(Ortho gl)
        {
            uint color1 = Color.Cast(176, 176, 176);
            uint color2 = Color.Cast(208, 208, 208);
            uint color3 = Color.Cast(240, 240, 240);

            int currentHoverRegion = this.GetHoverRegion;

            uint innerColor;
            // Clicked gives the lightest grey, hovering over region 0 the middle grey, anything
            // else the darkest.
            if (this.IsClicked)
            {
                innerColor = color3;
            }
            else if (this.IsHoverOnly && (currentHoverRegion == 0))
            {
                innerColor = color2;
            }
            else
            {
                innerColor = color1;
            }

            gl.Ink = innerColor;
            gl.RectangleFill(0, 0, this.length - 1, this.thickness - 1);

            gl.Ink = Color.Cast(255, 255, 255);
            // Knob centred on the bar; thickness 8 gives radius 3 at (length / 2, 4).
            gl.CircleFill(this.length / 2, this.thickness / 2, (this.thickness / 2) - 1);
            gl.Ink = Color.Cast(0, 0, 0);
            gl.Circle(this.length / 2, this.thickness / 2, (this.thickness / 2) - 1);

            return;
        }

        #endregion
    }
}

/*
 * A draggable vertical bar with a round handle that reports drag distance as events rather than
 * moving itself. A mouse press records the bar's position and the mouse position and starts a
 * drag. On every interrupt tick during the drag it broadcasts dividerMoved with the horizontal
 * distance from the press. Listeners can then call ReturnMove or ReturnMoveTo with that distance
 * to place the bar relative to where the drag began. A double click collapses or expands the bar,
 * and dragging is allowed only while it is expanded.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid {
    public class VerticalDivider : GraphicElement {
        /// <summary>
        /// Whether a mouse press starts a drag; it is switched off while the bar is collapsed.
        /// </summary>
        protected bool draggable;
        protected bool isCollapsed;
        protected int length;
        protected int thickness;
        /// <summary>
        /// True between a mouse press that started a drag and the following mouse up; interrupt
        /// checks it every tick.
        /// </summary>
        protected bool moving;
        /// <summary>
        /// Bar position captured at the last drag start; ForceMove and the Return methods keep Y
        /// and measure relative moves from X.
        /// </summary>
        protected int X;
        protected int Y;
        /// <summary>
        /// Mouse position at the drag start, used as the origin for the reported distance.
        /// </summary>
        protected int clickedX;
        protected int clickedY;

        public bool IsCollapsed {
            get {
                return isCollapsed;
            }
        }

        public int Thickness {
            get {
                return thickness;
            }
        }

        public VerticalDivider(Sandbox sandbox, int id) : base(sandbox, id) {
            // no implementation
        }

        public override string Inspect() {
            return "VerticalDivider";
        }

        public void Constructor(int length, int thickness) {
            Constructor();

            draggable = true;
            isCollapsed = false;
            this.length = length;
            this.thickness = thickness;
            acceptDoubleClick = true;
            RegisterEvent("dividerMove");
            RegisterEvent("dividerMoved");
            RegisterEvent("dividerCollapsed");
            RegisterEvent("dividerExpanded");
        }

        /// <summary>
        /// Moves to an absolute x while keeping the y recorded at the last drag start.
        /// </summary>
        public void ForceMove(int x) {
            Move(x, Y);
        }

        public void ForceMoveTo(int x, int duration) {
            MoveTo(x, Y, duration);
        }

        /// <summary>
        /// Moves to the recorded start x plus dx, so passing the dividerMoved distance makes the
        /// bar follow the mouse.
        /// </summary>
        public void ReturnMove(int dx) {
            Move(X + dx, Y);
        }

        public void ReturnMoveTo(int dx, int duration) {
            MoveTo(X + dx, Y, duration);
        }

        public void SetLength(int length) {
            this.length = length;
        }

        public override void onMouseDown(Object from, Object to, int region) {
            if (to == this) {
                if (draggable) {
                    moving = true;
                    X = GetAttribute("x-position").CastToInt();
                    Y = GetAttribute("y-position").CastToInt();
                    clickedX = Input.MouseXPosition;
                    clickedY = Input.MouseYPosition;
                    BroadcastEvent("dividerMove");
                }
                return;
            }

            base.onMouseDown(from, to, region);
        }

        public override void onMouseUp(Object from, Object to, int region) {
            if (to == this) {
                if (draggable || moving) {
                    moving = false;
                }
                return;
            }

            base.onMouseUp(from, to, region);
        }

        public override void onDoubleClicked(Object from, Object to, int region) {
            if (to == this) {
                // draggable takes the old collapsed state before the flip: collapsing turns
                // dragging off, and expanding turns it back on.
                draggable = isCollapsed;
                isCollapsed = !isCollapsed;
                if (isCollapsed) {
                    BroadcastEvent("dividerCollapsed");
                } else {
                    BroadcastEvent("dividerExpanded");
                }
                return;
            }

            base.onDoubleClicked(from, to, region);
        }

        protected override void interrupt(int deltaTime) {
            base.interrupt(deltaTime);
            if (moving) {
                // The distance is measured from the press position, not from the last tick, so
                // each event carries the whole offset. Example: pressed at x 300, mouse now at
                // 340, the payload is 40.
                int deltaX = Input.MouseXPosition - clickedX;
                BroadcastEvent("dividerMoved", $"{deltaX}");
            }
        }

        protected override void render(Ortho gl) {
            uint BASE = 0xffb0b0b0;
            uint HOVER = 0xffd0d0d0;
            uint CLICKED = 0xfff0f0f0;
            int hoverRegion = GetHoverRegion;

            // Pressed colour wins over hover, and hover counts only on region 0.
            gl.Ink = IsClicked ? CLICKED : ((IsHoverOnly && hoverRegion == 0) ? HOVER : BASE);
            gl.RectangleFill(0, 0, thickness - 1, length - 1);
            gl.Ink = 0xffffffff;
            // The handle is centred on the bar, with a radius one pixel short of half the
            // thickness. Example: thickness 8, length 100 gives centre (4, 50) and radius 3.
            gl.CircleFill(thickness / 2, length / 2, thickness / 2 - 1);
            gl.Ink = 0xff000000;
            gl.Circle(thickness / 2, length / 2, thickness / 2 - 1);
        }

    }

}

/*
 * Implements a drawable scene element whose position, scale, rotation and tint are stored as named
 * attributes. Those attributes can be set at once, animated with a transition, or queued behind
 * earlier transitions. Show and Hide mirror visibility into the sandbox's object trees, and mouse
 * state is read by comparing shared sandbox ids with this element's id. VRender draws in a fixed
 * order: preRender pushes the matrix and applies the attributes, render draws (empty here),
 * renderChildren draws the children, and postRender restores the tint and pops the matrix. Mouse
 * messages are routed to overridable on-hooks; any other message type goes to the base handler.
 */
using System;
using BrivoZo.Exec;
using Microsoft.VisualBasic.CompilerServices;
using BrivoZo.Sprockets;
using OpenTK.Graphics.OpenGL;

namespace BrivoZo.Liquid
{
    public class GraphicElement: Element, IComparable<GraphicElement>
    {
        /// <summary>
        /// Stores two corner coordinates as given; the constructor does not reorder them, so X1 may
        /// be greater than X2.
        /// </summary>
        public struct Rect
        {
            public int X1;
            public int Y1;
            public int X2;
            public int Y2;

            public Rect(int x1, int y1, int x2, int y2)
            {
                X1 = x1;
                Y1 = y1;
                X2 = x2;
                Y2 = y2;
            }
        }
        
        /// <summary>
        /// The sandbox keeps one clicked id for all elements, so this is true only while that id
        /// equals this element's id.
        /// </summary>
        public bool IsClicked => sandbox.MouseClicked == thisId;
        /// <summary>
        /// The setter ignores the assigned value: assigning true or false resets the sandbox-wide
        /// double-click id to 0 for every element.
        /// </summary>
        public bool IsDoubleClicked
        {
            get => sandbox.MouseDoubleClicked == thisId;
            set => sandbox.MouseDoubleClicked = 0;
        }

        public bool IsHover => sandbox.MouseHover == thisId;
        /// <summary>
        /// True when hovered and either nothing is clicked (id 0) or this element is clicked in the
        /// region it is hovered in. Example: hover region 2 with click region 2 gives true, click
        /// region 3 gives false, and a click held by another element gives false.
        /// </summary>
        public bool IsHoverOnly => IsHover && (sandbox.MouseClicked == 0 || IsClicked && GetClickedRegion == GetHoverRegion);
        
        public int GetClickedRegion => sandbox.MouseClickedRegion;
        public int GetHoverRegion => sandbox.MouseHoverRegion;
        
        
        /// <summary>
        /// Records whether Show has run since the last Hide; both methods check it, so repeated
        /// calls register or unregister the element only once.
        /// </summary>
        protected bool isVisible;
        public bool IsVisible => isVisible;

        /// <summary>
        /// When false, Show and Hide only flip isVisible and leave the object trees untouched.
        /// </summary>
        protected bool includeInRenderTree;

        public bool IncludeInRenderTree
        {
            get => includeInRenderTree;
            set => includeInRenderTree = value;
        }

        /// <summary>
        /// Process clock at the previous VRender, seeded by Constructor.
        /// </summary>
        protected long lastRender;
        public long LastRender => lastRender;

        protected RenderComponent renderComponent;

        public RenderComponent RenderComponent => renderComponent;

        
        protected string elementId;

        public string ElementId
        {
            get => elementId;
            set => elementId = value;
        }

        protected int priority;

        public int Priority
        {
            get => priority;
            // Hide runs before the new value is stored and Show after it, so the object trees see
            // the element leave with its old priority and return with its new one; an element that
            // was hidden stays hidden.
            set
            {
                if (priority != value)
                {
                    // Captures the flag before Hide clears the field, so Show knows whether to run
                    // again.
                    var      isVisible = this.isVisible;

                    if (isVisible) Hide();

                    priority = value;

                    if (isVisible) Show();
                }
            }
        }

        /// <summary>
        /// Tint that was in effect before preRender, kept so postRender can put it back for
        /// siblings.
        /// </summary>
        protected uint globalTint;

        protected bool acceptDoubleClick;

        public bool AcceptDoubleClick
        {
            get => acceptDoubleClick;
            set => acceptDoubleClick = value;
        }

        public GraphicElement(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "GraphicElement";
        }

        /// <summary>
        /// Resets every field and the default attributes: position 0,0, scale 1, rotation 0 and
        /// tint 0xffffffff, which has every channel at maximum (opaque white). The move, scale and
        /// render methods read these attributes later.
        /// </summary>
        public void Constructor()
        {
            base.Constructor();
            
            isVisible               = default;
            includeInRenderTree     = true;
            lastRender              = process.Clock;
            renderComponent         = RenderComponent.RealTime;
            elementId               = "";
            priority                = 0;
            acceptDoubleClick       = false;

            SetAttribute("x-position", 0);
            SetAttribute("y-position", 0);
            SetAttribute("x-scale", 1d);
            SetAttribute("y-scale", 1d);
            SetAttribute("z-rotate", 0d);
            SetAttribute("tint", 0xffffffff);
        }
        /// <summary>
        /// Orders by priority in ascending order; a null other sorts before this element. Example:
        /// priority 3 against 5 returns -1, and equal priorities return 0.
        /// </summary>
        public int CompareTo(GraphicElement other)
        {
            if (this == null && other == null) {
                return 0;
            } else if (this == null) {
                return -1;
            } else if (other == null) {
                return +1;
            } else {
                var a = this.priority;
                var b = other.priority;
                if (a < b) {
                    return -1;
                } else if (a > b) {
                    return +1;
                } else {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Replaces only the alpha channel of the current tint and keeps its colour; AlphaTo does
        /// the same through a transition.
        /// </summary>
        public void Alpha(byte alpha)
        {
            var color = GetAttribute("tint").CastToColor();

            color = Sprockets.Color.WithAlpha(color, alpha);
            
            SetAttribute("tint", color);
        }

        public void AlphaTo(byte alpha, int duration)
        {
            var color = GetAttribute("tint").CastToColor();

            color = Sprockets.Color.WithAlpha(color, alpha);
            
            SetAttributeTransition("tint", color, duration);
        }

        /// <summary>
        /// Walks up the parents and centres on the first View found, using document size for scroll
        /// views and visible size otherwise. Odd sizes round down, so a width of 801 gives 400.
        /// </summary>
        public void Center()
        {
            for (var parent = GetParent(); parent != null; parent = parent.GetParent())
            {
                var view = parent as View;

                if (view != default)
                {
                    if (view.IsScrollView) {
                        SetAttribute("x-position", view.DocumentWidth / 2);
                        SetAttribute("y-position", view.DocumentHeight / 2);
                    } else {
                        SetAttribute("x-position", view.ViewWidth / 2);
                        SetAttribute("y-position", view.ViewHeight / 2);
                    }
                    return;
                }
            }
            
            // Without a View ancestor, a non-window element prefers the AppKit screen's backing
            // store and then the view of the AppletKit window.
            if (!IsA(LiquidClass.Window)) {
                var kit = process as AppKit;

                if (kit != default)
                {
                    var screen = kit.Screen;

                    if (screen != default)
                    {
                        var backingStore = screen.BackingStore;

                        if (backingStore != default)
                        {
                            SetAttribute("x-position", backingStore.Width / 2);
                            SetAttribute("y-position", backingStore.Height / 2);
                            return;
                        }
                    }
                }

                var appletKit = process as AppletKit;

                if (appletKit != default)
                {
                    var window = appletKit.Window;

                    if (window != default)
                    {
                        var view = window.View;
                            
                        if (view != default)
                        {
                            if (view.IsScrollView) {
                                SetAttribute("x-position", view.DocumentWidth / 2);
                                SetAttribute("y-position", view.DocumentHeight / 2);
                            } else {
                                SetAttribute("x-position", view.ViewWidth / 2);
                                SetAttribute("y-position", view.ViewHeight / 2);
                            }
                            return;
                        }
                    }
                }
            } else {
                // For a window, header and menu bar heights are added before halving. Example:
                // height 600, header 20 and menu bar 20 give y = 320.
                var kit = process as AppKit;

                if (kit != default)
                {
                    var screen = kit.Screen;

                    if (screen != default)
                    {
                        var backingStore = screen.BackingStore;

                        if (backingStore != default)
                        {
                            SetAttribute("x-position", backingStore.Width / 2);
                            SetAttribute("y-position", (backingStore.Height + Program.Header + Program.MenuBarHeight) / 2);
                            return;
                        }
                    }
                }
            }
            
            // Last fallback: here the header and menu bar are added after halving. Example: screen
            // height 600, header 20 and menu bar 20 give y = 340.
            SetAttribute("x-position", (int)Program.ScreenWidth / 2);
            SetAttribute("y-position", (int)Program.ScreenHeight / 2 + Program.Header + Program.MenuBarHeight);
        }

        public void Hide()
        {
            if (isVisible)
            {
                isVisible = false;
                
                if(includeInRenderTree) sandbox.ObjectTrees.Hide(this);
            }
        }

        public void Move(int xPosition, int yPosition)
        {
            SetAttribute("x-position", xPosition);
            SetAttribute("y-position", yPosition);
        }

        /// <summary>
        /// Targets are cast to double for the transitions. When enqueue is true they go through
        /// QueueAttributeTransition so they wait behind earlier ones; otherwise
        /// SetAttributeTransition is used.
        /// </summary>
        public void MoveTo(int xPosition, int yPosition, int duration, bool enqueue = false)
        {
            if (enqueue)
            {
                QueueAttributeTransition("x-position", (double) xPosition, duration);
                QueueAttributeTransition("y-position", (double) yPosition, duration);
            }
            else
            {
                SetAttributeTransition("x-position", (double) xPosition, duration);
                SetAttributeTransition("y-position", (double) yPosition, duration);
            }
        }

        /// <summary>
        /// Reads the position as double and writes doubles back, so a position that began as an int
        /// is stored as a double after this call.
        /// </summary>
        public void MoveRelative(int xStep, int yStep)
        {
            var x = GetAttribute("x-position").CastToDouble();
            var y = GetAttribute("y-position").CastToDouble();
            
            var xPosition = x + xStep;
            var yPosition = y + yStep;
            
            SetAttribute("x-position", xPosition);
            SetAttribute("y-position", yPosition);
        }

        /// <summary>
        /// Offsets are added to the value GetAttribute returns at call time, even when enqueue is
        /// true and earlier transitions are still pending.
        /// </summary>
        public void MoveRelativeTo(int xStep, int yStep, int duration, bool enqueue = false)
        {
            var x = GetAttribute("x-position").CastToDouble();
            var y = GetAttribute("y-position").CastToDouble();
            
            var xPosition = x + xStep;
            var yPosition = y + yStep;
            
            if (enqueue)
            {
                QueueAttributeTransition("x-position", xPosition, duration);
                QueueAttributeTransition("y-position", yPosition, duration);
            }
            else
            {
                SetAttributeTransition("x-position", xPosition, duration);
                SetAttributeTransition("y-position", yPosition, duration);
            }
        }

        /// <summary>
        /// Direction is in degrees, with sine giving the x step and cosine the y step, so 0 moves
        /// along +y and 90 along +x. Example: direction 90 with step 10 adds 10 to x and about 0 to
        /// y.
        /// </summary>
        public void MoveDirection(double direction, double step)
        {
            var x = GetAttribute("x-position").CastToDouble();
            var y = GetAttribute("y-position").CastToDouble();
            
            var xStep = Math.Sin(direction * Math.PI / 180) * step;
            var yStep = Math.Cos(direction * Math.PI / 180) * step;
            
            var xPosition = x + xStep;
            var yPosition = y + yStep;
            
            SetAttribute("x-position", xPosition);
            SetAttribute("y-position", yPosition);
        }
        
        /// <summary>
        /// Stored in z-rotate, which preRender passes to gl.Rotate.
        /// </summary>
        public void Rotate(double rotation)
        {
            SetAttribute("z-rotate", rotation);
        }

        public void RotateTo(double rotation, int duration, bool enqueue = false)
        {
            if (enqueue)
            {
                QueueAttributeTransition("z-rotate", rotation, duration);
            }
            else
            {
                SetAttributeTransition("z-rotate", rotation, duration);
            }
        }

        /// <summary>
        /// Uses one factor for both axes; the two-argument overload scales each axis separately.
        /// </summary>
        public void Scale(double scale)
        {
            SetAttribute("x-scale", scale);
            SetAttribute("y-scale", scale);
        }
        
        public void Scale(double xScale, double yScale)
        {
            SetAttribute("x-scale", xScale);
            SetAttribute("y-scale", yScale);
        }
        
        public void ScaleTo(double scale, int duration, bool enqueue = false)
        {
            if (enqueue)
            {
                QueueAttributeTransition("x-scale", scale, duration);
                QueueAttributeTransition("y-scale", scale, duration);
            }
            else
            {
                SetAttributeTransition("x-scale", scale, duration);
                SetAttributeTransition("y-scale", scale, duration);
            }
        }
        
        public void ScaleTo(double xScale, double yScale, int duration, bool enqueue = false)
        {
            if (enqueue)
            {
                QueueAttributeTransition("x-scale", xScale, duration);
                QueueAttributeTransition("y-scale", yScale, duration);
            }
            else
            {
                SetAttributeTransition("x-scale", xScale, duration);
                SetAttributeTransition("y-scale", yScale, duration);
            }
        }

        public void Show()
        {
            if (!isVisible)
            {
                isVisible = true;
                if(includeInRenderTree) sandbox.ObjectTrees.Show(this);
            }
        }

        public void Tint(uint color)
        {
            SetAttribute("tint", color);
        }

        /// <summary>
        /// The transition runs on the packed uint colour value.
        /// </summary>
        public void TintTo(uint color, int duration, bool enqueue = false)
        {
            if (enqueue)
            {
                QueueAttributeTransition("tint", color, duration);
            }
            else
            {
                SetAttributeTransition("tint", color, duration);
            }
        }

        /// <summary>
        /// lastRender is updated before drawing. The four steps must run in this order: preRender
        /// pushes the matrix that postRender pops, and children are drawn inside this element's
        /// transform and tint.
        /// </summary>
        public void VRender(LiquidClass liquidClass, Ortho gl)
        {
            var clock = process.Clock;
            var delta = (clock - lastRender) / 1000;

            lastRender = clock;
            
            preRender(gl);
            render(gl);
            renderChildren(gl);
            postRender(gl);
        }
        
        public virtual void onMouseMove(Object @from, Object @to, int x, int y, int region) { }
        public virtual void onMouseDown(Object @from, Object @to, int region) { }
        public virtual void onMouseUp(Object @from, Object @to, int region) { }
        public virtual void onClicked(Object @from, Object @to, int region) { }
        public virtual void onDoubleClicked(Object @from, Object @to, int region) { }
        public virtual void onMouseWheel(Object @from, Object @to, int delta) { }

        /// <summary>
        /// Each mouse message carries an int in parameters, which is the region for button and move
        /// messages and the wheel delta for mouseWheel.
        /// </summary>
        protected override void messageHandler(Message message)
        {
            var from = message.From;
            var to = message.To;
            var type = message.Type;
            var parameters = message.Parameters;

            switch (type)
            {
                case "mouseMove":
                    var mouseX = Input.MouseXPosition;
                    // Program.Header is subtracted from the raw mouse y before it is handed to
                    // onMouseMove.
                    var mouseY = Input.MouseYPosition - Program.Header;
                    
                    onMouseMove(from, to, mouseX, mouseY, Util.Int(parameters));
                    break;
                
                case "mouseDown":
                    onMouseDown(from, to, Util.Int(parameters));
                    break;
                
                case "mouseUp":
                    onMouseUp(from, to, Util.Int(parameters));
                    break;
                
                case "clicked":
                    onClicked(from, to, Util.Int(parameters));
                    break;

                case "doubleClicked":
                    onDoubleClicked(from, to, Util.Int(parameters));
                    break;
                
                case "mouseWheel":
                    onMouseWheel(from, to, Util.Int(parameters));
                    break;

                default:
                    base.messageHandler(message);
                    break;
            }
        }

        /// <summary>
        /// Position is read with CastToInt, so any fractional position left by relative or
        /// directional moves is drawn at an integer point.
        /// </summary>
        protected virtual void preRender(Ortho gl)
        {
            var xposition = GetAttribute("x-position").CastToInt();
            var yposition = GetAttribute("y-position").CastToInt();
            var xscale = GetAttribute("x-scale").CastToDouble();
            var yscale = GetAttribute("y-scale").CastToDouble();
            var zrotate = GetAttribute("z-rotate").CastToDouble();
            var tint = GetAttribute("tint").CastToColor();

            // Pulses the hovered element. The sine maps to (s+1)/2/2 in 0..0.5, which times 255
            // plus 127.5 gives a grey between about 127 and 255. Example: sine 0 gives
            // 0.25*255+127.5, so c = 191.
            if (sandbox.Compositor.ObjectPoolHoverId == thisId)
            {
                var c = (byte)((Math.Sin(sandbox.Clock / 200 / 1000d) + 1) / 2  / 2 * 255 + (0.5 * 255));
                tint = gl.MixColors(tint, Sprockets.Color.Cast(c,c,c,255));
            }
            
            // Saves the incoming tint and mixes this element's tint into it, so children drawn
            // later inherit the combined tint.
            globalTint = gl.GlobalTint;
            
            gl.PushMatrix();
            // Reset restores the drawing defaults and keeps the parent's matrix, so the element is
            // placed relative to its parent; postRender pops back to that matrix.
            gl.Reset();
            gl.GlobalTint = gl.MixColors(tint, globalTint);
            gl.DepthLink(thisId);
            // Translate comes first, so rotation and scale act about the element's own position.
            gl.Translate(xposition, yposition);
            gl.Rotate(zrotate);
            gl.Scale(xscale, yscale);
        }

        protected virtual void render(Ortho gl)
        {
        }

        /// <summary>
        /// Children are drawn through the object trees while this element's matrix and tint are
        /// still applied.
        /// </summary>
        protected virtual void renderChildren(Ortho gl)
        {
            sandbox.ObjectTrees.RenderChildren(thisId, gl);
        }

        /// <summary>
        /// Undoes preRender in reverse: the saved tint is restored, then the matrix pushed there is
        /// popped.
        /// </summary>
        protected virtual void postRender(Ortho gl)
        {
            gl.GlobalTint = globalTint;
            gl.PopMatrix();
        }

        /// <summary>
        /// Hide removes the element from the object trees first. Sandbox hover and click ids that
        /// point at this element are then cleared, so none stays pointing at a disposed element.
        /// </summary>
        protected override void dispose()
        {
            Hide();
            if (IsHover)
                sandbox.ClearMouseHover();
            if (IsClicked)
                sandbox.ClearMouseClicked();
            
            base.dispose();
        }
    }
}

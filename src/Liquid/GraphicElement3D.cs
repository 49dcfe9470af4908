/*
 * Base class for 3D scene elements. It keeps position, scale, rotation and tint as named
 * attributes, registers with the sandbox's object trees while shown, and draws itself through a
 * Perspective in four overridable stages. preRender saves the global tint, pushes a matrix and
 * applies tint, translation, rotation and scale; postRender undoes these steps, so any override
 * must keep the two balanced. Elements are ordered by z-position through CompareTo. A change of
 * z-position or priority hides and reshows a visible element so the tree places it again.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class GraphicElement3D : Element, System.IComparable<GraphicElement3D>
    {
        protected bool isVisible; //If the element is visible
        protected long lastRender; //The last rendered time
        protected int priority; //Used for ordering elements within a tree
        /// <summary>
        /// Holds the Perspective's tint from preRender until postRender restores it.
        /// </summary>
        protected uint globalTint; //Saved global tint
        //Attributes
        protected Attribute xPosition;
        protected Attribute yPosition;
        /// <summary>
        /// Set in Constructor from the z-position attribute; eventHandler compares event senders
        /// against it.
        /// </summary>
        protected Attribute zPosition;
        protected Attribute xScale;
        protected Attribute yScale;
        protected Attribute zScale;
        protected Attribute xRotate;
        protected Attribute yRotate;
        protected Attribute zRotate;
        protected Attribute tint;

        public bool IsVisible => isVisible;
        /// <summary>
        /// While visible, changing the priority hides and reshows the element so the tree reinserts
        /// it in its new place; setting the same value does nothing.
        /// </summary>
        public int Priority { get { return priority; } set { if (priority == value) { return; } bool flag = isVisible; if (flag) { Hide(); } priority = value; if (flag) { Show(); } } }

        public GraphicElement3D(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect() => "GraphicElement3D";

        //Public methods _________________________

        //Construct an instance of this object
        public void Constructor()
        {
            // The attributes must be set before GetAttribute("z-position") can return the object
            // to subscribe to; the tint starts as 0xFFFFFFFF.
            base.Constructor();
            isVisible = false;
            priority = 0;
            SetAttribute("x-position", 0.0);
            SetAttribute("y-position", 0.0);
            SetAttribute("z-position", 0.0);
            SetAttribute("x-scale", 1.0);
            SetAttribute("y-scale", 1.0);
            SetAttribute("z-scale", 1.0);
            SetAttribute("x-rotate", 0.0);
            SetAttribute("y-rotate", 0.0);
            SetAttribute("z-rotate", 0.0);
            SetAttribute("tint", 0xFFFFFFFF);
            zPosition = GetAttribute("z-position");
            SubscribeEvent(zPosition, "attributeChanged");
        }

        //Order elements by their z-position
        public int CompareTo(GraphicElement3D other)
        {
            // A null other sorts before this element; otherwise the lower z-position comes first,
            // and equal depths compare as 0.
            if (other is null)
            {
                return 1;
            }
            float ownDepth = GetAttribute("z-position").CastToFloat();
            float otherDepth = other.GetAttribute("z-position").CastToFloat();
            if (ownDepth < otherDepth)
            {
                return -1;
            }
            if (ownDepth > otherDepth)
            {
                return 1;
            }
            return 0;
        }

        //Set alpha on this sprite's color
        public void Alpha(byte alpha)
        {
            // Only the tint's alpha byte changes; the color channels keep their values.
            uint color = GetAttribute("tint").CastToColor();
            color = Sprockets.Color.WithAlpha(color, alpha);
            SetAttribute("tint", color);
        }

        //Transition alpha on this sprite's color
        public void AlphaTo(byte alpha, int duration)
        {
            // The target keeps the tint color read at call time and swaps in the new alpha.
            uint color = GetAttribute("tint").CastToColor();
            color = Sprockets.Color.WithAlpha(color, alpha);
            SetAttributeTransition("tint", color, duration);
        }

        //Center this element
        public void Center()
        {
            // Moves at once, without a transition.
            SetAttribute("x-position", 0.0);
            SetAttribute("y-position", 0.0);
            SetAttribute("z-position", 0.0);
        }

        //Hide this element
        public void Hide()
        {
            // The isVisible guard makes Hide3D run once per shown period; repeated calls do
            // nothing.
            if (isVisible)
            {
                isVisible = false;
                sandbox.ObjectTrees.Hide3D(this);
            }
        }

        //Move this element
        public void Move(double xPosition, double yPosition, double zPosition)
        {
            SetAttribute("x-position", xPosition);
            SetAttribute("y-position", yPosition);
            SetAttribute("z-position", zPosition);
        }

        //Move this element to a position over a period of time
        public void MoveTo(double xPosition, double yPosition, double zPosition, int duration)
        {
            // Each axis gets its own transition with the same duration, so the three run side by
            // side.
            SetAttributeTransition("x-position", xPosition, duration);
            SetAttributeTransition("y-position", yPosition, duration);
            SetAttributeTransition("z-position", zPosition, duration);
        }

        //Move this element relative to its position
        public void MoveRelative(double xStep, double yStep, double zStep)
        {
            double curXPosition = GetAttribute("x-position").CastToDouble();
            double curYPosition = GetAttribute("y-position").CastToDouble();
            double curZPosition = GetAttribute("z-position").CastToDouble();
            // Steps are added to the attribute values current at call time.
            double newXPosition = curXPosition + xStep;
            double newYPosition = curYPosition + yStep;
            double newZPosition = curZPosition + zStep;
            SetAttribute("x-position", newXPosition);
            SetAttribute("y-position", newYPosition);
            SetAttribute("z-position", newZPosition);
        }

        //Rotate this element
        public void Rotate(double xRotation, double yRotation, double zRotation)
        {
            SetAttribute("x-rotate", xRotation);
            SetAttribute("y-rotate", yRotation);
            SetAttribute("z-rotate", zRotation);
        }

        //Rotate this element to a degree over a period of time
        public void RotateTo(double xRotation, double yRotation, double zRotation, int speed)
        {
            // speed is passed as the transition duration, as in ScaleTo and TintTo.
            SetAttributeTransition("x-rotate", xRotation, speed);
            SetAttributeTransition("y-rotate", yRotation, speed);
            SetAttributeTransition("z-rotate", zRotation, speed);
        }

        //Scale this element
        public void Scale(double xScale, double yScale, double zScale)
        {
            SetAttribute("x-scale", xScale);
            SetAttribute("y-scale", yScale);
            SetAttribute("z-scale", zScale);
        }

        //Scale this element to a size over a period of time
        public void ScaleTo(double xScale, double yScale, double zScale, int speed)
        {
            SetAttributeTransition("x-scale", xScale, speed);
            SetAttributeTransition("y-scale", yScale, speed);
            SetAttributeTransition("z-scale", zScale, speed);
        }

        //Show this element
        public void Show()
        {
            // The isVisible guard makes Show3D run once until the next Hide.
            if (!isVisible)
            {
                isVisible = true;
                sandbox.ObjectTrees.Show3D(this);
            }
        }

        //Tint this element
        public void Tint(uint color)
        {
            SetAttribute("tint", color);
        }

        //Transtion a element to a tint color
        public void TintTo(uint color, int speed)
        {
            SetAttributeTransition("tint", color, speed);
        }

        public void VRender(LiquidClass liquidClass, Perspective gl)
        {
            // lastRender records process.Clock at the start of each render.
            long curTime = process.Clock;
            lastRender = curTime;

            // The stage order matters: tint and matrix are set up before the element's own
            // drawing, children draw inside the same transform, and the state is restored last.
            preRender(gl);
            render(gl);
            renderChildren(gl);
            postRender(gl);
        }

        //Protected methods inherited from extended class _______________________________

        //Override event handler
        protected override void eventHandler(Event evt)
        {
            // The base handler runs first; only an attributeChanged event from this element's own
            // z-position attribute, while visible, triggers the hide and show that re-sorts it.
            base.eventHandler(evt);
            if (evt.From == zPosition)
            {
                if (evt.Type == "attributeChanged" && isVisible)
                {
                    Hide();
                    Show();
                }
            }
        }

        //Methods for developer override ___________________________

        //3D rendering method (preRender, render, renderChildren and postRender)
        protected virtual void preRender(Perspective gl)
        {
            double xPosition = GetAttribute("x-position").CastToDouble();
            double yPosition = GetAttribute("y-position").CastToDouble();
            double zPosition = GetAttribute("z-position").CastToDouble();
            double xScale = GetAttribute("x-scale").CastToDouble();
            double yScale = GetAttribute("y-scale").CastToDouble();
            double zScale = GetAttribute("z-scale").CastToDouble();
            double xRotate = GetAttribute("x-rotate").CastToDouble();
            double yRotate = GetAttribute("y-rotate").CastToDouble();
            double zRotate = GetAttribute("z-rotate").CastToDouble();
            uint tint = GetAttribute("tint").CastToColor();
            // The global tint is saved before it is overwritten so postRender can restore it, and
            // this element's tint is mixed with the inherited one so nested tints combine.
            globalTint = gl.GlobalTint;
            gl.PushMatrix();
            gl.Reset();
            gl.GlobalTint = gl.MixColors(tint, globalTint);
            // The transforms are applied in the order translate, rotate, scale.
            gl.Translate(xPosition, yPosition, zPosition);
            gl.Rotate(xRotate, yRotate, zRotate);
            gl.Scale(xScale, yScale, zScale);
        }
        
        protected virtual void render(Perspective gl)
        {
        }
        
        protected virtual void renderChildren(Perspective gl)
        {
            // Children are drawn with this element's id as their parent and null as the third
            // argument.
            sandbox.ObjectTrees.RenderChildren3D(thisId, gl, null);
        }
        
        protected virtual void postRender(Perspective gl)
        {
            // A texture that render left bound is unbound before the matrix pop and tint restore
            // that close the stage.
            if (gl.IsTextureMapped)
            {
                gl.UnbindTexture();
            }
            gl.PopMatrix();
            gl.GlobalTint = globalTint;
        }

        protected override void dispose()
        {
            // Hide removes the element from the object trees before base disposal.
            Hide();
            base.dispose();
        }

        protected override void shutdown()
        {
            // The attribute reference is dropped before base.shutdown.
            zPosition = null;
            base.shutdown();
        }
    }
}

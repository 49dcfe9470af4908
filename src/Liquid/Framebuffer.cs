/*
 * Wraps either an off-screen GL framebuffer or, for DefaultFramebuffer, the window itself,
 * together with Ortho and Perspective drawing objects built on the same GLFramebuffer. A null
 * glFramebuffer stands for the window, and Width and Height then read the game window's size.
 * SandboxFramebuffer adds a screen position that can be set directly or moved linearly over time
 * through interrupts.
 */
using System;
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
    public class DefaultFramebuffer : Framebuffer
    {
        public DefaultFramebuffer(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect() => $"DefaultFramebuffer (Resolution: {Width}x{Height})";

        public void Constructor()
        {
            base.Constructor();
            // Leaves glFramebuffer null, so the Ortho and Perspective receive null and the size
            // properties report the window size.
            glFramebuffer = null;
            ortho = sandbox.ObjectFactory.NewOrtho(glFramebuffer, thisId);
            perspective = sandbox.ObjectFactory.NewPerspective(glFramebuffer, thisId);
        }
    }

    public class Framebuffer : Object
    {
        protected GLFramebuffer? glFramebuffer;
        protected Ortho? ortho;
        protected Perspective? perspective;

        public GLFramebuffer? GLFramebuffer => glFramebuffer;
        public int Width => glFramebuffer == null ? Program.GameWindow.Width : glFramebuffer.Width;
        public int Height => glFramebuffer == null ? Program.GameWindow.Height : glFramebuffer.Height;
        public Ortho Ortho => ortho;
        public Perspective Perspective => perspective;

        public Framebuffer(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect() => $"Framebuffer (Resolution: {Width}x{Height})";

        public void Constructor(int width, int height)
        {
            Constructor();
            // Both drawing objects are created with this object's id and freed again in shutdown.
            glFramebuffer = new GLFramebuffer(width, height, false);
            ortho = sandbox.ObjectFactory.NewOrtho(glFramebuffer, thisId);
            perspective = sandbox.ObjectFactory.NewPerspective(glFramebuffer, thisId);
        }

        protected override void messageHandler(Message message)
        {
            // Drag, flip and full-screen messages sent to this object are echoed through
            // EchoMessage with an empty argument; all other messages, and messages for other
            // targets, go to the base handler.
            if (message.To == this)
            {
                switch (message.Type)
                {
                    case "dragDown":
                    case "dragUp":
                        EchoMessage(message.Type, "");
                        break;
                    case "flipToBack":
                    case "flipToFront":
                    case "toggleFullScreen":
                        EchoMessage(message.Type, "");
                        break;
                    default:
                        base.messageHandler(message);
                        break;
                }
            }
            else
            {
                base.messageHandler(message);
            }
        }

        protected override void dispose()
        {
            // Frees the GL framebuffer here; the Ortho and Perspective objects are released in
            // shutdown.
            glFramebuffer?.Free();
            base.dispose();
        }

        protected override void shutdown()
        {
            glFramebuffer = null;
            sandbox.ObjectPool.Free(ortho);
            ortho = null;
            sandbox.ObjectPool.Free(perspective);
            perspective = null;
            base.shutdown();
        }
    }

	public class SandboxFramebuffer : Framebuffer
    {
        protected int xPosition;
        protected int yPosition;
        protected int beginXPosition;
        protected int beginYPosition;
        protected int endXPosition;
        protected int endYPosition;
        protected long startTime;
        protected int duration;

        public int XPosition => xPosition;
        public int YPosition => yPosition;

        public SandboxFramebuffer(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect() => $"SandboxFramebuffer (Resolution: {Width}x{Height})";

		public void Constructor()
        {
            // Takes the window size at construction time and starts the position at the window
            // center, for example 640, 360 for a 1280x720 window.
            int width = Program.GameWindow.Width;
            int height = Program.GameWindow.Height;
            Constructor(width, height);
            xPosition = width / 2;
            yPosition = height / 2;
        }

        public void Move(int xPosition, int yPosition)
        {
            this.xPosition = xPosition;
            this.yPosition = yPosition;
        }

        public void MoveTo(int xPosition, int yPosition, int duration)
        {
            // Records the current position as the start and the current time as startTime, and
            // stores duration multiplied by 1000. EnableInterrupts starts the interrupt calls that
            // move the position.
            beginXPosition = this.xPosition;
            beginYPosition = this.yPosition;
            endXPosition = xPosition;
            endYPosition = yPosition;
            startTime = Program.Exec.Time;
            this.duration = duration * 1000;
            EnableInterrupts();
        }

        //Overrides inherited method
        protected override void interrupt(int deltaTime)
        {
            base.interrupt(deltaTime);
            // Interpolates linearly by the elapsed fraction: moving x from 0 to 100, halfway gives
            // 50. At fraction 1 the result equals the end point exactly, which turns the
            // interrupts off.
            double offsetPercent = (double)(Program.Exec.Time - startTime) / (double)duration;
            offsetPercent = Util.Clamp(offsetPercent, 0.0, 1.0);
            double oppositePercent = 1.0 - offsetPercent;
            xPosition = (int)(endXPosition * offsetPercent + beginXPosition * oppositePercent);
            yPosition = (int)(endYPosition * offsetPercent + beginYPosition * oppositePercent);
            if (xPosition == endXPosition && yPosition == endYPosition)
            {
                DisableInterrupts();
            }
        }
    }
}

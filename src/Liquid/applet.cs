/*
 * Implements a concrete applet whose view is an AppletView sized from the process properties. It
 * adds a message-queue API for interpreter programs: peek, dequeue, wait and clear, plus the
 * Evolve coroutines, which are meant to be called repeatedly. These methods lean on the process
 * state: a call made while Running switches to Waiting and does its work, and the state goes back
 * to Running when the pass is over, which tells the caller to move on. Open and SetView let a
 * program install its own view before the window opens.
 */
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Liquid;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class Applet : AppletKit
    {
        protected AppletView appletView;

        public Applet(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect() => "Applet " + name;

        protected override void setLiquidClass()
        {
            name = "Applet";
        }

        private void init()
        {
        }

        /// <summary>
        /// The size defaults to 640x480, and the width and height properties override each
        /// dimension on its own. For example, width "800" with no height gives 800x480. An autoopen
        /// value of "0" turns automatic opening off. view receives the pool's Copy of appletView,
        /// and each field is freed by its own shutdown.
        /// </summary>
        protected override void initView()
        {
            int width = 640;
            int height = 480;

            if (properties.ContainsKey("autoopen") && properties["autoopen"] == "0")
            {
                autoOpen = false;
            }

            if (properties.ContainsKey("width"))
            {
                width = Util.Int(properties["width"]);
            }

            if (properties.ContainsKey("height"))
            {
                height = Util.Int(properties["height"]);
            }

            appletView = sandbox.ObjectFactory.NewAppletView(width, height, thisId);
            view = sandbox.ObjectPool.Copy(appletView) as View;
        }

        public override void Next()
        {
            // When any part of the applet holds focus, focus is moved onto the view before the
            // base step.
            if (hasFocus())
            {
                sandbox.Focus = view;
            }

            base.Next();
        }

        /// <summary>
        /// Frees each queued message through the pool as it is removed.
        /// </summary>
        public void ClearMessageQueue()
        {
            while (messageQueue.Count != 0)
            {
                Message message = messageQueue.Dequeue();
                sandbox.ObjectPool.Free(message);
            }
        }

        /// <summary>
        /// Returns null when the queue is empty; the message is removed but not freed here.
        /// </summary>
        public Message DequeueMessage()
        {
            if (messageQueue.Count == 0)
            {
                return null;
            }

            return messageQueue.Dequeue();
        }

        /// <summary>
        /// Trace: a call while Running switches to Waiting. If the window has closed, it returns to
        /// Running and returns. Otherwise it dispatches and frees every queued message, sets
        /// Running once the queue is empty, and refreshes the screen.
        /// </summary>
        public void Evolve()
        {
            // this coroutine does the following:
            //  - resumes the process after the window has closed
            //  - dispatches messages from the message queue until esc key or empty message queue
            //  - then refreshes the screen

            if (IsYielding) // weird case of Evolve while still closing
            {
                Update(); // will refresh the screen
                return;
            }

            if (IsRunning)
            {
                SetState(ProcessState.Waiting);
            }

            if (window.IsClosed)
            {
                SetState(ProcessState.Running);
                return;
            }
            else
            {
                while (messageQueue.Count != 0)
                {
                    Message message = messageQueue.Dequeue();

                    // ESC ends the pass early, leaving any remaining messages in the queue.
                    if (message.Type == "keyDown" && message.Parameters == "27") // ESC key
                    {
                        sandbox.ObjectPool.Free(message);
                        SetState(ProcessState.Running);
                        return;
                    }

                    message.Dispatch();
                    sandbox.ObjectPool.Free(message);
                }
            }

            if (messageQueue.Count == 0)
            {
                SetState(ProcessState.Running);
            }

            Update(); // will refresh the screen
        }

        /// <summary>
        /// Differs from Evolve only at entry: a call made while Waiting just switches back to
        /// Running and returns, so consecutive calls alternate between a dispatch pass and a
        /// resume.
        /// </summary>
        public void EvolveOnce()
        {
            if (IsWaiting)
            {
                SetState(ProcessState.Running);
                return;
            }

            if (IsYielding) // weird case of Evolve while still closing
            {
                Update(); // will refresh the screen
                return;
            }

            if (IsRunning)
            {
                SetState(ProcessState.Waiting);
            }

            if (window.IsClosed)
            {
                SetState(ProcessState.Running);
                return;
            }
            else
            {
                while (messageQueue.Count != 0)
                {
                    Message message = messageQueue.Dequeue();

                    if (message.Type == "keyDown" && message.Parameters == "27") // ESC key
                    {
                        sandbox.ObjectPool.Free(message);
                        SetState(ProcessState.Running);
                        return;
                    }

                    message.Dispatch();
                    sandbox.ObjectPool.Free(message);
                }
            }

            if (messageQueue.Count == 0)
            {
                SetState(ProcessState.Running);
            }

            Update(); // will refresh the screen
        }

        public bool IsMessageQueueEmpty()
        {
            return messageQueue.Count == 0;
        }

        /// <summary>
        /// Unlike AppletKit.Open, this version ignores autoOpen and moves focus to the view when it
        /// resumes.
        /// </summary>
        public void Open()
        {
            if (IsRunning)
            {
                open();
                alarmClock = clock + 500000;
                SetState(ProcessState.Waiting);
            }
            else
            {
                if (clock < alarmClock)
                {
                    return;
                }

                sandbox.Focus = view;
                alarmClock = 0;
                SetState(ProcessState.Running);
            }
        }

        /// <summary>
        /// In the first phase, a null view raises NullObject. A different view replaces the current
        /// one: the old pool reference is freed, a Copy of the new view is kept, and the new view's
        /// border and background are cleared before it is installed in the window and given focus.
        /// The window then opens and the process waits as Open() does.
        /// </summary>
        public void Open(View view, bool unlimitedXY = false)
        {
            if (IsRunning)
            {
                if (view == null)
                {
                    RaiseError(ErrorCode.NullObject);
                    return;
                }

                if (this.view != view)
                {
                    sandbox.ObjectPool.Free(this.view);
                    this.view = null;
                    this.view = sandbox.ObjectPool.Copy(view) as View;

                    view.SetBorderColor(0);
                    view.SetBackgroundColor(0);
                    window.SetView(view, unlimitedXY);
                    sandbox.Focus = view;
                }

                open();
                alarmClock = clock + 500000;
                SetState(ProcessState.Waiting);
            }
            else
            {
                if (clock < alarmClock)
                {
                    return;
                }

                // Here view is the argument, not the field, so on resuming, focus goes to the view
                // passed to this call.
                sandbox.Focus = view;
                alarmClock = 0;
                SetState(ProcessState.Running);
            }
        }

        /// <summary>
        /// Returns the head of the queue without removing it, or null when the queue is empty.
        /// </summary>
        public Message PeekMessage()
        {
            Message message = (messageQueue.Count == 0) ? null : messageQueue.Peek();
            sandbox.ObjectPool.Copy(message);
            return message;
        }

        /// <summary>
        /// Swaps the view in the same way as Open(View) but leaves the border and background
        /// untouched and does not open the window.
        /// </summary>
        public void SetView(View view, bool unlimitedXY = false)
        {
            if (view == null)
            {
                RaiseError(ErrorCode.NullObject);
                return;
            }

            if (this.view != view)
            {
                sandbox.ObjectPool.Free(this.view);
                this.view = null;
                this.view = sandbox.ObjectPool.Copy(view) as View;

                window.SetView(view, unlimitedXY);
                sandbox.Focus = view;
            }
        }

        /// <summary>
        /// Opens another window at top level without pausing the process.
        /// </summary>
        public void ShowModeless(Window window)
        {
            window.IncludeInRenderTree = false;
            window.Open();
        }

        /// <summary>
        /// Meant to be called repeatedly. The first call while Running discards queued messages and
        /// waits. Each later call pumps and returns null while the queue is empty, and once a
        /// message arrives it sets Running and returns that message.
        /// </summary>
        public Message WaitMessage()
        {
            if (IsYielding)
            {
                Update();
                return null;
            }

            if (IsRunning)
            {
                ClearMessageQueue(); // since WaitMessage waits for the next message
                SetState(ProcessState.Waiting);
            }

            if (IsMessageQueueEmpty())
            {
                RunMessagePump(); // get a new message from the OpenTK message queue

                SetState(ProcessState.Waiting);
                Update();
                return null;
            }
            else
            {
                SetState(ProcessState.Running);
                return DequeueMessage();
            }
        }

        /// <summary>
        /// Frees the AppletView's own pool reference; the base shutdown frees view.
        /// </summary>
        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(appletView);
            appletView = null;
            base.shutdown();
        }
    }
}

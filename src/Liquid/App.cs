/*
 * Gives the application kit a full-screen view plus blocking-style calls (Evolve, EvolveOnce,
 * ShowModal, WaitMessage) that span several scheduler passes by switching the process between
 * Running and Waiting. A call made while Running does its setup and moves to Waiting, and a later
 * pass finishes the work and returns to Running. A yielding process gets only Update() and returns
 * at once. A closed screen resets the state to Running and returns a default result. Messages
 * taken from the queue are freed back to the sandbox object pool once handled.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using System;

namespace BrivoZo.Liquid;

public class App: AppKit
{
    protected AppView	appView;

    public App(Sandbox sandbox, int id) : base(sandbox, id)
    {
    }

    public override string Inspect()
    {
        return "App " + name;
    }

    public void Constructor(string arguments)
    {
        base.Constructor(arguments);
        init();
    }

    protected override void setLiquidClass()
    {
        name = "App";
    }

    private void init()
    {
    }

    protected override void initView()
    {
        // The view is sized to the whole screen, and view holds a second pool reference obtained
        // through Copy. appView is freed in this class's shutdown and view in the base shutdown.
        appView = sandbox.ObjectFactory.NewAppView(screen.Width, screen.Height, thisId);
        view = sandbox.ObjectPool.Copy(appView) as View;
        // Kept out of the render tree because AppKit.Draw renders the view itself through VRender.
        view.IncludeInRenderTree = false;
        view.Show();
        view.Center();
        sandbox.Focus = view;
    }

    public override void Next()
    {
        // Focus is pulled back to the view whenever the process, its screen, the view or a scroll
        // bar of the view holds it.
        if (hasFocus())
            sandbox.Focus = view;

        base.Next();
    }

	public void ClearMessageQueue()
	{
		while (messageQueue.Count != 0)
		{
			Message m = messageQueue.Dequeue();
			sandbox.ObjectPool.Free(m);
		}
	}

	public Message DequeueMessage()
	{
		if (messageQueue.Count == 0)
			return null;

		return messageQueue.Dequeue();
	}

	public void Evolve()
	{
		if (IsYielding)
		{
			Update();
			return;
		}

		if (IsRunning)
			SetState(ProcessState.Waiting);

		if (screen.IsClosed)
		{
			SetState(ProcessState.Running);
			return;
		}

		// Dispatches each queued message in order. A keyDown with parameters "27" stops the
		// draining and leaves later messages queued, then returns to Running without calling
		// Update.
		while (messageQueue.Count != 0)
		{
			Message m = messageQueue.Dequeue();
			if (m.Type == "keyDown" && m.Parameters == "27")
			{
				sandbox.ObjectPool.Free(m);
				SetState(ProcessState.Running);
				return;
			}

			m.Dispatch();
			sandbox.ObjectPool.Free(m);
		}

		SetState(ProcessState.Running);
		Update();
	}

	public void EvolveOnce()
	{
		// Unlike Evolve, a pass that finds the process Waiting only sets it back to Running. A
		// pass starting from Running moves to Waiting and drains the queue in the same pass.
		if (IsWaiting)
		{
			SetState(ProcessState.Running);
			return;
		}

		if (IsYielding)
		{
			Update();
			return;
		}

		if (IsRunning)
			SetState(ProcessState.Waiting);

		if (screen.IsClosed)
		{
			SetState(ProcessState.Running);
			return;
		}

		while (messageQueue.Count != 0)
		{
			Message m = messageQueue.Dequeue();
			if (m.Type == "keyDown" && m.Parameters == "27")
			{
				sandbox.ObjectPool.Free(m);
				SetState(ProcessState.Running);
				return;
			}

			m.Dispatch();
			sandbox.ObjectPool.Free(m);
		}

		SetState(ProcessState.Running);
		Update();
	}

	public bool IsMessageQueueEmpty()
	{
		return messageQueue.Count == 0;
	}

	public Message PeekMessage()
	{
		Message m;

		if (messageQueue.Count == 0)
			m = null;
		else
			m = messageQueue.Peek();

		sandbox.ObjectPool.Copy(m);

		return m;
	}

	public int ShowModal(Window window)
	{
		if (IsYielding)
		{
			Update();
			return 0;
		}

		if (IsRunning)
		{
			InternalShowModal(window, true, null, null);
			SetState(ProcessState.Waiting);
		}

		if (screen.IsClosed)
		{
			SetState(ProcessState.Running);
			return 0;
		}

		// While the modal window is still open the call returns 0 and stays Waiting. Once
		// AppKit.Wait clears modalWindow, the window's ReturnValue is returned.
		if (modalWindow != null)
			return 0;

		SetState(ProcessState.Running);

		return window.ReturnValue;
	}

	public void ShowModeless(Window window)
	{
		window.Open();
	}

	public Message WaitMessage()
	{
		if (IsYielding)
		{
			Update();
			return null;
		}

		if (IsRunning)
		{
			// Messages queued before the wait began are discarded, so only later ones can be
			// returned.
			ClearMessageQueue();
			SetState(ProcessState.Waiting);
		}

		if (screen.IsClosed)
		{
			SetState(ProcessState.Running);
			return null;
		}

		// With nothing queued, the message pump runs and the call returns null with the state back
		// at Running.
		if (IsMessageQueueEmpty())
		{
			RunMessagePump();
			SetState(ProcessState.Running);
			Update();
			return null;
		}

		SetState(ProcessState.Running);
		return DequeueMessage();
	}

    protected override void shutdown()
    {
        sandbox.ObjectPool.Free(appView);
        appView = null;
        base.shutdown();
    }
}

/*
 * Process without a screen. Each Next dispatches and frees every queued message, updates its child
 * objects and moves a Running process to Waiting.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid;

public class BackgroundProcess: Process
{
    public BackgroundProcess(Sandbox sandbox, int id) : base(sandbox, id)
    {
    }

    public override string Inspect()
    {
        return "BackgroundProcess " + name;
    }

    protected override void setLiquidClass()
    {
        name = "BackgroundProcess";
    }

    public override void Next()
    {
        while (messageQueue.Count != 0)
        {
            Message message = messageQueue.Dequeue();
            message.Dispatch();
            sandbox.ObjectPool.Free(message);
        }

        sandbox.ObjectTrees.UpdateChildren(thisId);
        if (IsRunning)
            SetState(ProcessState.Waiting);
    }
}

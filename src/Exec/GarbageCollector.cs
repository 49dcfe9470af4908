namespace BrivoZo.Exec
{
	// GarbageCollector
	// Collects the objects the ObjectPool marked when their reference count reached zero. Each is
	// disposed (out of the object trees, events cancelled, messages to it purged), destroyed and
	// shut down (it frees what it holds, which may mark more objects), then its slot is given back.
	// Run drains the marks made while it runs too, and may be called again from a shutdown (a
	// process collects its child processes before freeing its file manager).
	public class GarbageCollector
	{
		private readonly Sandbox sandbox;
		
		public GarbageCollector(Sandbox sandbox)
		{
			this.sandbox = sandbox;
		}
		
		public void Run()
		{
			ObjectPool objectPool = sandbox.ObjectPool;
			Liquid.Object obj;
			while ((obj = objectPool.TakeMarked()) != null)
			{
				// Marked twice (copied and freed again before a sweep): already collected.
				if (objectPool[obj.ThisId] != obj)
				{
					continue;
				}
				// A reference taken again after the last Free keeps the object alive.
				if (objectPool.GetReferenceCount(obj.ThisId) > 0)
				{
					obj.IsMarked = false;
					continue;
				}
				LiquidClass liquidClass = obj.LiquidClass;
				obj.VDispose(liquidClass);
				obj.VDestructor(liquidClass);
				obj.VShutdown(liquidClass);
				objectPool.Release(obj);
			}
		}
	}
}

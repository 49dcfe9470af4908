using BrivoZo.Exec;

namespace BrivoZo.Liquid;

/// <summary>
/// Represents a typeless entity that can respond to update tree logic, handle events and messages, and interrupt or die at any time.
/// </summary>
public class Entity : Object
{
	protected bool isRunning;
	protected bool includeInUpdateTree;
	protected long lastUpdate;

	/// <summary>
	/// Indicates whether the entity is currently participating within the system's update tree.
	/// </summary>
	public bool IsRunning
	{
		get { return isRunning; }
	}

	/// <summary>
	/// Sets whether the entity is eligible to notify the sandbox that it wants to participate within the system's update tree.
	/// A setting of false allows for a custom update management scheme, or no update management at all if not overridden.
	/// </summary>
	public bool IncludeInUpdateTree
	{
		set { includeInUpdateTree = value; }
		get { return includeInUpdateTree; }
	}

	public Entity(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}

	/// <summary>
	/// Inspects the contents of the entity.
	/// </summary>
	public override string Inspect()
	{
		return "Entity";
	}

	public void Constructor()
	{
		base.Constructor();

		isRunning = false;
		includeInUpdateTree = true;
		// Taking the clock at construction keeps the first VUpdate delta small instead of
		// measuring from zero.
		lastUpdate = process.Clock;
	}

	/// <summary>Notify the sandbox that the entity wants to participate within the system's update tree.</summary>
	public void Start()
	{
		if (!isRunning)
		{
			isRunning = true;

			// When the entity is kept out of the update tree, isRunning still changes but the
			// sandbox is not told.
			if (includeInUpdateTree)
			{
				sandbox.ObjectTrees.Start(this);
			}
		}
	}

	/// <summary>Notify the sandbox that the entity no longer wants to participate within the system's update tree.</summary>
	public void Stop()
	{
		if (isRunning)
		{
			isRunning = false;

			if (includeInUpdateTree)
			{
				sandbox.ObjectTrees.Stop(this);
			}
		}
	}

	public void VUpdate(LiquidClass liquidClass)
	{
		long clock = process.Clock;
		// The clock runs in units 1000 times finer than deltaTime; for example, a clock gap of
		// 16000 gives a deltaTime of 16. The division truncates, so remainders are lost each tick.
		int deltaTime = (int)((clock - lastUpdate) / 1000);
		lastUpdate = clock;

		update(deltaTime);
	}

	protected virtual void update(int deltaTime)
	{
	}

	protected override void dispose()
	{
		// Stopping first removes the entity from the update tree before the base class tears it
		// down.
		Stop();

		base.dispose();
	}
}

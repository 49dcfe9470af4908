using BrivoZo.Exec;

namespace BrivoZo.Liquid;

/// <summary>
/// Represents an event that is typically broadcasted from an object to any subscribers. Builds upon Objects parent/child relationships.
/// </summary>
public class Event : Object
{
	protected Object from;
	protected string type;
	protected string parameters;

	/// <summary>
	/// The source of the event.
	/// </summary>
	public Object From
	{
		get { return from; }
	}

	/// <summary>
	/// The event name used to identify it; similar to an event handler.
	/// </summary>
	public string Type
	{
		get { return type; }
	}

	/// <summary>
	/// An unprocessed set of parameters--a string that's broken apart into an array delimited by '/##'.
	/// </summary>
	public string Parameters
	{
		get { return parameters; }
	}

	public Event(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}

	/// <summary>
	/// Inspects the contents of the event.
	/// </summary>
	public override string Inspect()
	{
		return $"Event (Type: \"{type}\", Parameters: \"{parameters}\")";
	}

	public void Constructor(Object from, string type, string parameters)
	{
		Constructor();

		this.from = from;
		this.type = type;
		this.parameters = parameters;
	}

	protected override void shutdown()
	{
		// Only the reference to the source is dropped on shutdown; the event's type and parameter
		// strings are kept.
		from = null;

		base.shutdown();
	}
}

using BrivoZo.DSL;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid;

/// <summary>
/// Represents a transition slide from one double or color value, that can be interrupted or die at any time.
/// </summary>
public class Transition : Object
{
	protected LiquidClass type;
	protected string function;
	protected double value;
	protected long startTime;
	protected double startValue;
	protected double endValue;
	protected int delay;
	protected int duration;

	/// <summary>
	/// The underlying type.
	/// </summary>
	public LiquidClass Type
	{
		get { return type; }
	}

	/// <summary>
	/// The smoothing function applied to the transition--currently only linear is supported.
	/// </summary>
	public string Function
	{
		get { return function; }
	}

	/// <summary>
	/// The last calculated value of the transition.
	/// </summary>
	public double Value
	{
		get { return value; }
	}

	/// <summary>
	/// The time the transition was (re)started.
	/// </summary>
	public long StartTime
	{
		get { return startTime; }
	}

	/// <summary>
	/// The underlying duration of the transition.
	/// </summary>
	public long Duration
	{
		get { return duration; }
	}

	public Transition(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}

	/// <summary>
	/// Inspects the contents of the transition.
	/// </summary>
	public override string Inspect()
	{
		return $"Transition (Type: {type}, Value: {value})";
	}

	public void Constructor(double value, int duration)
	{
		Constructor();

		// Duration is checked in the caller's units, 25 to 1000000 inclusive. It is stored ×1000
		// to match the clock units, so 25 becomes 25000; the largest value becomes 1e9, which
		// still fits in an int.
		if (duration < 25 || duration > 1000000)
		{
			RaiseError(ErrorCode.IllegalQuantity);
			return;
		}

		type = LiquidClass.Double;
		function = "linear";
		this.value = value;
		startTime = process.Clock;
		// Start and end both begin at the given value; Reset later moves the start to the
		// attribute's current value.
		startValue = value;
		endValue = value;
		delay = 0;
		this.duration = duration * 1000;
	}

	public void Constructor(uint value, int duration)
	{
		Constructor();

		if (duration < 25 || duration > 1000000)
		{
			RaiseError(ErrorCode.IllegalQuantity);
			return;
		}

		type = LiquidClass.Color;
		function = "linear";
		this.value = value;
		startTime = process.Clock;
		startValue = value;
		endValue = value;
		delay = 0;
		this.duration = duration * 1000;
	}

	/// <summary>
	/// Restarts the clock and the starting point; the end value is left unchanged.
	/// </summary>
	public void Reset(double value)
	{
		this.value = value;
		startTime = process.Clock;
		startValue = value;
	}

	protected override void interrupt(int deltaTime)
	{
		base.interrupt(deltaTime);

		// t is the elapsed fraction; for example, 500 clock units into a duration of 1000 gives t
		// = 0.5. Clamping holds it at 1 after the end, so the value stops at endValue.
		float t = (float)(process.Clock - startTime) / duration;
		t = Util.Clamp(t, 0f, 1f);
		float oneMinusT = 1f - t;

		switch (type)
		{
			case LiquidClass.Color: value = Color.Gradient((uint)startValue, (uint)endValue, t); break;
			// This is a linear blend; with start 10, end 20 and t = 0.25 the value is 12.5.
			case LiquidClass.Double: value = ((double)endValue * t) + ((double)startValue * oneMinusT); break;
			default: RaiseError(ErrorCode.InternalError); return;
		}

		if (process.Clock >= startTime + duration)
		{
			DisableInterrupts();
		}
	}
}

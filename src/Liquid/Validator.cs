using BrivoZo.Exec;
using System.Text.RegularExpressions;

using BrivoZo;

namespace BrivoZo.Liquid;

/// <summary>
/// Represents a validator that can be applied to an attribute.
/// Each function applies a specific type of validation test to the attribute.
/// </summary>
public class Validator : Object
{
	protected LiquidClass type;
	protected string function;
	protected string parameters;

	public LiquidClass Type
	{
		get { return type; }
	}

	public string Function
	{
		get { return function; }
	}

	public string Parameters
	{
		get { return parameters; }
	}

	public Validator(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}

	/// <summary>
	/// Inspects the contents of the validator.
	/// </summary>
	public override string Inspect()
	{
		return $"Validator (Type: {type}, Function: {function}, Parameters: \"{parameters}\")";
	}

	public void Constructor(string function)
	{
		Constructor();

		// Function names are matched without regard to case or surrounding spaces, so " IsRequired
		// " is accepted.
		function = function.Trim().ToLower();
		switch (function)
		{
			case "isrequired": isRequired(); break;
			default: RaiseError(ErrorCode.Denied); break;
		}
	}

	public void Constructor(string function, string parameters)
	{
		Constructor();

		function = function.Trim().ToLower();
		parameters = parameters.Trim();

		switch (function)
		{
			case "inrange": inRange(parameters); break;
			case "minlength": minLength(parameters); break;
			case "ismatch": isMatch(parameters); break;
			default: RaiseError(ErrorCode.Denied); break;
		}
	}

	/// <summary>Apply the inRange function to the validator.</summary>
	private void inRange(string parameters)
	{
		type = LiquidClass.Double;
		function = "inRange";

		// The range is written as "min,max" with a comma. Fewer than two parts raises an illegal
		// quantity error.
		string[] args = parameters.Split(',');

		if (!double.TryParse(args[0], out double a))
		{
			RaiseError(ErrorCode.IllegalQuantity);
			return;
		}

		if (args.Length < 2 || !double.TryParse(args[1], out double b))
		{
			RaiseError(ErrorCode.IllegalQuantity);
			return;
		}

		// The bounds are put in order, so "10,1" is stored as "1,10".
		if (a > b) Util.Swap(ref a, ref b);

		// The bounds are stored back as text and parsed again on every Validate call.
		this.parameters = Convert.ToString(a) + "," + Convert.ToString(b);
	}

	/// <summary>Apply the isMatch function to the validator.</summary>
	private void isMatch(string parameters)
	{
		type = LiquidClass.String;
		function = "isMatch";
		this.parameters = parameters;
	}

	/// <summary>Apply the isRequired function to the validator.</summary>
	private void isRequired()
	{
		type = LiquidClass.String;
		function = "isRequired";
		parameters = "";
	}

	/// <summary>Apply the minLength function to the validator.</summary>
	private void minLength(string parameters)
	{
		type = LiquidClass.String;
		function = "minLength";

		if (!int.TryParse(parameters, out int a))
		{
			RaiseError(ErrorCode.IllegalQuantity);
			return;
		}

		this.parameters = parameters;
	}

	/// <summary>Return true if the data passes the validator's test.</summary>
	public bool Validate(string data)
	{
		bool pass = true;

		switch (function)
		{
			case "isRequired":
				// Only an empty string fails. A Bool or number always formats to non-empty text,
				// and whitespace counts as present.
				if (data.Length == 0) pass = false;
				break;

			case "inRange":
				{
					string[] args = parameters.Split(',');
					if (!double.TryParse(args[0], out double a))
					{
						pass = false;
						break;
					}

					if (!double.TryParse(args[1], out double b))
					{
						pass = false;
						break;
					}

					if (!double.TryParse(data, out double c))
					{
						pass = false;
						break;
					}

					// Both bounds are inclusive, so with "1,10" both 1 and 10 pass.
					if (c < a || c > b) pass = false;
					break;
				}

			case "minLength":
				{
					if (!int.TryParse(parameters, out int a))
					{
						pass = false;
						break;
					}

					if (data.Length < a) pass = false;
					break;
				}

			case "isMatch":
				// The pattern is not anchored, so a match anywhere in the text passes; an invalid
				// pattern throws from Regex.
				if (!Regex.IsMatch(data, parameters)) pass = false;
				break;

			// A validator whose constructor raised an error can be left with no function set, and
			// it throws here.
			default: throw new InvalidOperationException($"Unknown validator function: {function}");
		}

		return pass;
	}
}

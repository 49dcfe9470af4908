/*
 * Holds either a double or a string, tagged by Type. Each constructor sets the unused field to 0.0
 * or null.
 */
using System;

namespace BrivoZo.Liquid {
  public struct Value {
    public readonly static Value Zero  = new Value(0);
    public readonly static Value One   = new Value(1);
    public readonly static Value MinusOne = new Value(-1);

    /// <summary>
    /// True is -1 and False is 0, so True equals MinusOne and False equals Zero.
    /// </summary>
    public readonly static Value True  = new Value(-1);
    public readonly static Value False = new Value(0);

    public readonly static Value Empty = new Value(string.Empty);

    public ValueType Type { get; set; }
    public double    Real { get; set; }
    public string    String { get; set; }

    public Value(double real) {
      Type   = ValueType.Real;
      Real   = real;
      String = null;
    }

    public Value(string str) {
      Type   = ValueType.String;
      Real   = 0.0;
      String = str;
    }

    public override string ToString() {
      if (Type == ValueType.Real) {
        // Uses double.ToString, so the output follows the current culture.
        return Real.ToString();
      } else {
        // For every non-Real type the stored string is returned, and it may be null.
        return String;
      }
    }

  }
}

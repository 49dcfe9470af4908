/*
 * Holds a call target that is either a delegate or an integer address; whether the delegate is
 * null decides IsStub and IsAddress, and the delegate constructor sets Address to -1.
 */
using FunctionDelegate = BrivoZo.Liquid.BasicInterpreter.FunctionDelegate;

namespace BrivoZo
{
    public struct Target
    {
        public FunctionDelegate? FunctionDelegate {  get; set; }
        public int Address { get; set; }

        public Target(FunctionDelegate? stub)
        {
            FunctionDelegate = stub;
            Address = -1;
        }

        public Target(int address)
        {
            FunctionDelegate = null;
            Address = address;
        }

        public Target(Target other)
        {
            FunctionDelegate = other.FunctionDelegate;
            Address = other.Address;
        }

        /// <summary>
        /// A default Target has no delegate and Address 0, so it counts as an address.
        /// </summary>
        public bool IsStub() => (FunctionDelegate != null);
        public bool IsAddress() => (FunctionDelegate == null);
    }
}

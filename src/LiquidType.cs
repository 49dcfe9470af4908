namespace BrivoZo
{
    /// <summary>
    /// LiquidType is a union of Long, and a Class and a SubClass FIelds of the
    /// same type. This allows LiquidType to be used in place of any of those types.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    public struct LiquidType
    {
        /// <summary>
        /// Combo spans both Class and Subclass, so assigning it overwrites both and either one
        /// changes it.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(0)] public long Combo;
        [System.Runtime.InteropServices.FieldOffset(0)] public LiquidClass Class;
        [System.Runtime.InteropServices.FieldOffset(4)] public LiquidClass Subclass;

        public LiquidType(LiquidClass liquidClass, LiquidClass liquidSubclass = LiquidClass.None)
        {
            // Combo is zeroed before Class and Subclass are stored, so any bytes they leave
            // unwritten read as zero.
            Combo = 0;
            Class = liquidClass;
            Subclass = liquidSubclass;
        }
    }
}

namespace BrivoZo
{
    /// <summary>
    /// SmartPointer is a union of Long, and a Lo and Hi Int field of the same
    /// type. This allows SmartPointer to be used in place of any of those types.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    public struct SmartPointer
    {
        /// <summary>
        /// Address overlaps both halves, so writing it replaces LoAddress and HiAddress, and
        /// writing either half changes Address.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(0)] public long Address;
        [System.Runtime.InteropServices.FieldOffset(0)] public int LoAddress;
        [System.Runtime.InteropServices.FieldOffset(4)] public int HiAddress;

        public SmartPointer(int loAddress, int hiAddress)
        {
            // A struct constructor must assign every field; Address is cleared first so the two
            // halves written after it are what remain.
            Address = 0;
            LoAddress = loAddress;
            HiAddress = hiAddress;
        }
    }
}

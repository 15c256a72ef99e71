namespace OBDALIA.Core
{
    /// <summary>
    /// The primitive kinds a circuit design can hold.
    /// </summary>
    public enum PrimitiveKind
    {
        /// <summary>
        /// Values are explicit, so reordering members changes what stored numbers mean.
        /// </summary>
        Nand = 0,
        Not = 1,
        And = 2,
        Or = 3,
        Nor = 4,
        Xor = 5,
        Xnor = 6,
        ConstOn = 7,
        ConstOff = 8,
        InputPort = 9,
        OutputPort = 10,
        Delay = 11,
        Register = 12,
        Splitter = 13,
        Maker = 14,
        Junction = 15
    }
}

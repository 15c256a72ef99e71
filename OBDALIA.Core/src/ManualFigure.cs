namespace OBDALIA.Core
{
    /// <summary>
    /// A diagram an instruction panel draws itself.
    /// </summary>
    public enum ManualFigure
    {
        /// <summary>
        /// Zero means the panel draws no diagram.
        /// </summary>
        None = 0,
        DeMorgan = 1
    }
}

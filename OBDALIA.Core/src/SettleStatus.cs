namespace OBDALIA.Core
{
    /// <summary>
    /// How a settling attempt ended.
    /// </summary>
    public enum SettleStatus
    {
        /// <summary>
        /// Stable means values stopped changing; Oscillating means they kept changing.
        /// </summary>
        Stable,
        Oscillating
    }
}

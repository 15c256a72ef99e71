/*
 * Signals are 1 to 64 bits wide and stored in the low bits of a ulong; width 64 is special-cased
 * because shifting a ulong by 64 wraps around to a shift of 0.
 */
namespace OBDALIA.Core
{
    public static class Signal
    {
        public const int MaxWidth = 64;

        /// <summary>Masque couvrant <paramref name="width"/> bits (bits de poids faible).</summary>
        public static ulong Mask(int width)
        {
            if (width <= 0) return 0UL;
            if (width >= MaxWidth) return ulong.MaxValue;
            // For example, width 3 gives (1 << 3) - 1 = 7.
            return (1UL << width) - 1UL;
        }

        public static ulong Truncate(ulong value, int width)
        {
            return value & Mask(width);
        }

        public static bool IsValidWidth(int width)
        {
            return width >= 1 && width <= MaxWidth;
        }
    }
}

using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Taille qu'ont les choses à l'écran, en vraies unités plutôt qu'en
    /// pixels.
    /// </summary>
    public static class ScreenMetrics
    {
        private const float BaselineDpi = 160f;
        /// <summary>Screen.dpi quand l'appareil ne le connaît pas.</summary>
        private const float FallbackDpi = 96f;
        private const float MillimetresPerInch = 25.4f;

        /// <summary>
        /// La cible recommandée pour le tactile, en millimètres.
        /// </summary>
        public const float TouchTargetMillimetres = 7.6f;

        public static float Dpi
        {
            get
            {
                float reported = Screen.dpi;
                // Zero or negative values mean the device did not report a density.
                return reported > 1f ? reported : FallbackDpi;
            }
        }

        /// <summary>Pixels physiques par millimètre.</summary>
        public static float PixelsPerMillimetre
        {
            get
            {
                // At 254 dpi this gives 10 px per mm, so a 7.6 mm touch target is 76 px.
                return Dpi / MillimetresPerInch;
            }
        }

        public static float Millimetres(float millimetres)
        {
            return millimetres * PixelsPerMillimetre;
        }

        /// <summary>
        /// Grossissement de l'interface, selon la densité et la hauteur de
        /// l'écran.
        /// </summary>
        public static float UiScale
        {
            get
            {
                float byDensity = Dpi / BaselineDpi;
                float byResolution = Screen.height / 900f;
                // Jamais en dessous de 1, jamais au-delà de 3.
                return Mathf.Clamp(Mathf.Max(byDensity, byResolution), 1f, 3f);
            }
        }
    }
}

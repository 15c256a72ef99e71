using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Dimensions du plateau et de la console qui bougent ensemble quand l'espace se réduit.
    ///
    /// Le facteur ne sert qu'à RÉDUIRE : plus la mise à l'échelle de l'interface est petite,
    /// plus le facteur est grand, entre 1 et 1.6.
    /// </summary>
    public static class BoardMetrics
    {
        /// <summary>Rayon des angles arrondis des éléments posés, en pixels du plateau.</summary>
        public const float CornerRadius = 7f;

        /// <summary>
        /// Facteur d'échelle du plateau et de la console de simulation, tiré de la mise à
        /// l'échelle de l'interface et borné entre 1 et 1.6.
        /// </summary>
        public static float TableScale => TableScaleFor(ScreenMetrics.UiScale);

        /// <summary>Hauteur de ligne d'un composant posé, à la dimension réelle.</summary>
        public static float TableRowHeight => RowHeightFor(ScreenMetrics.UiScale);

        /// <summary>
        /// Largeur d'une colonne de cellule, normale ou large. À la dimension réelle.
        /// </summary>
        public static float TableCellWidth(bool wide) => CellWidthFor(wide, ScreenMetrics.UiScale);

        /// <summary>
        /// Taille de police du texte tenu par la rangée d'en-tête, avec un facteur borné entre 1 et 1.5.
        /// </summary>
        public static int TopFontSize(float wanted) => TopFontSizeFor(wanted, ScreenMetrics.UiScale);

        /// <summary>Taille de police d'un nom de composant posé, réduite avec la rangée.</summary>
        public static int CardFontSize(float wanted) => CardFontSizeFor(wanted, ScreenMetrics.UiScale);

        // --- Calculs sur une mise à l'échelle paramétrée ---

        public static float TableScaleFor(float uiScale) =>
            Mathf.Clamp(1.6f / uiScale, 1f, 1.6f);

        /// <summary>
        /// At the base row height of 25, a UI scale of 1 gives 1.6 × 25 = 40; at a scale of 2 or
        /// above the factor clamps to 1 and the row stays 25.
        /// </summary>
        public static float RowHeightFor(float uiScale) =>
            25f * TableScaleFor(uiScale);

        /// <summary>
        /// Base widths of 42 (wide) and 30 (normal) are scaled together, so a wide cell stays 1.4
        /// times a normal one at every UI scale.
        /// </summary>
        public static float CellWidthFor(bool wide, float uiScale) =>
            (wide ? 42f : 30f) * TableScaleFor(uiScale);

        /// <summary>
        /// This factor has its own bound of 1.5, not the table's 1.6: at a UI scale of 1, a wanted
        /// size of 12 gives 18, while a card font gives 19.
        /// </summary>
        public static int TopFontSizeFor(float wanted, float uiScale) =>
            Mathf.RoundToInt(wanted * Mathf.Clamp(1.5f / uiScale, 1f, 1.5f));

        /// <summary>
        /// Rounds to the nearest whole size, so with a wanted size of 11 and a factor of 1.6 the
        /// result is 18 (from 17.6).
        /// </summary>
        public static int CardFontSizeFor(float wanted, float uiScale) =>
            Mathf.RoundToInt(wanted * TableScaleFor(uiScale));

        /// <summary>
        /// Rayon des angles arrondis, plafonné à <see cref="CornerRadius"/> (7 pixels du plateau).
        /// </summary>
        public static float RadiusFor(Rect rect) =>
            Mathf.Min(CornerRadius, Mathf.Min(rect.width, rect.height) * 0.24f);

        /// <summary>
        /// La zone d'affichage du plateau, réduite d'une marge de 6 pixels de chaque côté.
        /// </summary>
        public static Rect Padded(Rect area) =>
            new Rect(area.x + 6f, area.y + 6f, Mathf.Max(0f, area.width - 12f), Mathf.Max(0f, area.height - 12f));
    }
}

/*
 * Turns a cable's colour index into a display colour, a linear-space colour for meshes, or a name.
 * Indices 1 to 10 select the table entries, and any other value falls back to the width-based
 * automatic colour, so out-of-range indices never throw in Of or NameOf.
 */
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Choix de couleurs du câble.
    ///
    /// Deux sortes d'index :
    ///   * Automatique (0) — jaune pour un bit, bleu pour un octet ou plus.
    ///   * Couleur nommée (1 à 10) — la couleur que l'on a choisie, quelle que soit la largeur
    ///     du réseau.
    /// </summary>
    public static class WireColors
    {
        public const int Automatic = 0;
        /// <summary>
        /// Number of choices offered to the player, including the automatic entry at index 0.
        /// </summary>
        public const int Count = 11;        // Automatique + 10 couleurs nommées

        /// <summary>Couleur du fil passant : par câble choisie, sinon automatique.</summary>
        public static Color Of(int index, int width = 1)
        {
            // Example: index 3 gives Fixed[2], orange; index 0 with width 8 gives blue; index 12
            // is treated as automatic.
            return index > 0 && index <= Fixed.Length ? Fixed[index - 1] : Automatique(width);
        }

        public static Color Automatique(int width)
        {
            // Automatique : un bit est jaune, au-delà bleu (sens du jeu).
            return width <= 1 ? Fixed[9] : Fixed[5];
        }

        /// <summary>Couleur du fil porté par une couleur d'Index donnée, en espace linéaire.</summary>
        /// <param name="width">Pour le mode automatique : 1 bit, sinon octet.</param>
        public static Color ForMesh(int index, int width = 1)
        {
            // Table values are authored in gamma space; .linear converts them for mesh colours.
            return Of(index, width).linear;
        }

        /// <summary>Vrai pour les modes dépendant de la largeur (Automatique).</summary>
        public static bool IsAutomatic(int index)
        {
            // Uses the same range as Of, which guarantees that NameOf's index - 1 is within 0..9.
            return index <= 0 || index > Fixed.Length;
        }

        /// <summary>Nom pour l'inspecteur et l'outil Couleur.</summary>
        public static string NameOf(int index)
        {
            if (IsAutomatic(index)) return "Automatique — jaune pour un bit, bleu pour un octet";
            // Names must stay in the same order as Fixed.
            string[] names = { "Gris", "Blanc", "Orange", "Rose", "Violet",
                               "Bleu", "Cyan", "Vert", "Vert clair", "Jaune" };
            return names[index - 1];
        }

        // Couleurs nommées, dans l'ordre des index 1 à 10.
        static readonly Color[] Fixed =
        {
            new Color(0.55f, 0.60f, 0.68f),   // GrayWire
            new Color(0.95f, 0.97f, 1.00f),   // WhiteWire : quasi blanc
            new Color(0.93f, 0.44f, 0.19f),   // OrangeWire
            new Color(0.95f, 0.25f, 0.63f),   // RoseWire
            new Color(0.65f, 0.33f, 0.94f),   // VioletWire
            new Color(0.27f, 0.42f, 0.94f),   // BleuWire : pur, pas cyan
            new Color(0.16f, 0.83f, 0.83f),   // CyanWire
            new Color(0.20f, 0.83f, 0.55f),   // GreenWire
            new Color(0.55f, 0.88f, 0.24f),   // LightGreenWire
            new Color(0.94f, 0.86f, 0.24f),   // YellowWire : le jaune d'un bit
        };
    }
}

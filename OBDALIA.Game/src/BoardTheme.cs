using System.Collections.Generic;
using OBDALIA.Core;
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Une palette complète du plateau : le fond, le quadrillage, la couleur de chaque type de
    /// composant, les teintes des états.
    /// </summary>
    public class Palette
    {
        public string Id;
        public string Name;

        public Color Background;
        public Color GridLine;
        public Color GridLineMajor;

        public Color Body;
        public Color CompositeBody;
        public Color BodyBorder;
        public Color BodySelected;
        public Color LockedBorder;

        public Color SignalOff;
        public Color SignalOn;
        public Color SignalUnknown;

        public Color PinIdleIn;
        public Color PinIdleOut;

        public Color Error;
        public Color Ghost;
        public Color Label;
        /// <summary>Fond des rangées d'en-tête et du panneau de détail.</summary>
        public Color InfoBand;
        public Color Panel;
        public Color BitWeight;
        public Color UiText;

        public Dictionary<PrimitiveKind, Color> BodyTints;
    }

    /// <summary>
    /// Couleurs et dimensions du plateau, en coordonnées de plateau.
    /// </summary>
    public static class BoardTheme
    {
        /// <summary>
        /// La palette de nuit : fond sombre, signal à 1 en ambre.
        /// </summary>
        public static readonly Palette Night;

        /// <summary>
        /// Set once in the static constructor and read-only afterwards, so every colour property
        /// below always reads the night palette.
        /// </summary>
        private static readonly Palette _current;
        public static Palette Current => _current;

        /// <summary>Couleur de fond de la palette active.</summary>
        public static Color Background => _current.Background;
        /// <summary>Quadrillage léger, et ses traits plus marqués.</summary>
        public static Color GridLine => _current.GridLine;
        public static Color GridLineMajor => _current.GridLineMajor;

        /// <summary>Corps d'un composant dont la palette n'a pas de teinte propre.</summary>
        public static Color Body => _current.Body;
        public static Color BodyBorder => _current.BodyBorder;
        /// <summary>Cadre d'un composant sélectionné.</summary>
        public static Color BodySelected => _current.BodySelected;
        /// <summary>Cadre d'un circuit verrouillé.</summary>
        public static Color LockedBorder => _current.LockedBorder;

        /// <summary>Signal à 0.</summary>
        public static Color SignalOff => _current.SignalOff;
        /// <summary>Signal à 1.</summary>
        public static Color SignalOn => _current.SignalOn;
        /// <summary>Signal dont la valeur n'est pas connue.</summary>
        public static Color SignalUnknown => _current.SignalUnknown;

        /// <summary>Connecteur d'une entrée au repos.</summary>
        public static Color PinIdleIn => _current.PinIdleIn;
        /// <summary>Connecteur d'une sortie au repos.</summary>
        public static Color PinIdleOut => _current.PinIdleOut;

        /// <summary>Teinte du corps d'une entrée.</summary>
        public static Color InputGreen => _current.BodyTints[PrimitiveKind.InputPort];
        /// <summary>
        /// These properties follow the active palette, so anything drawn through them changes with
        /// it and needs no separate update.
        /// </summary>
        public static Color Error => _current.Error;
        /// <summary>Composant fantôme.</summary>
        public static Color Ghost => _current.Ghost;
        public static Color Label => _current.Label;
        /// <summary>Fond de la rangée d'en-tête et du panneau de détail du bas.</summary>
        public static Color InfoBand => _current.InfoBand;
        /// <summary>Fond d'un panneau.</summary>
        public static Color Panel => _current.Panel;
        public static Color BitWeight => _current.BitWeight;
        public static Color UiText => _current.UiText;


        /// <summary>Couleur de marque verte, en espace linéaire.</summary>
        public static Color CurrentMark => new Color(0.36f, 0.98f, 0.42f).linear;

        /// <summary>Rayon des angles arrondis d'un corps, en coordonnées de plateau.</summary>
        public static float BodyCornerRadius(Rect body) =>
            Mathf.Min(0.7f, Mathf.Min(body.width, body.height) * 0.16f);

        /// <summary>Couleur de corps d'un composant — la palette en donne un par type.</summary>
        public static Color BodyColor(ComponentType type) =>
            type == null
                ? _current.Body
                : !type.IsPrimitive
                    ? (GateShapes.Has(type) ? _current.Body : _current.CompositeBody)
                    : _current.BodyTints.TryGetValue(type.Primitive, out Color c) ? c : _current.Body;

        /// <summary>Couleur d'un signal selon sa valeur et son état connu.</summary>
        public static Color SignalColor(ulong value, bool known) =>
            !known ? _current.SignalUnknown : (value == 0 ? _current.SignalOff : _current.SignalOn);

        /// <summary>
        /// Night is assigned before _current because _current is copied from Night; in the reverse
        /// order the current palette would be null.
        /// </summary>
        static BoardTheme()
        {
            // Any primitive missing from this table falls back to Body in BodyColor.
            var night = new Palette
            {
                Id = "nuit",
                Name = "Nuit et ambre",
                Background = Hex("131722"),
                GridLine = new Color(1f, 1f, 1f, 0.055f),
                GridLineMajor = new Color(1f, 1f, 1f, 0.11f),
                Body = Hex("22314A"),
                CompositeBody = Hex("26402F"),
                BodyBorder = Hex("6E8FB8"),
                BodySelected = Hex("7FD8F0"),
                LockedBorder = Hex("9FB4CE"),
                SignalOff = Hex("3E4759"),
                SignalOn = Hex("FFA92E"),
                SignalUnknown = Hex("A06BD0"),
                PinIdleIn = Hex("DCCC6F"),
                PinIdleOut = Hex("DE8A45"),
                Error = Hex("E8503F"),
                Ghost = new Color(1f, 1f, 1f, 0.45f),
                Label = Hex("E6EAF2"),
                InfoBand = Hex("0E1119", 0.96f),
                Panel = Hex("0E1119", 0.9f),
                BitWeight = Hex("9FB4CE"),
                UiText = Hex("E6EAF2"),
                BodyTints = new Dictionary<PrimitiveKind, Color>
                {
                    [PrimitiveKind.InputPort] = Hex("1E4034"),
                    [PrimitiveKind.OutputPort] = Hex("3E2434"),
                    [PrimitiveKind.ConstOff] = Hex("232833")
                }
            };
            Night = night;

            _current = Night;
        }

        /// <summary>
        /// Takes six hexadecimal digits as RRGGBB, with alpha given separately; "131722" gives red
        /// 0x13/255, about 0.075. Convert.ToInt32 throws on text that is not hexadecimal.
        /// </summary>
        private static Color Hex(string hex, float alpha = 1f)
        {
            int v = System.Convert.ToInt32(hex, 16);
            // Shifting and masking splits the three bytes out, so any digits beyond six would
            // spill into red's bits and be cut off by the mask.
            return new Color(((v >> 16) & 0xff) / 255f, ((v >> 8) & 0xff) / 255f, (v & 0xff) / 255f, alpha);
        }

        /// <summary>
        /// These sizes are in board coordinates, the same units as the grid, not in pixels.
        /// </summary>
        public const float PinRadius = 0.6f;
        /// <summary>
        /// The bend-point radius of 0.41 is a little over the wire width of 0.4, so a bend point
        /// covers its wire's thickness.
        /// </summary>
        public const float WaypointRadius = 0.41f;
        public const float JunctionRadius = 0.55f;
        public const float WireWidth = 0.4f;
        public const float BorderWidth = 0.24f;

        /// <summary>
        /// Rayon de déclenchement d'un connecteur au toucher, en coordonnées de plateau.
        /// </summary>
        public const float PinTouchRadius = 1.33f;
    }
}

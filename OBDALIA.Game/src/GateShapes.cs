using System.Collections.Generic;
using OBDALIA.Core;
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// The outline of each primitive, drawn inside its body. What names a
    /// gate for the eye alone: every kind stands on the same square now,
    /// so only the marking tells two of them apart.
    /// </summary>
    public static class GateShapes
    {
        /// <summary>
        /// Segments per curve; Outline sizes its point list from this.
        /// </summary>
        private const int Steps = 12;

        /// <summary>
        /// Designs that predate the hardware catalogue name their part by
        /// hand. Recognised by that name everywhere a shape is asked, so no
        /// file needs editing.
        /// </summary>
        private static readonly Dictionary<string, PrimitiveKind> CraftedGates = new Dictionary<string, PrimitiveKind>(System.StringComparer.Ordinal)
        {
            { "not_gate", PrimitiveKind.Not },
            { "and_gate", PrimitiveKind.And },
            { "or_gate", PrimitiveKind.Or },
            { "nor_gate", PrimitiveKind.Nor },
            { "xor_gate", PrimitiveKind.Xor },
        };

        /// <summary>How far short of the right edge an inverting gate's outline stops.</summary>
        public const float BubbleSetback = 1f;

        public static bool TryKindOf(ComponentType type, out PrimitiveKind kind)
        {
            // Nand is only the out value on failure; callers use the return to tell a real Nand
            // from no gate.
            kind = PrimitiveKind.Nand;
            if (type == null)
            {
                return false;
            }

            if (!type.IsPrimitive)
            {
                // Level-made parts count as gates only by these exact, case-sensitive ids.
                return CraftedGates.TryGetValue(type.Id, out kind);
            }

            kind = type.Primitive;
            // Primitives that are not gates, such as ports or junctions, return false even though
            // kind is set.
            return IsGate(kind);
        }

        public static bool Has(ComponentType type)
        {
            return TryKindOf(type, out _);
        }

        /// <summary>The kind a placed part carries, or Nand for anything else.</summary>
        public static PrimitiveKind KindOf(ComponentType type)
        {
            TryKindOf(type, out PrimitiveKind kind);
            return kind;
        }

        private static bool IsGate(PrimitiveKind kind)
        {
            switch (kind)
            {
                case PrimitiveKind.Not:
                case PrimitiveKind.And:
                case PrimitiveKind.Or:
                case PrimitiveKind.Nor:
                case PrimitiveKind.Nand:
                case PrimitiveKind.Xor:
                case PrimitiveKind.Xnor:
                    return true;
                default:
                    return false;
            }
        }

        public static bool Inverts(PrimitiveKind kind)
        {
            return kind == PrimitiveKind.Nand || kind == PrimitiveKind.Nor ||
                kind == PrimitiveKind.Xnor || kind == PrimitiveKind.Not;
        }

        private static bool IsOrFamily(PrimitiveKind kind)
        {
            return kind == PrimitiveKind.Or || kind == PrimitiveKind.Nor ||
                kind == PrimitiveKind.Xor || kind == PrimitiveKind.Xnor;
        }

        public static bool HasSecondArc(PrimitiveKind kind)
        {
            return kind == PrimitiveKind.Xor || kind == PrimitiveKind.Xnor;
        }

        public static float BubbleRadius()
        {
            return 0.8f;
        }

        /// <summary>
        /// How far the outline reaches, leaving the bubble its space: an
        /// inverting gate's far end is the few units short of a right edge
        /// the circle needs, so the two never overdraw.
        /// </summary>
        public static float BodyEnd(PrimitiveKind kind, float width, float height)
        {
            // Only inverting gates stop short, leaving BubbleSetback for the bubble.
            return Inverts(kind) ? width - BubbleSetback : width;
        }

        /// <summary>Where the bubble's centre sits, flush against the outline's own far end.</summary>
        public static Vector2 BubbleCenter(PrimitiveKind kind, float width, float height)
        {
            // The centre sits at the outline's end whether the gate inverts or not; callers decide
            // whether to draw it.
            return new Vector2(width - BubbleSetback, height * 0.5f);
        }

        /// <summary>Centre of the shape's own gravity.</summary>
        public static Vector2 Kernel(PrimitiveKind kind, float width, float height)
        {
            float end = BodyEnd(kind, width, height);
            if (IsOrFamily(kind))
            {
                return new Vector2(end * 0.72f, height * 0.5f);
            }
            if (kind == PrimitiveKind.Not)
            {
                return new Vector2(end * 0.3f, height * 0.5f);
            }
            return new Vector2(end * 0.5f, height * 0.5f);
        }

        /// <summary>
        /// Where the body's own straight start sits. Its closing arc starts
        /// under the opening one, so the start moves to the input a gate
        /// really has instead of the output's own corner.
        /// </summary>
        public static float BodyStart(PrimitiveKind kind, float width)
        {
            // XOR and XNOR start 12% in, leaving room behind for the second arc.
            return HasSecondArc(kind) ? width * 0.12f : 0f;
        }

        /// <summary>The gate's body, one open curve, in rotated space.</summary>
        public static List<Vector2> Outline(PrimitiveKind kind, float width, float height)
        {
            float end = BodyEnd(kind, width, height);
            float start = BodyStart(kind, width);
            // Steps * 3 + 4 covers the three OR-family curves as well as the AND arc with its two
            // corners.
            var points = new List<Vector2>(Steps * 3 + 4);

            if (kind == PrimitiveKind.Not)
            {
                points.Add(new Vector2(0f, 0f));
                // NOT is a plain triangle with its tip at mid-height.
                points.Add(new Vector2(end, height * 0.5f));
                points.Add(new Vector2(0f, height));
                return points;
            }

            if (IsOrFamily(kind))
            {
                // Concave on the input side, deepest at half height, so
                // the two inputs actually read the difference between
                // gate and wire passing through.
                float belly = BellyOf(kind, width, height);
                // Each curve skips its last point, which the next one starts on, so no joint is
                // doubled; the outline is drawn closed, back to its first point.
                Curve(points, new Vector2(start, height), new Vector2(belly, height * 0.5f), new Vector2(start, 0f), false);
                Curve(points, new Vector2(start, 0f), new Vector2(start + (end - start) * 0.55f, 0f), new Vector2(end, height * 0.5f), false);
                Curve(points, new Vector2(end, height * 0.5f), new Vector2(start + (end - start) * 0.55f, height), new Vector2(start, height), false);
                return points;
            }

            // AND family: the half-moon, flat on the input side.
            float radius = (end - start) * 0.55f;
            float centerX = end - radius;
            float centerY = height * 0.5f;
            points.Add(new Vector2(start, height));
            for (int i = 0; i <= Steps; i++)
            {
                float angle = Mathf.PI * 0.5f - i * Mathf.PI / Steps;
                points.Add(new Vector2(
                    centerX + Mathf.Cos(angle) * radius,
                    centerY + Mathf.Sin(angle) * centerY));
            }
            points.Add(new Vector2(start, 0f));
            return points;
        }

        /// <summary>
        /// An XOR/XNOR's lone second arc, behind its main one: through the
        /// back of the body, bowed further toward the input end than the
        /// first, reaching from the two straight corners straight across to
        /// one another.
        /// </summary>
        public static List<Vector2> SecondArc(PrimitiveKind kind, float width, float height)
        {
            float start = BodyStart(kind, width);
            float tip = BellyOf(kind, width, height);
            var points = new List<Vector2>(Steps + 1);
            // The control point is pulled back by start, so this arc bows as deep as the main one
            // but one start further toward the inputs.
            Curve(points, new Vector2(0f, height), new Vector2(tip - start, height * 0.5f), new Vector2(0f, 0f), true);
            return points;
        }

        private static float BellyOf(PrimitiveKind kind, float width, float height)
        {
            float start = BodyStart(kind, width);
            float end = BodyEnd(kind, width, height);
            // The belly sits 30% of the way from start to end.
            return start + (end - start) * 0.3f;
        }

        /// <summary>Appends a quadratic bezier, skipping its last point unless asked for.</summary>
        private static void Curve(List<Vector2> into, Vector2 from, Vector2 control, Vector2 to, bool includeLast)
        {
            int last = includeLast ? Steps : Steps - 1;
            for (int i = 0; i <= last; i++)
            {
                // t runs from 0 to 1 over Steps segments; the loop stops one short unless
                // includeLast is set.
                float t = i / (float)Steps;
                float inv = 1f - t;
                into.Add(inv * inv * from + 2f * inv * t * control + t * t * to);
            }
        }
    }
}

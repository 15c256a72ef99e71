using System.Collections.Generic;
using OBDALIA.Core;
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Maps grid coordinates to a part's body, its pins, and back. The one
    /// place that knows what rotation does to space: everything else works
    /// in the rotated frame a wire needs.
    /// </summary>
    public static class ComponentLayout
    {
        /// <summary>
        /// One grid cell. Body edges stand here, so a body can never land
        /// astride a wire leg — the rule that blocks a placement also makes
        /// a wire hard to run betwen the pieces it joins. Pins still meet
        /// wires back on each line, because they derive from the body.
        /// </summary>
        public const float NodeStep = 2f;

        /// <summary>
        /// Round to the nearest node point. Grids on either side of a move
        /// must agree, or a wire's first leg cannot close on a pin.
        /// </summary>
        public static float SnapToStep(float value)
        {
            // Midpoints round to even under Mathf.Round: 3 / 2 = 1.5 rounds to 2, giving 4, while
            // 1 / 2 = 0.5 rounds to 0, giving 0.
            return Mathf.Round(value / NodeStep) * NodeStep;
        }
        /// <summary>Keeps a drawing off the grid's own lines.</summary>
        public const float EdgeMargin = 1f;

        /// <summary>
        /// MinBodyHeight keeps a one- or two-pin part at least two node steps tall.
        /// </summary>
        public const float MinBodyHeight = 4f;
        public const float BodyWidth = 4f;
        public const float GatePinSpan = 6f;
        public const float WideBodyWidth = 4f;
        public const float JunctionSize = 2.2f;

        /// <summary>Space between two pins on one side.</summary>
        public static float PinSpacing(ComponentType type)
        {
            // Byte-wide bodies pack pins one unit apart, off the node step; other parts space pins
            // two steps, 4 units, apart.
            return IsWideBody(type) ? 2f : NodeStep * 2f;
        }

        public static bool IsWideBody(ComponentType type)
        {
            if (type == null || !type.IsPrimitive)
            {
                return false;
            }

            return type.Primitive == PrimitiveKind.Splitter ||
                   type.Primitive == PrimitiveKind.Maker;
        }

        public static bool IsJunction(ComponentType type)
        {
            return type != null && type.IsPrimitive && type.Primitive == PrimitiveKind.Junction;
        }

        /// <summary>
        /// Size on the grid before the part is turned: the inputs face left
        /// there, so width runs across the part and only quarter turns apply.
        /// </summary>
        private static void MeasureUpright(ComponentType type, PlacedComponent placed,
                                           out float width, out float height)
        {
            width = IsWideBody(type) ? WideBodyWidth : BodyWidth;
            height = NodeStep;

            if (type == null)
            {
                return;
            }

            // Pin counts depend on the instance width, so a part's height changes when its width
            // does.
            type.GetInstancePins(placed.Width, out PinSpec[] inputs, out PinSpec[] outputs);
            int widest = Mathf.Max(1, Mathf.Max(inputs.Length, outputs.Length));
            // Tallest side sets the height: three pins at 4 apart give (3 - 1) * 4 + 2 = 10; one
            // pin gives 2, lifted to the minimum 4.
            height = Mathf.Max(MinBodyHeight, (widest - 1) * PinSpacing(type) + NodeStep);

            // A gate draws its own endpoints: the mouth opens to its two
            // input pins, the mark closes to its single one, so its body
            // is longer than a box and sized by hand.
            if (GateShapes.Has(type))
            {
                width = GatePinSpan;
            }
        }

        /// <summary>Size on the grid once the part is turned.</summary>
        public static void Measure(ComponentType type, PlacedComponent placed,
                                   out float width, out float height)
        {
            if (IsJunction(type))
            {
                // No orientation to keep: four wires leave it, pointing every way.
                width = JunctionSize;
                height = JunctionSize;
                return;
            }

            MeasureUpright(type, placed, out float uprightWidth, out float uprightHeight);
            // Only odd quarter turns swap width and height; rotation 2 keeps the upright size.
            bool turned = (placed.Rotation & 1) != 0;
            width = turned ? uprightHeight : uprightWidth;
            height = turned ? uprightWidth : uprightHeight;
        }

        /// <summary>
        /// Where a local point ends up once the part is turned a quarter at a time.
        /// </summary>
        private static Vector2 Turn(Vector2 local, int rotation, float width, float height)
        {
            // Folding through % 4 twice maps negative rotations too: -1 becomes 3.
            switch ((rotation % 4 + 4) % 4)
            {
                // Each case keeps the turned shape inside the box at the corner: a quarter turn
                // maps local (0, y) to (y, width), so x stays within 0..height.
                case 1: return new Vector2(local.y, width - local.x);
                case 2: return new Vector2(width - local.x, height - local.y);
                case 3: return new Vector2(height - local.y, local.x);
                default: return local;
            }
        }

        /// <summary>Size on the grid before the part is turned. For drawing only.</summary>
        public static void UprightSize(ComponentType type, PlacedComponent placed,
                                       out float width, out float height)
        {
            MeasureUpright(type, placed, out width, out height);
        }

        /// <summary>
        /// Where a point local to the part's own frame sits once the part
        /// is turned and dropped on the grid — the same whether a gate or
        /// a wire is asking, so picture and connection cannot disagree.
        /// </summary>
        public static Vector2 LocalToWorld(ComponentType type, PlacedComponent placed, Vector2 local)
        {
            MeasureUpright(type, placed, out float width, out float height);
            Vector2 turned = Turn(local, placed.Rotation, width, height);
            return new Vector2(placed.X + turned.x, placed.Y + turned.y);
        }

        /// <summary>
        /// Where a held part sits once its pins are laid on the grid: the
        /// corner is moved so the part's first pin lands where it is asked
        /// to, on a node and — sized by its pin count — clear of any wire
        /// between cells. Other pins follow the edge's own spacing, so a
        /// snap that only moved the corner could drop the part across a leg
        /// already running there.
        /// Junctions have no pins to align and just meet the grid.
        /// </summary>
        public static void PlacementFor(ComponentType type, PlacedComponent placed, Vector2 world,
                                        out int x, out int y)
        {
            if (IsJunction(type))
            {
                // Junctions are addressed by their centre, so the point itself snaps, not a
                // corner.
                x = Mathf.RoundToInt(SnapToStep(world.x));
                y = Mathf.RoundToInt(SnapToStep(world.y));
                return;
            }

            Measure(type, placed, out float width, out float height);
            // The requested corner centres the body on the cursor before the first pin is snapped.
            float requestedX = world.x - width * 0.5f;
            float requestedY = world.y - height * 0.5f;

            Vector2 firstPin = FirstPinOffset(type, placed);
            // Snaps the first pin's world position, then backs out its offset; the corner itself
            // may end off the node grid.
            x = Mathf.RoundToInt(SnapToStep(requestedX + firstPin.x) - firstPin.x);
            y = Mathf.RoundToInt(SnapToStep(requestedY + firstPin.y) - firstPin.y);
        }

        /// <summary>
        /// Offset of a part's first pin from its corner once turned — the
        /// first input, or the first output on a part without inputs.
        /// </summary>
        private static Vector2 FirstPinOffset(ComponentType type, PlacedComponent placed)
        {
            // A copy at the origin, so the pin offset measures from the corner and not from
            // wherever the part sits now.
            var frame = new PlacedComponent { TypeId = placed.TypeId, Width = placed.Width, Rotation = placed.Rotation };
            bool noInputs = PinCount(type, frame, outputs: false) == 0;
            // A part with no pins on either side falls back to snapping its corner.
            if (PinCount(type, frame, outputs: noInputs) == 0)
            {
                return Vector2.zero;
            }
            return PinPosition(type, frame, 0, noInputs);
        }

        /// <summary>
        /// The junction sitting over a point, the nearest one when several
        /// overlap. Four wires feed it; a part asked to land here would be split.
        /// </summary>
        public static PlacedComponent NearestJunction(List<PlacedComponent> components,
                                                      ComponentLibrary library, Vector2 world)
        {
            if (components == null || library == null)
            {
                return null;
            }

            PlacedComponent nearest = null;
            float closest = float.MaxValue;
            foreach (PlacedComponent candidate in components)
            {
                ComponentType type = library.Resolve(candidate.TypeId);
                if (!IsJunction(type))
                {
                    continue;
                }
                // Only junctions whose body covers the point are considered; among them the
                // closest centre wins, and the first one met wins a tie.
                if (!Body(type, candidate).Contains(world))
                {
                    continue;
                }
                float distance = (new Vector2(candidate.X, candidate.Y) - world).sqrMagnitude;
                if (distance < closest)
                {
                    closest = distance;
                    nearest = candidate;
                }
            }
            return nearest;
        }

        public static Rect Body(ComponentType type, PlacedComponent placed)
        {
            Measure(type, placed, out float width, out float height);
            if (IsJunction(type))
            {
                // A junction's X and Y are its centre, so its body is built around that point;
                // every other part's X and Y are its corner.
                return new Rect(placed.X - width * 0.5f, placed.Y - height * 0.5f, width, height);
            }
            return new Rect(placed.X, placed.Y, width, height);
        }

        /// <summary>
        /// Where a pin sits: on the body's own outward face, in the rotated
        /// frame — the edge the wire enters along, so it leaves at right
        /// angles and picture and connection cannot disagree.
        /// </summary>
        public static Vector2 PinPosition(ComponentType type, PlacedComponent placed, int pinIndex, bool isOutput)
        {
            if (IsJunction(type))
            {
                return new Vector2(placed.X, placed.Y);
            }

            MeasureUpright(type, placed, out float width, out float height);
            float spacing = PinSpacing(type);
            // A side with no pins is treated as one pin, so asking for it still gives the middle
            // of that side.
            int count = Mathf.Max(1, PinCount(type, placed, isOutput));

            // Pins are spread evenly around the middle of their side, the
            // first one at the largest offset.
            float span = (count - 1) * spacing;
            // Index 0 sits highest: three pins at 4 apart on a body 10 tall sit at 9, 5 and 1.
            float centerY = height * 0.5f + span * 0.5f - pinIndex * spacing;
            if (IsWideBody(type) && count == 1)
            {
                // One lane on one side of a count-predominant body (Splitter, two
                // outputs) — the empty counterpart left its lane vacant, so this one
                // does not float into it.
                int otherCount = Mathf.Max(1, Mathf.Max(
                    PinCount(type, placed, outputs: false),
                    PinCount(type, placed, outputs: true)));
                // A lone pin lines up with the middle pin of the other side, or with the upper of
                // the two middle ones when that count is even.
                centerY = height * 0.5f + (otherCount - 1) * spacing * 0.5f
                          - Mathf.Floor((otherCount - 1) * 0.5f) * spacing;
            }
            // Inputs lie on the left face and outputs on the right, both before turning.
            Vector2 local = new Vector2(isOutput ? width : 0f, centerY);
            Vector2 turned = Turn(local, placed.Rotation, width, height);
            return new Vector2(placed.X + turned.x, placed.Y + turned.y);
        }

        /// <summary>
        /// Which way a pin's wire turns. A wire must stop dead against the edge
        /// it meets, so its first leg — or its last, entering an output — runs
        /// along the edge's inward normal. That holds at a rotated corner too,
        /// where the panel is off axis even though the part's own inputs are not.
        /// </summary>
        public static Vector2 PinInwardDirection(ComponentType type, PlacedComponent placed, bool isOutput)
        {
            // Inputs point right into the body and outputs point left into it, then turn with the
            // part.
            Vector2 normal = isOutput ? new Vector2(-1f, 0f) : new Vector2(1f, 0f);
            return TurnDirection(normal, placed.Rotation);
        }

        private static Vector2 TurnDirection(Vector2 direction, int rotation)
        {
            switch ((rotation % 4 + 4) % 4)
            {
                // The same quarter turns as Turn, applied to a direction, so no box offset is
                // added.
                case 1: return new Vector2(direction.y, -direction.x);
                case 2: return new Vector2(-direction.x, -direction.y);
                case 3: return new Vector2(-direction.y, direction.x);
                default: return direction;
            }
        }

        /// <summary>How many pins one side has on this part right now.</summary>
        public static int PinCount(ComponentType type, PlacedComponent placed, bool outputs)
        {
            if (type == null)
            {
                return 0;
            }
            // With a null type both sides count zero, which PinPosition and FirstPinOffset rely
            // on.
            type.GetInstancePins(placed.Width, out PinSpec[] inputs, out PinSpec[] produced);
            return outputs ? produced.Length : inputs.Length;
        }
    }
}

using System;
using System.Collections.Generic;

namespace OBDALIA.Core
{
    /// <summary>
    /// Serializable description of a circuit as the player builds it on the grid: which
    /// components were placed where and which wires join them. It knows nothing about interfaces,
    /// rendering or simulation; the compiler turns it into an engine-agnostic circuit.
    /// </summary>
    [Serializable]
    public partial class CircuitDesign
    {
        /// <summary>Next id to hand out to a placed component.</summary>
        public int NextComponentId;
    }

    /// <summary>One instance of a component dropped in the sandbox.</summary>
    [Serializable]
    public class PlacedComponent
    {
        /// <summary>
        /// Unique within its own design only. Nested designs reuse ids, which is why the compiler
        /// prefixes every key with a path.
        /// </summary>
        public int Id;

        /// <summary>Component type identifier, resolved against the component library.</summary>
        public string TypeId;

        /// <summary>Bus width for primitives built with a Width parameter.</summary>
        public int Width = 1;

        public int X;
        public int Y;
        /// <summary>Rotation in quarter turns (0 to 3).</summary>
        public int Rotation;
        /// <summary>Value of primitives that hold one, such as constants.</summary>
        public ulong Value;
        /// <summary>Label of primitives that belong to the stable circuit interface, such as inputs and outputs.</summary>
        public string Label = "";
        /// <summary>Locked components, such as component inputs/outputs, cannot be deleted.</summary>
        public bool Locked;

        public PlacedComponent()
        {
        }

        public PlacedComponent(int id, string typeId, int x, int y)
        {
            Id = id;
            TypeId = typeId;
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Electrical wire between two pins. Ids refer to <see cref="PlacedComponent.Id"/>.
    /// <see cref="Points"/> records the cells the wire passes through between its two ends so
    /// that the renderer can reproduce the drawn path; electrical connectivity itself is
    /// computed by the compiler from the pin endpoints alone.
    /// </summary>
    [Serializable]
    public class Wire
    {
        public PinRef A;
        public PinRef B;
        /// <summary>
        /// Rendering only: the compiler connects A and B and never reads these points.
        /// </summary>
        public List<GridPoint> Points = new List<GridPoint>();
        /// <summary>Color chosen for the wire (index into a palette defined by the theme).</summary>
        public int ColorIndex;

        public Wire()
        {
        }

        public Wire(PinRef a, PinRef b)
        {
            A = a;
            B = b;
        }
    }

    /// <summary>
    /// One end of a wire: a pin of a placed component, named by the component's id, the pin's
    /// index and its side. Compared by value, because designs, the compiler and the view use it
    /// as a dictionary key.
    /// </summary>
    [Serializable]
    public struct PinRef : IEquatable<PinRef>
    {
        public int ComponentId;
        public int PinIndex;
        public bool IsOutput;

        public PinRef(int componentId, int pinIndex, bool isOutput)
        {
            ComponentId = componentId;
            PinIndex = pinIndex;
            IsOutput = isOutput;
        }

        public bool Equals(PinRef other)
        {
            return ComponentId == other.ComponentId && PinIndex == other.PinIndex && IsOutput == other.IsOutput;
        }

        public override bool Equals(object obj)
        {
            return obj is PinRef other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ComponentId, PinIndex, IsOutput);
        }
    }

    /// <summary>A cell of the board grid, such as a bend point of a drawn wire.</summary>
    [Serializable]
    public struct GridPoint
    {
        public int X;
        public int Y;

        public GridPoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}

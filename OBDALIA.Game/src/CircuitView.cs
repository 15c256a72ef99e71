using System.Collections.Generic;
using OBDALIA.Core;
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// The board: owns a compiled circuit and its simulation, redraws components as
    /// vector silhouettes and wires as segments routed around bodies, rotates and
    /// deletes, and hit-tests pins for wiring.
    ///
    /// Redrawn wholesale on every change rather than diffed -- a drawing holds at most a few
    /// dozen shapes, so the obvious approach is the simple one. Draws into dynamic meshes.
    /// </summary>
    [RequireComponent(typeof(Transform))]
    public class CircuitView : MonoBehaviour
    {
        public CircuitDesign Design { get; private set; }
        public ComponentLibrary Library { get; private set; }
        public CompiledCircuit Compiled { get; private set; }
        public Simulation Sim { get; private set; }
        /// <summary>Outcome of the most recent settle.</summary>
        public SettleStatus Status { get; private set; }

        /// <summary>Colour index given to newly connected wires.</summary>
        public int PenColorIndex;

        /// <summary>How far a freshly placed pin may sit from a junction or wire and still join it.</summary>
        private const float ContactTolerance = 0.7f;

        readonly MeshBuilder _componentBuilder = new MeshBuilder();
        readonly MeshBuilder _wireBuilder = new MeshBuilder();
        readonly MeshBuilder _overlayBuilder = new MeshBuilder();

        /// <summary>
        /// This is exposed so callers can draw previews between BeginOverlay and EndOverlay.
        /// </summary>
        public MeshBuilder OverlayBuilder => _overlayBuilder;

        private Mesh _componentMesh;
        private Mesh _wireMesh;
        private Mesh _overlayMesh;

        /// <summary>
        /// Fires after a recompile, a lever flip or a layout change, so subscribers -- the
        /// level's requirement panel -- can refresh against the circuit's current state.
        /// </summary>
        public event System.Action Changed;

        void NotifyChanged()
        {
            Changed?.Invoke();
        }

        void Awake()
        {
            var material = CreateMaterial();
            // Each layer gets its own mesh, so rebuilding components, wires or the overlay leaves
            // the other two untouched.
            _componentMesh = CreateLayer("Composants", 1f, material);
            _wireMesh = CreateLayer("Câbles", 2f, material);
            _overlayMesh = CreateLayer("Surcouche", 0f, material);

            _labelFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // If neither built-in font resolves, _labelFont stays null. Widths then fall back to
            // the per-character estimate, and captions keep their default material.
            if (_labelFont == null) _labelFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            var labels = new GameObject("Étiquettes");
            labels.transform.SetParent(transform, false);
            labels.transform.localPosition = new Vector3(0f, 0f, -0.5f);
            _labelRoot = labels.transform;
        }

        /// <summary>Font size the caption glyphs are requested and measured at.</summary>
        const int LabelFontSize = 48;
        /// <summary>Fallback width per character, used when no glyphs can be measured.</summary>
        const float LabelWidthPerChar = 3.7f;
        const float LabelBaseSize = 0.22f;
        /// <summary>Size of a bit-weight caption.</summary>
        const float WeightedLabelSize = 0.3f;
        /// <summary>Share of a tapered body's length that its caption may use.</summary>
        const float TaperedLabelShare = 0.55f;
        private Font _labelFont;
        private Transform _labelRoot;
        private readonly List<TextMesh> _labels = new List<TextMesh>();

        static Material CreateMaterial()
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            // The white texture leaves vertex colours as the only source of colour.
            return new Material(shader) { mainTexture = Texture2D.whiteTexture };
        }

        Mesh CreateLayer(string layerName, float z, Material material)
        {
            var layer = new GameObject(layerName);
            layer.transform.SetParent(transform, false);
            layer.transform.localPosition = new Vector3(0f, 0f, z);
            var mesh = new Mesh { name = layerName };
            // The mesh is marked dynamic because these meshes are rebuilt on every change.
            mesh.MarkDynamic();
            layer.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = layer.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return mesh;
        }

        /// <summary>Opens a design for editing: compiles, simulates, and draws it.</summary>
        public void SetCircuit(CircuitDesign design, ComponentLibrary library)
        {
            Design = design;
            Library = library;
            Recompile();
        }

        /// <summary>
        /// Re-runs compile + settle + draw. Call after any edit to <see cref="Design"/>.
        /// Compiling is fast enough for an instructional-scale diagram and keeps one code
        /// path for "just loaded" and "just edited".
        /// </summary>
        public void Recompile()
        {
            if (Library == null || Design == null) return;
            Compiled = new CircuitCompiler(Library).Compile(Design);
            if (Compiled.IsValid)
            {
                Sim = new Simulation(Compiled);
                // Levers are pushed into the new simulation before the first settle, so the
                // settled values reflect the levers on the board.
                ApplyLeverValues();
                Status = Sim.Settle();
            }
            else
            {
                // An invalid compile leaves no simulation. Every method that checks Sim then does
                // nothing, and signals read as absent.
                Sim = null;
                Status = SettleStatus.Stable;
            }

            RebuildComponents();
            RebuildWires();
            NotifyChanged();
        }

        void ApplyLeverValues()
        {
            foreach (var placed in Design.Components)
            {
                var type = Library.Resolve(placed.TypeId);
                if (type != null && type.IsPrimitive && type.Primitive == PrimitiveKind.InputPort
                    && !string.IsNullOrEmpty(placed.Label))
                {
                    // Inputs are fed by label, so a lever without a label never reaches the
                    // simulation.
                    Sim.SetInput(placed.Label, placed.Value);
                }
            }
        }

        /// <summary>Sets a lever's value and resettles.</summary>
        public void SetLever(PlacedComponent placed, ulong value)
        {
            // The value is stored on the component even when there is no simulation, so the next
            // Recompile applies it.
            placed.Value = value;
            if (Sim != null && !string.IsNullOrEmpty(placed.Label))
            {
                Sim.SetInput(placed.Label, value);
                Status = Sim.Settle();
            }
            RebuildComponents();
            RebuildWires();
            NotifyChanged();
        }

        /// <summary>Advances a sequential circuit by one step and redraws.</summary>
        public void Tick()
        {
            if (Sim == null) return;
            Status = Sim.Tick();
            RebuildComponents();
            RebuildWires();
        }

        /// <summary>Returns a sequential circuit to its power-on state.</summary>
        public void ResetSimulation()
        {
            if (Sim == null) return;
            Sim.Reset();
            // Lever values are applied again after the reset, so the settle that follows sees the
            // levers on the board.
            ApplyLeverValues();
            Status = Sim.Settle();
            RebuildComponents();
            RebuildWires();
        }

        /// <summary>The value carried by the net a pin is on, if known.</summary>
        public bool TryGetSignal(PinRef pin, out ulong value)
        {
            value = 0;
            if (Sim == null || Compiled == null) return false;
            int net = Compiled.NetOfPin(pin);
            // A pin on no net reports false, with value left at 0.
            if (net < 0) return false;
            value = Sim.GetNetValue(net);
            return true;
        }

        /// <summary>
        /// Redraws every component. Cheap at instructional scale; a dirty-flag refresh is
        /// the known optimization for large circuits.
        /// </summary>
        public void RebuildComponents()
        {
            _componentBuilder.Clear();
            if (Design == null) return;
            foreach (var placed in Design.Components)
            {
                var type = Library.Resolve(placed.TypeId);
                // A junction is drawn only as a dot, with no body, pins or caption.
                if (ComponentLayout.IsJunction(type)) { DrawJunction(placed); continue; }
                DrawSilhouette(_componentBuilder, placed, type, 1f);
                DrawPins(placed, type, false);
                DrawPins(placed, type, true);
                if (GateShapes.Has(type)) DrawInversionBubble(_componentBuilder, placed, type, 1f);
            }
            _componentBuilder.Apply(_componentMesh);
            RebuildLabels();
        }

        /// <summary>
        /// One caption per body, turned with its rotation; splitters and makers get one per bit instead.
        /// </summary>
        void RebuildLabels()
        {
            int used = 0;
            foreach (var placed in Design.Components)
            {
                var type = Library.Resolve(placed.TypeId);
                if (type == null || ComponentLayout.IsJunction(type)) continue;
                Rect body = ComponentLayout.Body(type, placed);
                // AppendBitWeights returns the next free caption index, so captions for later
                // bodies follow on after the weights.
                if (HasBitWeights(type, placed)) { used = AppendBitWeights(placed, type, body, used); continue; }
                var label = GetLabel(used++);
                string text = LabelTextOf(type, placed);
                float size = LabelSizeFor(text, type, placed, false);
                Configure(label, size, TextAnchor.MiddleCenter, BoardTheme.Label, -90f * placed.Rotation);
                label.text = text;
                label.transform.localPosition = LabelCenterOf(type, placed, body);
                label.gameObject.SetActive(true);
            }
            // Unused captions are hidden rather than destroyed, and GetLabel reuses them on the
            // next rebuild.
            for (int i = used; i < _labels.Count; i++) _labels[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Width in world units of the longest line, measured from the glyphs' real
        /// advances and scaled linearly.
        /// </summary>
        float TextWidth(string text, float size)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            int longestLineCharacters = 0;
            foreach (string textLine in text.Split('\n'))
                longestLineCharacters = Mathf.Max(longestLineCharacters, textLine.Length);

            // Without a font the width is estimated from the longest line. "AND" at size 0.22
            // gives 3 × 0.22 × 3.7 ≈ 2.44.
            if (_labelFont == null) return longestLineCharacters * size * LabelWidthPerChar;

            // A dynamic font only has glyph metrics for characters requested into its texture, so
            // this call must come before GetCharacterInfo.
            _labelFont.RequestCharactersInTexture(text, LabelFontSize);
            float widest = 0f, line = 0f;
            bool found = false;
            foreach (char c in text)
            {
                // A newline closes the current line, and only the widest line is kept.
                if (c == '\n') { widest = Mathf.Max(widest, line); line = 0f; continue; }
                if (_labelFont.GetCharacterInfo(c, out CharacterInfo info, LabelFontSize))
                {
                    line += info.advance;  // pen movement, which includes side bearings
                    found = true;
                }
            }
            widest = Mathf.Max(widest, line);
            // A font that has not provided the glyphs yet returns zero advances even
            // while claiming success; fall back to the estimate then.
            if (!found || widest <= 0f) return longestLineCharacters * size * LabelWidthPerChar;
            // Advances are measured at LabelFontSize, so the result scales linearly with the
            // requested size.
            return widest * size * 0.1f;
        }

        /// <summary>
        /// The size a label is written at: the base size if it fits within 90% of the
        /// available length, otherwise shrunk until it does.
        /// </summary>
        float LabelSizeFor(string text, ComponentType type, PlacedComponent placed, bool weighted)
        {
            float baseSize = weighted ? WeightedLabelSize : LabelBaseSize;
            if (string.IsNullOrEmpty(text)) return baseSize;

            ComponentLayout.UprightSize(type, placed, out float bodyWidth, out float bodyHeight);
            // A weighted caption sits across the body's short axis, not its long one.
            float available = weighted ? bodyHeight : bodyWidth;
            // For a gate, the usable length runs from BodyStart to BodyEnd, and a tapered body
            // then keeps 55% of it.
            if (!weighted && GateShapes.Has(type))
            {
                var kind = GateShapes.KindOf(type);
                available = GateShapes.BodyEnd(kind, bodyWidth, bodyHeight) - GateShapes.BodyStart(kind, bodyWidth);
                if (kind == PrimitiveKind.Not) available *= TaperedLabelShare;
            }
            // This is 90% of the available length, so a 5-unit body allows 4.5.
            float limit = available * 0.9f;
            float width = TextWidth(text, baseSize);
            // The width <= 0 check guards the division below. With a limit of 4.5 and a measured
            // width of 6, a base size of 0.22 becomes 0.22 × 4.5 / 6 = 0.165.
            if (width <= limit || width <= 0f) return baseSize;
            return baseSize * limit / width;
        }

        static Vector2 LabelCenterOf(ComponentType type, PlacedComponent placed, Rect body)
        {
            // Non-gate bodies centre on their rectangle. Gates centre between where the outline
            // starts and ends, at half height, mapped through the component's rotation.
            if (!GateShapes.Has(type)) return body.center;

            ComponentLayout.UprightSize(type, placed, out float bodyWidth, out float bodyHeight);
            var kind = GateShapes.KindOf(type);
            float x0 = GateShapes.BodyStart(kind, bodyWidth);
            float x1 = GateShapes.BodyEnd(kind, bodyWidth, bodyHeight);
            return ComponentLayout.LocalToWorld(type, placed, new Vector2((x0 + x1) * 0.5f, bodyHeight * 0.5f));
        }

        static bool IsBytePort(ComponentType type, PlacedComponent placed)
        {
            // Only multi-bit input and output primitives show a live value.
            return type != null && type.IsPrimitive && placed.Width > 1
                && (type.Primitive == PrimitiveKind.InputPort || type.Primitive == PrimitiveKind.OutputPort);
        }

        /// <summary>Multi-bit splitters and makers, not every primitive -- per-bit captions would crowd a 1-bit body.</summary>
        static bool HasBitWeights(ComponentType type, PlacedComponent placed)
        {
            if (type == null || !type.IsPrimitive || placed.Width < 2) return false;
            return type.Primitive == PrimitiveKind.Splitter || type.Primitive == PrimitiveKind.Maker;
        }

        /// <summary>
        /// Writes each bit's weight just inside its pin.
        /// </summary>
        int AppendBitWeights(PlacedComponent placed, ComponentType type, Rect body, int used)
        {
            // The flag is passed as the outputs argument of PinPosition. The splitter labels its
            // output pins, the maker its input pins: the side with one pin per bit.
            bool right = type.Primitive == PrimitiveKind.Splitter;
            for (int i = 0; i < placed.Width; i++)
            {
                var pinCentre = ComponentLayout.PinPosition(type, placed, i, right);
                var label = GetLabel(used++);
                Configure(label, 0.26f, TextAnchor.MiddleCenter, BoardTheme.BitWeight, -90f * placed.Rotation);
                // Bit i has weight 2^i, so on a four-bit register the captions read 1, 2, 4, 8.
                label.text = (1UL << i).ToString();
                Vector2 inward = ComponentLayout.PinInwardDirection(type, placed, right);
                // Each weight sits 1.6 units inside its pin, along the pin's inward direction.
                label.transform.localPosition = pinCentre + inward * 1.6f;
                label.gameObject.SetActive(true);
            }
            return used;
        }

        /// <summary>
        /// Sets everything a caption needs in one place: size, anchor, the alignment matching
        /// that anchor, colour and rotation.
        /// </summary>
        static void Configure(TextMesh label, float size, TextAnchor anchor, Color color, float zRotation)
        {
            label.characterSize = size;
            label.anchor = anchor;
            // Alignment follows the anchor so multi-line captions line up on the same side; every
            // other anchor centres.
            label.alignment = anchor == TextAnchor.MiddleLeft ? TextAlignment.Left
                : anchor == TextAnchor.MiddleRight ? TextAlignment.Right
                : TextAlignment.Center;
            label.color = color;
            // Rotation 1 gives -90° and rotation 2 gives -180°.
            label.transform.localRotation = Quaternion.Euler(0f, 0f, zRotation);
        }

        private string LabelTextOf(ComponentType type, PlacedComponent placed)
        {
            // Multi-bit ports show their current value under their name.
            if (IsBytePort(type, placed))
            {
                // An input port drives its net through an output pin.
                bool output = type.Primitive == PrimitiveKind.InputPort;
                // An input port is read through its output pin 0, an output port through its input
                // pin 0. When no signal is known, the name is shown alone below.
                if (TryGetSignal(new PinRef(placed.Id, 0, output), out ulong v))
                    return placed.Label + "\n" + v;
            }

            if (!string.IsNullOrEmpty(placed.Label)) return placed.Label;

            string name = type.DisplayName;
            if (!type.IsPrimitive)
            {
                int bits = type.MaxPortWidth;
                // Composite types show their widest port, and nothing extra when that port is one
                // bit.
                return bits <= 1 ? name : name + "\n" + bits + " bits";
            }

            // A weighted splitter or maker already names its bits in the per-bit captions.
            bool weighted = type.Primitive == PrimitiveKind.Splitter || type.Primitive == PrimitiveKind.Maker;
            // A multi-bit splitter or maker shows only its name, as does a single-bit part of any
            // other kind. Everything else gets its width appended, for example "name\n8 bits", or
            // "name\n1 bit" for a one-bit splitter or maker.
            if (weighted && placed.Width > 1) return name;
            if (!weighted && placed.Width <= 1) return name;
            return name + "\n" + placed.Width + (placed.Width > 1 ? " bits" : " bit");
        }

        TextMesh GetLabel(int index)
        {
            // The pool only grows, adding one caption per missing index, so indices must be asked
            // for in order from zero, as RebuildLabels does.
            while (_labels.Count <= index)
            {
                var go = new GameObject("Étiquette");
                go.transform.SetParent(_labelRoot, false);
                var label = go.AddComponent<TextMesh>();
                label.font = _labelFont;
                label.fontSize = LabelFontSize;
                label.characterSize = WeightedLabelSize;
                label.anchor = TextAnchor.MiddleCenter;
                label.alignment = TextAlignment.Center;
                label.color = BoardTheme.Label;
                if (_labelFont != null)
                    go.GetComponent<MeshRenderer>().sharedMaterial = _labelFont.material;
                _labels.Add(label);
            }
            return _labels[index];
        }

        void DrawGate(MeshBuilder into, PlacedComponent placed, ComponentType type, float alpha)
        {
            ComponentLayout.UprightSize(type, placed, out float bodyWidth, out float bodyHeight);
            var kind = GateShapes.KindOf(type);
            Color fill = Fade(BodyColorOf(type, placed), alpha);
            Color border = Fade(placed.Locked ? BoardTheme.LockedBorder : BoardTheme.BodyBorder, alpha);

            var outline = ToWorld(GateShapes.Outline(kind, bodyWidth, bodyHeight), type, placed);
            Vector2 kernel = ComponentLayout.LocalToWorld(type, placed, GateShapes.Kernel(kind, bodyWidth, bodyHeight));
            into.AddPolygon(outline, kernel, fill);
            // The body outline is closed and 0.24 wide, while the second arc below is left open.
            into.AddPolyline(outline, BoardTheme.BorderWidth, border, true);

            if (!GateShapes.HasSecondArc(kind)) return;
            var second = ToWorld(GateShapes.SecondArc(kind, bodyWidth, bodyHeight), type, placed);
            into.AddPolyline(second, BoardTheme.BorderWidth, border, false);
        }

        /// <summary>Draws a component's body: a gate symbol, or a rounded rectangle.</summary>
        void DrawSilhouette(MeshBuilder into, PlacedComponent placed, ComponentType type, float alpha)
        {
            if (GateShapes.Has(type)) { DrawGate(into, placed, type, alpha); return; }
            var rect = ComponentLayout.Body(type, placed);
            float radius = BoardTheme.BodyCornerRadius(rect);
            into.AddRoundedRect(rect, radius, Fade(BodyColorOf(type, placed), alpha));
            into.AddRoundedOutline(rect, radius, BoardTheme.BorderWidth,
                Fade(placed.Locked ? BoardTheme.LockedBorder : BoardTheme.BodyBorder, alpha));
        }

        /// <summary>An input lever that is on reads tinted with the signal colour.</summary>
        Color BodyColorOf(ComponentType type, PlacedComponent placed)
        {
            // A lit lever's fill is the signal colour scaled by 0.55 in every channel, alpha
            // included.
            if (type != null && type.IsPrimitive && type.Primitive == PrimitiveKind.InputPort
                && placed.Value != 0) return BoardTheme.SignalOn * 0.55f;
            return BoardTheme.BodyColor(type);
        }

        static Color Fade(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, color.a * alpha);
        }

        /// <summary>Draws a translucent preview of a component into the overlay.</summary>
        public void AddGhost(PlacedComponent placed, float alpha)
        {
            var type = Library != null ? Library.Resolve(placed.TypeId) : null;
            if (type == null) return;
            if (ComponentLayout.IsJunction(type))
            {
                // This uses the same 0.55 outer radius as a placed junction.
                _overlayBuilder.AddDisc(new Vector2(placed.X, placed.Y), BoardTheme.JunctionRadius,
                    Fade(BoardTheme.BodyBorder, alpha), 18);
                return;
            }
            DrawSilhouette(_overlayBuilder, placed, type, alpha);
            if (GateShapes.Has(type)) DrawInversionBubble(_overlayBuilder, placed, type, alpha);
        }

        void DrawInversionBubble(MeshBuilder into, PlacedComponent placed, ComponentType type, float alpha)
        {
            var kind = GateShapes.KindOf(type);
            if (!GateShapes.Inverts(kind)) return;

            ComponentLayout.UprightSize(type, placed, out float bodyWidth, out float bodyHeight);
            Vector2 centre = ComponentLayout.LocalToWorld(type, placed, GateShapes.BubbleCenter(kind, bodyWidth, bodyHeight));
            float radius = GateShapes.BubbleRadius();
            Color border = Fade(placed.Locked ? BoardTheme.LockedBorder : BoardTheme.BodyBorder, alpha);
            into.AddDisc(centre, radius, border, 20);
            // The inner disc is smaller by the 0.24 outline width, which leaves a border ring. Max
            // keeps its radius positive when the bubble radius is 0.24 or less.
            into.AddDisc(centre, Mathf.Max(0.01f, radius - BoardTheme.BorderWidth), Fade(BodyColorOf(type, placed), alpha), 20);
        }

        List<Vector2> ToWorld(List<Vector2> local, ComponentType type, PlacedComponent placed)
        {
            var world = new List<Vector2>(local.Count);
            for (int i = 0; i < local.Count; i++) world.Add(ComponentLayout.LocalToWorld(type, placed, local[i]));
            return world;
        }

        /// <summary>A junction is drawn as one dot in the colour of the value it carries.</summary>
        void DrawJunction(PlacedComponent placed)
        {
            var centre = new Vector2(placed.X, placed.Y);
            // A 0.55 border disc under a 0.341 signal disc leaves a ring about 0.21 wide.
            _componentBuilder.AddDisc(centre, BoardTheme.JunctionRadius, BoardTheme.BodyBorder, 18);
            _componentBuilder.AddDisc(centre, 0.341f, SignalOrError(new PinRef(placed.Id, 0, false)), 18);
        }

        Color SignalOrError(PinRef pin)
        {
            // A short takes precedence over any signal value.
            if (IsShorted(pin)) return BoardTheme.Error;
            bool have = TryGetSignal(pin, out ulong value);
            return BoardTheme.SignalColor(value, have);
        }

        bool IsShorted(PinRef pin)
        {
            if (Compiled == null) return false;
            int net = Compiled.NetOfPin(pin);
            // A net with more than one driver counts as shorted. An index outside the net list
            // counts as not shorted.
            return net >= 0 && net < Compiled.Nets.Count && Compiled.Nets[net].DriverCount > 1;
        }

        /// <summary>Draws a component's pins as little discs.</summary>
        void DrawPins(PlacedComponent placed, ComponentType type, bool outputs)
        {
            int count = ComponentLayout.PinCount(type, placed, outputs);
            for (int i = 0; i < count; i++)
            {
                var pin = new PinRef(placed.Id, i, outputs);
                var center = ComponentLayout.PinPosition(type, placed, i, outputs);
                _componentBuilder.AddDisc(center, BoardTheme.PinRadius, PinColor(pin), 16);
            }
        }

        public void RebuildWires()
        {
            _wireBuilder.Clear();
            if (Design == null) return;

            // Obstacles are gathered once per rebuild and then filtered for each wire.
            GatherObstacles();
            foreach (var wire in Design.Wires)
            {
                // A wire whose end pin cannot be located is not drawn.
                if (!TryPinWorld(wire.A, out Vector2 from) || !TryPinWorld(wire.B, out Vector2 to)) continue;
                Color color;
                // Colour precedence is a short at either end first, then an explicit colour index,
                // then the signal at A or, failing that, at B.
                if (IsShorted(wire.A) || IsShorted(wire.B)) color = BoardTheme.Error;
                else if (!WireColors.IsAutomatic(wire.ColorIndex)) color = WireColors.ForMesh(wire.ColorIndex, 1);
                else
                {
                    bool hasSignal = TryGetSignal(wire.A, out ulong value) || TryGetSignal(wire.B, out value);
                    color = BoardTheme.SignalColor(value, hasSignal);
                }

                // The two bodies a wire connects are left out so it can reach their pins. The
                // returned list is a shared buffer, valid only until the next ObstaclesExcept
                // call.
                var obstacles = ObstaclesExcept(wire.A.ComponentId, wire.B.ComponentId);
                var here = from;
                for (int i = 0; i < wire.Points.Count; i++)
                {
                    var next = ToWorld(wire.Points[i]);
                    AddRoutedLine(here, next, obstacles, color);
                    // A disc at every waypoint fills the corner where two strokes meet.
                    _wireBuilder.AddDisc(next, BoardTheme.WaypointRadius, color, 14);
                    here = next;
                }
                AddRoutedLine(here, to, obstacles, color);
            }
            _wireBuilder.Apply(_wireMesh);
        }

        /// <summary>Strokes one wire segment, detouring around the given bodies.</summary>
        void AddRoutedLine(Vector2 from, Vector2 to, IList<Rect> obstacles, Color color)
        {
            // Detour fills the shared _detour buffer with only the corners between from and to.
            // The two ends are supplied here.
            WireRouting.Detour(from, to, obstacles, _detour);
            var here = from;
            for (int i = 0; i < _detour.Count; i++)
            {
                _wireBuilder.AddCappedLine(here, _detour[i], BoardTheme.WireWidth, color);
                here = _detour[i];
            }
            _wireBuilder.AddCappedLine(here, to, BoardTheme.WireWidth, color);
        }

        /// <summary>Collects every component body, padded by the contact tolerance, as a wire obstacle.</summary>
        void GatherObstacles()
        {
            _obstacleOwners.Clear();
            // Owners and bodies are parallel lists, so entry i of each describes the same
            // component.
            _obstacleBodies.Clear();
            if (Design == null || Library == null) return;
            foreach (var placed in Design.Components)
            {
                var type = Library.Resolve(placed.TypeId);
                if (type == null || ComponentLayout.IsJunction(type)) continue;
                Rect body = ComponentLayout.Body(type, placed);
                _obstacleOwners.Add(placed.Id);
                // Each side grows by ContactTolerance, so a 4 × 3 body becomes a 5.4 × 4.4
                // obstacle.
                _obstacleBodies.Add(new Rect(body.xMin - ContactTolerance, body.yMin - ContactTolerance,
                    body.width + 2f * ContactTolerance, body.height + 2f * ContactTolerance));
            }
        }

        /// <summary>The obstacles a wire must avoid: every body but the two it connects.</summary>
        IList<Rect> ObstaclesExcept(int first, int second)
        {
            _obstaclesForWire.Clear();
            for (int i = 0; i < _obstacleOwners.Count; i++)
            {
                if (_obstacleOwners[i] == first || _obstacleOwners[i] == second) continue;
                _obstaclesForWire.Add(_obstacleBodies[i]);
            }
            return _obstaclesForWire;
        }

        /// <summary>
        /// These are scratch buffers reused across calls; each call that fills one overwrites what
        /// it held.
        /// </summary>
        readonly List<Vector2> _detour = new List<Vector2>();
        readonly List<int> _obstacleOwners = new List<int>();
        readonly List<Rect> _obstacleBodies = new List<Rect>();
        readonly List<Rect> _obstaclesForWire = new List<Rect>();

        /// <summary>Compile errors of the current design, for the HUD.</summary>
        public List<CompileError> Errors
        {
            // With nothing compiled, a fresh empty list is returned each time; otherwise this is
            // the compiler's own list.
            get { return Compiled == null ? new List<CompileError>() : Compiled.Errors; }
        }

        // ---- Player editing: rotate, place, remove, connect ----

        /// <summary>Turns a component a quarter turn.</summary>
        public void Rotate(PlacedComponent placed)
        {
            // Masking with 3 keeps Rotation in 0..3. From 3, the sum 4 masked with 3 gives 0.
            placed.Rotation = (placed.Rotation + 1) & 3;
            NotifyLayoutChanged();
        }

        /// <summary>Redraws components and wires without recompiling and tells subscribers.</summary>
        public void NotifyLayoutChanged()
        {
            RebuildComponents();
            RebuildWires();
            NotifyChanged();
        }

        /// <summary>Begin/End bracket the overlay drawing, such as placement previews.</summary>
        public void BeginOverlay() => _overlayBuilder.Clear();

        public void EndOverlay()
        {
            // This uploads everything drawn since BeginOverlay to the overlay mesh.
            _overlayBuilder.Apply(_overlayMesh);
        }

        public bool TryPinWorld(PinRef pin, out Vector2 world)
        {
            world = Vector2.zero;
            var placed = Design.Find(pin.ComponentId);
            if (placed == null) return false;
            var type = Library.Resolve(placed.TypeId);
            if (type == null) return false;
            if (pin.PinIndex >= ComponentLayout.PinCount(type, placed, pin.IsOutput)) return false;

            world = ComponentLayout.PinPosition(type, placed, pin.PinIndex, pin.IsOutput);
            return true;
        }

        /// <summary>The junction a pin belongs to, or null.</summary>
        public PlacedComponent JunctionAt(PinRef pin)
        {
            var placed = Design != null ? Design.Find(pin.ComponentId) : null;
            return placed != null && ComponentLayout.IsJunction(Library.Resolve(placed.TypeId)) ? placed : null;
        }

        Color PinColor(PinRef pin)
        {
            if (IsShorted(pin)) return BoardTheme.Error;
            return TryGetSignal(pin, out ulong value) && value != 0 ? BoardTheme.SignalOn
                : pin.IsOutput ? BoardTheme.PinIdleOut : BoardTheme.PinIdleIn;
        }

        public bool TryPickPin(Vector2 world, out PinRef pin, int excludeComponentId = -1)
        {
            pin = default(PinRef);
            if (Design == null) return false;

            // Compared against squared distances, so this is a pick radius of about 1.33 units
            // (1.33 × 1.33 = 1.7689). Only a strictly greater distance is skipped, so on a tie the
            // pin found later in the scan wins.
            float best = BoardTheme.PinTouchRadius * BoardTheme.PinTouchRadius;
            bool found = false;
            foreach (var placed in Design.Components)
            {
                if (placed.Id == excludeComponentId) continue;
                var type = Library.Resolve(placed.TypeId);
                if (type == null) continue;
                for (int output = 0; output < 2; output++)
                {
                    bool outputs = output == 1;
                    int count = ComponentLayout.PinCount(type, placed, outputs);
                    for (int i = 0; i < count; i++)
                    {
                        float d = (ComponentLayout.PinPosition(type, placed, i, outputs) - world).sqrMagnitude;
                        if (d > best) continue;
                        best = d;
                        pin = new PinRef(placed.Id, i, outputs);
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>Bounding box of every component body, in world units.</summary>
        public Rect DesignBounds()
        {
            // An empty board frames a fixed 48 × 32 area centred on the origin.
            if (Design == null || Design.Components.Count == 0)
                return new Rect(-24f, -16f, 48f, 32f);

            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            foreach (var placed in Design.Components)
            {
                var rect = ComponentLayout.Body(Library.Resolve(placed.TypeId), placed);
                minX = Mathf.Min(minX, rect.xMin);
                minY = Mathf.Min(minY, rect.yMin);
                maxX = Mathf.Max(maxX, rect.xMax);
                maxY = Mathf.Max(maxY, rect.yMax);
            }
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        public PlacedComponent PickComponent(Vector2 world)
        {
            if (Design == null) return null;

            // A junction under the cursor wins over the bodies around it.
            var junction = ComponentLayout.NearestJunction(Design.Components, Library, world);
            if (junction != null) return junction;

            // The list is scanned back to front, so where bodies overlap, the component later in
            // the list is picked.
            for (int i = Design.Components.Count - 1; i >= 0; i--)
            {
                var placed = Design.Components[i];
                if (ComponentLayout.Body(Library.Resolve(placed.TypeId), placed).Contains(world)) return placed;
            }
            return null;
        }

        public void SelectInside(Rect world, BoardSelection selection)
        {
            selection.Clear();
            if (Design == null) return;
            foreach (var placed in Design.Components)
            {
                // Locked components are never box-selected, so box moves and deletes leave them
                // alone.
                if (placed.Locked) continue;
                var type = Library.Resolve(placed.TypeId);
                if (Encloses(world, ComponentLayout.Body(type, placed))) selection.Add(placed);
            }
            foreach (var wire in Design.Wires)
            {
                for (int i = 0; i < wire.Points.Count; i++)
                {
                    var p = ToWorld(wire.Points[i]);
                    // This uses the same 0.41 half-size as the waypoint dot drawn in RebuildWires,
                    // and the whole dot must lie inside the box.
                    float h = BoardTheme.WaypointRadius;
                    if (Encloses(world, new Rect(p.x - h, p.y - h, h * 2f, h * 2f))) selection.Add(wire, i);
                }
            }
        }

        public static bool Encloses(Rect outer, Rect inner)
        {
            // Edges may touch, so a body lying exactly on the box border counts as inside.
            return inner.xMin >= outer.xMin && inner.xMax <= outer.xMax
                && inner.yMin >= outer.yMin && inner.yMax <= outer.yMax;
        }

        public void MoveSelection(BoardSelection selection, int dx, int dy)
        {
            // A zero move returns without redrawing or raising Changed.
            if (selection == null || selection.IsEmpty || (dx == 0 && dy == 0)) return;
            selection.MoveBy(dx, dy);
            NotifyLayoutChanged();
        }

        public bool DeleteSelection(BoardSelection selection)
        {
            if (selection == null || selection.IsEmpty) return false;
            var points = new Dictionary<Wire, List<int>>();
            foreach (var waypoint in selection.Waypoints)
            {
                List<int> indices;
                if (!points.TryGetValue(waypoint.Wire, out indices))
                {
                    indices = new List<int>();
                    points[waypoint.Wire] = indices;
                }
                indices.Add(waypoint.Index);
            }
            foreach (var pair in points)
            {
                // Indices are sorted and removed from the highest down, so each removal leaves the
                // lower indices still waiting pointing at the same points. For indices 1 and 3 on
                // a five-point wire, 3 goes first, then 1. An index that no longer falls inside
                // the list is skipped.
                pair.Value.Sort();
                for (int i = pair.Value.Count - 1; i >= 0; i--)
                    if (pair.Value[i] < pair.Key.Points.Count) pair.Key.Points.RemoveAt(pair.Value[i]);
            }
            foreach (var component in selection.Components) Remove(component);
            selection.Clear();
            RebuildWires();
            Recompile();
            return true;
        }

        public static Vector2 ToWorld(GridPoint point) => new Vector2(point.X, point.Y);
        public static GridPoint Snap(Vector2 world)
        {
            return new GridPoint(Mathf.RoundToInt(ComponentLayout.SnapToStep(world.x)),
                Mathf.RoundToInt(ComponentLayout.SnapToStep(world.y)));
        }

        public Wire PickWire(Vector2 world, float tolerance)
        {
            if (Design == null) return null;
            foreach (var wire in Design.Wires)
            {
                if (!TryPinWorld(wire.A, out Vector2 from) || !TryPinWorld(wire.B, out Vector2 to)) continue;
                var here = from;
                for (int i = 0; i < wire.Points.Count; i++)
                {
                    var next = ToWorld(wire.Points[i]);
                    // This returns the first wire within tolerance in list order, not the nearest
                    // one.
                    if (DistanceToSegment(world, here, next) <= tolerance) return wire;
                    here = next;
                }
                if (DistanceToSegment(world, here, to) <= tolerance) return wire;
            }
            return null;
        }

        public bool TryPickWireSegment(Vector2 world, float tolerance, out Wire wire, out int segmentIndex,
            int excludeComponentId = -1)
        {
            wire = null; segmentIndex = -1;
            if (Design == null) return false;

            float best = tolerance;
            foreach (var candidate in Design.Wires)
            {
                if (candidate.A.ComponentId == excludeComponentId || candidate.B.ComponentId == excludeComponentId)
                    continue;
                if (!TryPinWorld(candidate.A, out Vector2 from) || !TryPinWorld(candidate.B, out Vector2 to)) continue;
                // Segment count is points + 1; index i is the segment ending at Points[i].
                Vector2 a = from;
                for (int i = 0; i <= candidate.Points.Count; i++)
                {
                    Vector2 b = i < candidate.Points.Count ? ToWorld(candidate.Points[i]) : to;
                    float d = DistanceToSegment(world, a, b);
                    // The comparison is strict: a segment exactly at the tolerance does not count,
                    // and on a tie the first segment found is kept. Unlike in TryPickWaypoint,
                    // best is a plain distance here.
                    if (d < best)
                    {
                        best = d;
                        wire = candidate;
                        segmentIndex = i;
                    }
                    a = b;
                }
            }
            return segmentIndex >= 0;
        }

        /// <summary>
        /// Inserts a waypoint at the drop point and splits the wire there in one move.
        /// </summary>
        public PinRef SplitWireAtPosition(Wire wire, int segmentIndex, Vector2 world)
        {
            // The width is read before the wire is split, while Compiled still describes the
            // unsplit wire.
            int width = WidthOfWire(wire);
            // Segment i ends at Points[i], so inserting at i puts the new point between the
            // segment's start and its old end. With points [P0], a drop on segment 0 gives [S,
            // P0], and the split happens at S.
            wire.Points.Insert(segmentIndex, Snap(world));
            var endpoint = Design.SplitWireAtPoint(wire, segmentIndex, width);
            Recompile();
            return endpoint;
        }

        public PinRef PlaceJunction(Vector2 world, int width)
        {
            GridPoint at = Snap(world);
            var placed = Design.Add(ComponentLibrary.IdOf(PrimitiveKind.Junction), at.X, at.Y,
                Mathf.Max(1, width), "");
            Recompile();
            // A junction is addressed through its input pin 0, as everywhere else on the board.
            return new PinRef(placed.Id, 0, false);
        }

        public int WidthOfPin(PinRef pin)
        {
            // With no compiled circuit, or a pin on no net, the pin counts as one bit wide.
            if (Compiled == null) return 1;
            int net = Compiled.NetOfPin(pin);
            return net < 0 ? 1 : Compiled.Nets[net].Width;
        }

        /// <summary>
        /// Joins a new component's unwired pins to any junction or wire they land on.
        /// Returns how many pins were joined.
        /// </summary>
        public int AutoConnectPins(PlacedComponent placed)
        {
            var type = Library.Resolve(placed.TypeId);
            if (type == null || ComponentLayout.IsJunction(type)) return 0;

            int added = 0;
            // Each successful join recompiles, so later pins in this loop are checked against nets
            // that already include the earlier joins. That lets WouldShortCircuit see when two of
            // this component's pins would land on one net.
            for (int output = 0; output < 2; output++)
            {
                bool outputs = output == 1;
                int count = ComponentLayout.PinCount(type, placed, outputs);
                for (int i = 0; i < count; i++)
                {
                    var pin = new PinRef(placed.Id, i, outputs);
                    // Pins that are already wired are skipped, so placing a component only ever
                    // adds wires.
                    if (Design.HasWireOn(pin)) continue;
                    Vector2 at = ComponentLayout.PinPosition(type, placed, i, outputs);
                    if (TryAttachPin(pin, at, placed, type)) added++;
                }
            }
            return added;
        }

        bool TryAttachPin(PinRef pin, Vector2 at, PlacedComponent owner, ComponentType type)
        {
            // The first junction within tolerance on both axes wins, which makes this a square
            // test rather than a circle. Once a junction is found the wire search below is never
            // tried, even when the join is refused.
            foreach (var candidate in Design.Components)
            {
                if (candidate.Id == owner.Id || !ComponentLayout.IsJunction(Library.Resolve(candidate.TypeId))) continue;
                if (Mathf.Abs(candidate.X - at.x) > ContactTolerance) continue;
                if (Mathf.Abs(candidate.Y - at.y) > ContactTolerance) continue;
                var junction = new PinRef(candidate.Id, 0, false);
                if (WouldShortCircuit(owner, type, NetOf(junction))) return false;
                return TryConnect(pin, junction);
            }

            Wire wire; int index;
            // Wires touching the new component are skipped, so a pin cannot split a wire that
            // another pin of the same component has just attached.
            if (!TryPickWireSegment(at, ContactTolerance, out wire, out index, owner.Id)) return false;
            if (WouldShortCircuit(owner, type, NetOf(wire.A))) return false;
            return TryConnect(pin, SplitWireAtPosition(wire, index, at));
        }

        /// <summary>Connecting would put two pins of one component on a single net.</summary>
        bool WouldShortCircuit(PlacedComponent owner, ComponentType type, int net)
        {
            // A target with no net cannot cause a short.
            if (net < 0) return false;
            for (int output = 0; output < 2; output++)
            {
                bool outputs = output == 1;
                int count = ComponentLayout.PinCount(type, owner, outputs);
                for (int i = 0; i < count; i++)
                {
                    var pin = new PinRef(owner.Id, i, outputs);
                    // Only pins that already carry a wire can share a net with the target.
                    if (Design.HasWireOn(pin) && NetOf(pin) == net) return true;
                }
            }
            return false;
        }

        int NetOf(PinRef pin) => Compiled == null ? -1 : Compiled.NetOfPin(pin);

        public bool TryPickWaypoint(Vector2 world, float tolerance, out Wire wire, out int index)
        {
            wire = null; index = -1;
            if (Design == null) return false;
            // The tolerance is squared so it can be compared with sqrMagnitude without a square
            // root; 0.5 becomes 0.25. A tie replaces the waypoint found earlier.
            float best = tolerance * tolerance;
            foreach (var candidate in Design.Wires)
                for (int i = 0; i < candidate.Points.Count; i++)
                {
                    float d = (ToWorld(candidate.Points[i]) - world).sqrMagnitude;
                    if (d > best) continue;
                    best = d;
                    wire = candidate;
                    index = i;
                }
            return index >= 0;
        }

        public void MoveWaypoint(Wire wire, int index, Vector2 world)
        {
            GridPoint snapped = Snap(world);
            // A position that snaps to the current one returns early, so dragging within one grid
            // cell causes no redraw and no Changed event.
            if (wire.Points[index].X == snapped.X && wire.Points[index].Y == snapped.Y) return;
            wire.Points[index] = snapped;
            RebuildWires();
            NotifyChanged();
        }

        public void RemoveWaypoint(Wire wire, int index)
        {
            wire.Points.RemoveAt(index);
            RebuildWires();
            NotifyChanged();
        }

        public PinRef SplitWireAtWaypoint(Wire wire, int index)
        {
            var endpoint = Design.SplitWireAtPoint(wire, index, WidthOfWire(wire));
            Recompile();
            return endpoint;
        }

        int WidthOfWire(Wire wire)
        {
            if (Compiled == null) return 1;
            int net = Compiled.NetOfPin(wire.A);
            // This falls back to B's net when A is on none.
            if (net < 0) net = Compiled.NetOfPin(wire.B);
            return net < 0 ? 1 : Compiled.Nets[net].Width;
        }

        static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lengthSq = ab.sqrMagnitude;
            // A zero-length segment would divide by zero below, so its distance is measured to its
            // single point.
            if (lengthSq < 1e-6f) return Vector2.Distance(point, a);
            // Clamping keeps the nearest point on the segment. With a = (0,0), b = (4,0) and point
            // (6,1), t = 1.5 clamps to 1, and the distance is √5 ≈ 2.24.
            float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / lengthSq);
            return Vector2.Distance(point, a + ab * t);
        }

        // ---- Placement preview --------------------------------------------------

        /// <summary>
        /// The component a drop at <paramref name="world"/> would create, not yet added to the design.
        /// Computed here so the preview and <see cref="Place"/> share one function and cannot
        /// disagree about where something lands.
        /// </summary>
        public PlacedComponent Preview(string typeId, Vector2 world, int width)
        {
            var type = Library != null ? Library.Resolve(typeId) : null;
            if (type != null && !type.IsPrimitive) width = 1;   // composite types carry no bit width

            var placed = new PlacedComponent { TypeId = typeId, Width = width };
            int originX, originY;
            ComponentLayout.PlacementFor(type, placed, world, out originX, out originY);
            placed.X = originX;
            placed.Y = originY;
            return placed;
        }

        /// <summary>
        /// Adds a component where the preview puts it, recompiles, and joins its pins to
        /// whatever they land on.
        /// </summary>
        public PlacedComponent Place(string typeId, Vector2 world, int width = 1, string label = "")
        {
            if (Design == null || Library == null) return null;
            var preview = Preview(typeId, world, width);
            var added = Design.Add(typeId, preview.X, preview.Y, preview.Width, label);
            // The circuit is recompiled before auto-connecting, so the net lookups in the
            // short-circuit check describe the design with the new component in it.
            Recompile();
            AutoConnectPins(added);
            return added;
        }

        /// <summary>
        /// Removes a component. A junction is dissolved into its wires where possible; any
        /// other component leaves junctions behind on its wired pins. Locked components stay.
        /// </summary>
        public bool Remove(PlacedComponent placed)
        {
            // A locked component stays in place, and returning false tells the caller nothing
            // changed.
            if (placed.Locked) return false;

            var type = Library.Resolve(placed.TypeId);
            if (ComponentLayout.IsJunction(type))
            {
                // If the junction cannot be dissolved, it is removed along with every wire on it,
                // and any junction left with no wire goes too.
                if (!Design.TryDissolveJunction(placed))
                {
                    Design.Components.Remove(placed);
                    Design.Wires.RemoveAll(w => w.A.ComponentId == placed.Id || w.B.ComponentId == placed.Id);
                    Design.RemoveOrphanJunctions();
                }
                Recompile();
                return true;
            }

            // This must run while the component is still in the design. Pin positions come from
            // the placed component, and WidthOfPin reads compiled nets that still include it.
            LeaveJunctionsBehind(placed, type);
            Design.Components.Remove(placed);
            // Junctions left with no wire by the removal are dropped here.
            Design.RemoveOrphanJunctions();
            Recompile();
            return true;
        }

        /// <summary>Puts a junction on every wired pin of a component about to be removed,
        /// so its wires survive the removal.</summary>
        void LeaveJunctionsBehind(PlacedComponent placed, ComponentType type)
        {
            if (type == null) return;
            for (int output = 0; output < 2; output++)
            {
                bool outputs = output == 1;
                int count = ComponentLayout.PinCount(type, placed, outputs);
                for (int i = 0; i < count; i++)
                {
                    var pin = new PinRef(placed.Id, i, outputs);
                    if (!Design.HasWireOn(pin)) continue;
                    GridPoint at = Snap(ComponentLayout.PinPosition(type, placed, i, outputs));
                    Design.ReplacePinWithJunction(pin, at, WidthOfPin(pin));
                }
            }
        }

        public bool Clear()
        {
            if (!Design.Clear()) return false;
            Recompile();
            return true;
        }

        public void Remove(Wire wire)
        {
            // Removing the wire can leave a junction with no wires, so orphans are cleared next.
            Design.Wires.Remove(wire);
            Design.RemoveOrphanJunctions();
            Recompile();
        }

        /// <summary>Removes junctions no wire uses any more, recompiling if any went.</summary>
        public void RemoveOrphanJunctions()
        {
            // The circuit is recompiled only when at least one junction was removed.
            if (Design == null || Design.RemoveOrphanJunctions() == 0) return;
            Recompile();
        }

        /// <summary>Removes a junction and carries its strands onto the pin they land on.</summary>
        public bool MergeJunctionIntoPin(PlacedComponent junction, PinRef target)
        {
            // On failure nothing is recompiled.
            if (!Design.MergeJunctionIntoPin(junction, target)) return false;
            Recompile();
            return true;
        }

        /// <summary>Connects two pins, rejecting duplicates and same-direction pairings.</summary>
        public bool TryConnect(PinRef a, PinRef b, List<GridPoint> points = null)
        {
            // This rejects a pin joined to itself, two pins on the same side of one component, and
            // a pair already wired in either orientation.
            if (a.Equals(b)) return false;
            if (a.ComponentId == b.ComponentId && a.IsOutput == b.IsOutput) return false;
            foreach (var wire in Design.Wires)
            {
                bool same = (wire.A.Equals(a) && wire.B.Equals(b)) || (wire.A.Equals(b) && wire.B.Equals(a));
                if (same) return false;
            }

            Design.Connect(a, b, points, PenColorIndex);
            Recompile();
            return true;
        }
    }
}

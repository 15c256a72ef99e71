/*
 * Turns mouse and touch input into circuit edits and draws the immediate-mode interface around the
 * board. Each frame, Update first lets modal screens or a two-finger pinch take input. Otherwise
 * it runs one pointer through BeginGesture, ContinueGesture and EndGesture, then rebuilds the
 * board overlay. What a press does depends first on the armed tool flags, which the Set methods
 * and Disarm keep to one at a time, then on what lies under it: a selection, pin, waypoint,
 * component or wire. OnGUI draws the columns, flyouts, bands and modal screens, and stores
 * measured panel sizes that IsOverUI reads to keep board gestures off them.
 */
using System.Collections.Generic;
using OBDALIA.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace OBDALIA.Game
{
    /// <summary>
    /// Translates pointer input into circuit edits. One finger pans the board; what it does to a pin
    /// is decided by where it lands, and shapes go on the board by taps on the palette.
    /// </summary>
    public class BoardInput : MonoBehaviour
    {
        /// <summary>
        /// Static, so every BoardInput shares it. When false, DrawCurrent adds no moving marks and
        /// DrawFlowValues draws no value labels.
        /// </summary>
        public static bool ShowCurrentFlow = true;
        /// <summary>
        /// Every edit, pick and overlay goes through this view. Update and OnGUI do nothing until
        /// it is assigned.
        /// </summary>
        public CircuitView View;
        /// <summary>
        /// Supplies screen-to-world conversion, panning, zooming and framing. Update returns early
        /// while it is null.
        /// </summary>
        public BoardCamera BoardCam;
        /// <summary>
        /// Not serialized, so it has to be assigned at runtime; most paths test it for null and
        /// fall back to sandbox behaviour.
        /// </summary>
        [System.NonSerialized]
        public LevelSession Session;

        /// <summary>
        /// Side, in virtual pixels, of the square chevron buttons. IsOverUI and PointerOverTopPanel
        /// widen it by 8 to cover the collapsed band toggle in the bottom-left corner.
        /// </summary>
        private const float BandToggleSide = 35f;
        /// <summary>
        /// Height of touch buttons in virtual pixels. It also sizes the gate icons in the manual
        /// figure and the pin diagram's reserved room.
        /// </summary>
        private const float TouchHeight = 44f;
        /// <summary>
        /// Seconds a palette tile must stay pressed before its card opens; from then on, releasing
        /// that tile no longer arms it.
        /// </summary>
        private const float LongPressDelay = 0.45f;
        /// <summary>
        /// Seconds between the autosave attempts made by TickAutosave.
        /// </summary>
        private const float AutosaveDelay = 3f;
        /// <summary>
        /// How far NodeWorldUnderPointer moves a touch point toward the screen centre, so the node
        /// being placed is not hidden under the finger.
        /// </summary>
        public const float NodeTouchOffsetMillimetres = 8f;
        /// <summary>
        /// World-unit radius for aiming at junctions and for picking waypoints and segments while
        /// routing or chaining. IsAimedAt compares squared distances, so 0.5 becomes 0.25.
        /// </summary>
        private const float ConnectTolerance = 0.5f;
        /// <summary>
        /// Physical lower bound on the wire pick radius. WireTouchRadius turns it into world units
        /// at the current zoom.
        /// </summary>
        public const float WireTouchMillimetres = 4f;
        /// <summary>
        /// World distance between consecutive current marks along a wire.
        /// </summary>
        private const float FlowSpacing = 3.2f;
        /// <summary>
        /// World units per second that the current marks travel.
        /// </summary>
        private const float FlowSpeed = 6f;
        /// <summary>
        /// Above this many pins on either side, DrawPinDiagram switches to the lying-down layout
        /// unless bit switches need the room beside the symbol.
        /// </summary>
        private const int UprightPinLimit = 4;
        private const float LabelWidth = 150f;
        private const float ColumnPadding = 16f;
        /// <summary>
        /// Pixel size requested from ToolIcons.Of for toolbar and card icons.
        /// </summary>
        private const int ToolIconPixels = 96;
        /// <summary>
        /// Side of each palette tile in the shelf flyout, in virtual pixels.
        /// </summary>
        private const float MinTileSize = 56f;
        private const float TileGap = 4f;
        private const float TileNameHeight = 13f;
        /// <summary>
        /// Pixel size requested from SymbolTiles.Of for component pictures.
        /// </summary>
        private const int TileTexturePixels = 72;
        /// <summary>
        /// Gesture state of the single pointer. BeginGesture sets it, ContinueGesture may change
        /// Wiring into Dragging, and EndGesture or the start of a pinch returns it to Idle. Only a
        /// non-Idle mode lets held and released frames reach ContinueGesture and EndGesture.
        /// </summary>
        private enum Mode { Idle, Panning, Dragging, Wiring, DraggingWaypoint, Selecting, DraggingSelection }

        /// <summary>
        /// A value label for a multi-bit wire. DrawOverlay collects it in world space, and OnGUI
        /// draws it in the same frame.
        /// </summary>
        private struct FlowValue
        {
            public Vector2 Where;
            public ulong Value;
        }

        /// <summary>
        /// Current gesture. Presses for delete, rotate and placement act immediately and leave it
        /// Idle, so no EndGesture follows them.
        /// </summary>
        private Mode _mode;
        /// <summary>
        /// When set, every press starts a rubber-band selection instead of any other gesture.
        /// </summary>
        private bool _selectTool;
        /// <summary>A selection point the board takes only when the press turns out to be a drag; a tap clears instead.</summary>
        private Vector2 _selectFrom;
        /// <summary>
        /// Components and waypoints chosen with the select tool. A press inside it drags the whole
        /// group, and delete mode removes it all. This is separate from _selected, which only
        /// drives the info card.
        /// </summary>
        private readonly BoardSelection _selection = new BoardSelection();
        /// <summary>The snapped point a group drag last reached — movement is applied as deltas from it.</summary>
        private GridPoint _selectionAnchor;
        /// <summary>
        /// The component a Dragging gesture moves; null outside that gesture.
        /// </summary>
        private PlacedComponent _dragged;
        /// <summary>
        /// World offset from the component's origin to the press point, kept so the component does
        /// not jump to the pointer. Touch drags of junctions ignore it.
        /// </summary>
        private Vector2 _dragGrabOffset;
        /// <summary>
        /// The pin a Wiring gesture started on. It becomes the route start on a tap and the wire
        /// source on a drag.
        /// </summary>
        private PinRef _wireFrom;

        /// <summary>
        /// True while a wire is built tap by tap: each tap on empty grid adds a bend, and a tap on
        /// a pin or waypoint ends it.
        /// </summary>
        private bool _routing;
        /// <summary>
        /// The pin the routed wire starts from.
        /// </summary>
        private PinRef _routeFrom;
        /// <summary>
        /// Bends placed so far, in grid coordinates. They are handed to TryConnect as the wire's
        /// points and drawn as a ghost polyline.
        /// </summary>
        private readonly List<GridPoint> _routePoints = new List<GridPoint>();
        /// <summary>The wire an in-progress waypoint drag belongs to, and the joint that is moving.</summary>
        private Wire _draggedWire;
        /// <summary>
        /// -1 whenever no waypoint is being dragged.
        /// </summary>
        private int _draggedPointIndex = -1;
        /// <summary>
        /// The junction that owns the pressed pin, if any. If the press then moves, the wiring
        /// gesture becomes a drag of this junction instead of a new wire.
        /// </summary>
        private PlacedComponent _junctionUnderPointer;
        /// <summary>
        /// Wire picked at press time on empty board, so that a tap can split it. A drag pans
        /// instead and ignores it.
        /// </summary>
        private Wire _wireUnderPointer;
        /// <summary>
        /// Segment index for _wireUnderPointer; -1 when none.
        /// </summary>
        private int _wireSegmentUnderPointer = -1;
        /// <summary>
        /// Chain mode: each tap places or joins a node and links it to the previous one.
        /// </summary>
        private bool _wireTool;
        /// <summary>
        /// The last node of the chain. It is only meaningful while _hasChainAnchor is true.
        /// </summary>
        private PinRef _chainAnchor;
        /// <summary>
        /// False until the first tap of a chain, so that tap only sets the anchor and draws no
        /// wire.
        /// </summary>
        private bool _hasChainAnchor;
        /// <summary>
        /// When set, each press rotates the component under it.
        /// </summary>
        private bool _rotateTool;
        /// <summary>
        /// The component whose card the bottom band shows and whose bits the switches edit. It is
        /// set by a tap on a component and cleared by a tap on empty board, by deletion or by a new
        /// level.
        /// </summary>
        private PlacedComponent _selected;
        /// <summary>
        /// The text styles below are created lazily inside OnGUI, because GUI.skin is only
        /// available there.
        /// </summary>
        private GUIStyle _rightAligned;
        private GUIStyle _leftAligned;
        private GUIStyle _centered;
        private GUIStyle _wrapped;
        /// <summary>
        /// Tile under the mouse during the current repaint. OnGUI clears it at each repaint and
        /// PaletteTile sets it again, so it never outlives the hover.
        /// </summary>
        private string _hoverTypeId;
        /// <summary>
        /// Width, 8 for byte-wide entries and 1 otherwise, of the hovered tile.
        /// </summary>
        private int _hoverWidth = 1;
        /// <summary>
        /// Tile pressed by a mouse-down or touch. It stays set until a mouse-up reaches OnGUI, so a
        /// hold can open its card.
        /// </summary>
        private string _pressedTileTypeId;
        private int _pressedTileWidth = 1;
        /// <summary>
        /// Unscaled time of that press; PaletteCardTypeId measures the hold from it.
        /// </summary>
        private float _pressedTileTime;
        /// <summary>
        /// Screen position from the previous frame. Panning and pinch panning move by the
        /// difference from it.
        /// </summary>
        private Vector2 _lastPointerScreen;
        /// <summary>
        /// Screen position where the current press began; used to tell taps from drags.
        /// </summary>
        private Vector2 _pressScreen;
        /// <summary>
        /// Latches once the pointer strays more than TapThresholdPixels from the press point. Only
        /// BeginGesture clears it, so wandering back still counts as a drag.
        /// </summary>
        private bool _movedSincePress;
        /// <summary>
        /// Pointer position in world space, refreshed by HandleSinglePointer every frame a pointer
        /// is read.
        /// </summary>
        private Vector2 _pointerWorld;
        /// <summary>
        /// Finger distance at the previous pinch frame; each frame zooms by the ratio of the new
        /// distance to it.
        /// </summary>
        private float _lastPinchDistance;
        /// <summary>
        /// True from the first frame two touches are down until fewer remain.
        /// </summary>
        private bool _pinching;
        /// <summary>
        /// Type armed for placement; each press places one copy until another tool or Disarm clears
        /// it.
        /// </summary>
        private string _pendingTypeId;
        /// <summary>
        /// Bit width given to each placed copy; at least 1.
        /// </summary>
        private int _placeWidth = 1;
        /// <summary>
        /// Whether a shelf drawer is open; _openShelf says which one.
        /// </summary>
        private bool _shelfOpen;
        private Shelf _openShelf;
        /// <summary>
        /// Drawer rectangle in virtual GUI coordinates, zero width when closed. IsOverUI and
        /// PointerOverTopPanel test it.
        /// </summary>
        private Rect _flyout;
        /// <summary>
        /// Keeps the drawer's scroll offset; ShelfButton resets it when a drawer opens or closes.
        /// </summary>
        private readonly DragScroller _palette = new DragScroller();
        private readonly DragScroller _levels = new DragScroller();
        /// <summary>
        /// Screen rectangles of the three shelf buttons, indexed by (int)Shelf and captured at
        /// repaint, so the drawer can open level with its button.
        /// </summary>
        private readonly Rect[] _shelfButtons = new Rect[3];
        /// <summary>
        /// Counts down in unscaled time from AutosaveDelay.
        /// </summary>
        private float _saveCountdown = AutosaveDelay;
        /// <summary>
        /// Set by ReadPointer on each read. It changes the hint texts and enables the finger offset
        /// for nodes and junction drags.
        /// </summary>
        private bool _pointerIsTouch;
        /// <summary>
        /// Raw screen position of the pointer; NodeWorldUnderPointer offsets it.
        /// </summary>
        private Vector2 _pointerScreen;
        /// <summary>
        /// Buffers reused every frame to avoid allocation: one wire's path, per-wire direction
        /// flags and this frame's value labels.
        /// </summary>
        private readonly List<Vector2> _flowPath = new List<Vector2>();
        private readonly List<bool> _flowReversed = new List<bool>();
        private readonly List<FlowValue> _flowValues = new List<FlowValue>();
        private GUIStyle _flowValueStyle;
        /// <summary>
        /// The report the player closed. VerdictReport hides it by reference, and Verify clears it
        /// so the next report shows.
        /// </summary>
        private LevelReport _dismissedReport;
        private GUIStyle _cardTitle;
        /// <summary>
        /// Open or collapsed state of the bottom band; Verify reopens it when a trace exists.
        /// </summary>
        private bool _bandOpen = true;
        /// <summary>
        /// Side column heights measured at the previous repaint. They stay 0 until first measured,
        /// and during that time the columns draw full height and block nothing in IsOverUI.
        /// </summary>
        private float _leftColumnHeight;
        private float _rightColumnHeight;
        /// <summary>
        /// Whether the top band shows the goal text below the level name.
        /// </summary>
        private bool _topOpen = true;
        private GUIStyle _topTitle;
        private GUIStyle _topText;
        private GUIStyle _tableLabel;
        private GUIStyle _tableCell;
        /// <summary>
        /// Case indexes chosen by TableSample.Of for the level table's columns; -1 marks a gap
        /// drawn as an ellipsis.
        /// </summary>
        private readonly List<int> _columns = new List<int>();
        /// <summary>
        /// Two-step clear: the first press only asks for confirmation.
        /// </summary>
        private bool _confirmClear;
        /// <summary>
        /// Whether the pen colour flyout is open.
        /// </summary>
        private bool _paletteOpen;
        /// <summary>
        /// Pen colour button rectangle in virtual GUI coordinates; the colour flyout opens to its
        /// left.
        /// </summary>
        private Rect _paletteAnchor;
        /// <summary>
        /// Colour flyout rectangle, zero width when closed; used like _flyout for hit tests.
        /// </summary>
        private Rect _paletteBounds;
        private GUIStyle _toolLabel;
        private GUIStyle _tileLabel;
        /// <summary>
        /// Level just solved. While it is non-null, ModalOpen is true and the level-complete screen
        /// covers the board.
        /// </summary>
        private LevelDefinition _completed;
        /// <summary>
        /// True when the solve was the level's first; it selects the heading and whether a manual
        /// page is offered.
        /// </summary>
        private bool _completedIsFirst;
        /// <summary>
        /// Manual page the first solve unlocks, or null.
        /// </summary>
        private ManualPage _completedPage;

        /// <summary>
        /// 17% of the virtual width, clamped. At 1000 virtual pixels this is 170; at 600 the 102
        /// rises to 116; at 1400 the 238 falls to 210.
        /// </summary>
        private float ColumnWidth
        {
            get { return Mathf.Clamp(VirtualWidth * 0.17f, 116f, 210f); }
        }

        /// <summary>
        /// Zero when collapsed. Otherwise the taller of a comfortable height and the height the
        /// level table needs, capped at 46% of the virtual height. With scale 1, height 600 and no
        /// switches, 0.26 × 600 = 156 clamps to 140. A two-row table with 20-pixel rows needs 34 +
        /// 12 + 40 = 86, so 140 stands, under the 276 cap.
        /// </summary>
        private float BandHeight
        {
            get
            {
                if (!_bandOpen) return 0f;
                float scale = TableScale;
                float roomy = ShowsBitSwitches
                    ? Mathf.Clamp(VirtualHeight * 0.36f, 130f * scale, 180f * scale)
                    : Mathf.Clamp(VirtualHeight * 0.26f, 92f * scale, 140f * scale);
                LevelDefinition level = TableLevel;
                float table = level == null ? 0f : 34f * TableScale + 12f + (level.Inputs.Count + level.Outputs.Count) * TableRowHeight;
                return Mathf.Min(Mathf.Max(roomy, table), VirtualHeight * 0.46f);
            }
        }

        /// <summary>
        /// True only when nothing is armed for placement and the selected component is an input
        /// port wider than one bit. It makes the band taller and makes DrawInfoBand draw bit
        /// switches instead of a truth table.
        /// </summary>
        private bool ShowsBitSwitches
        {
            get
            {
                if (_pendingTypeId != null || _selected == null) return false;
                if (View == null || View.Library == null) return false;
                ComponentType type = View.Library.Resolve(_selected.TypeId);
                return type != null && type.IsPrimitive && type.Primitive == PrimitiveKind.InputPort && _selected.Width > 1;
            }
        }

        /// <summary>
        /// Virtual pixels are screen pixels divided by UiScale. OnGUI's matrix scales them back, so
        /// every layout number in this class is in virtual units.
        /// </summary>
        private static float VirtualWidth { get { return Screen.width / ScreenMetrics.UiScale; } }
        private static float VirtualHeight { get { return Screen.height / ScreenMetrics.UiScale; } }
        /// <summary>
        /// 2 mm in screen pixels. A press that moves farther than this counts as a drag rather than
        /// a tap.
        /// </summary>
        private static float TapThresholdPixels { get { return ScreenMetrics.Millimetres(2f); } }

        /// <summary>
        /// Runs in a fixed order: scroller coasting, autosave, then input, then the overlay. The
        /// overlay is rebuilt even when input is blocked, so current marks keep moving under modal
        /// screens and during pinches.
        /// </summary>
        private void Update()
        {
            // The scrollers coast before the null checks, so flicked lists keep sliding even while
            // the view is unset.
            _palette.Coast(Time.unscaledDeltaTime);
            _levels.Coast(Time.unscaledDeltaTime);
            if (View == null || BoardCam == null) return;
            TickAutosave();
            // While a modal screen is open the board takes no pointer input at all.
            if (ModalOpen) { DrawOverlay(); return; }
            // Two fingers take precedence over single-pointer handling for the whole frame.
            if (HandlePinch()) { DrawOverlay(); return; }
            HandleSinglePointer();
            DrawOverlay();
        }

        /// <summary>
        /// Measured in unscaled time, so a zero time scale does not stop saving. With a 3-second
        /// delay, SaveIfDirty is called about every 3 seconds; what it saves depends on the
        /// session's dirty flag.
        /// </summary>
        private void TickAutosave()
        {
            if (Session == null) return;
            _saveCountdown -= Time.unscaledDeltaTime;
            if (_saveCountdown > 0f) return;
            _saveCountdown = AutosaveDelay;
            Session.SaveIfDirty();
        }

        /// <summary>
        /// Pausing, losing focus, quitting and disabling each flush pending edits at once instead
        /// of waiting for the countdown.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (paused && Session != null) Session.SaveIfDirty();
        }

        private void OnApplicationFocus(bool focused)
        {
            if (!focused && Session != null) Session.SaveIfDirty();
        }

        private void OnApplicationQuit()
        {
            if (Session != null) Session.SaveIfDirty();
        }

        private void OnDisable()
        {
            if (Session != null) Session.SaveIfDirty();
        }

        /// <summary>
        /// Draws every panel in virtual pixels. The order decides which panel sits on top and which
        /// input gets disabled; layout sizes measured here are read by Update's hit tests on the
        /// next frame.
        /// </summary>
        private void OnGUI()
        {
            if (View == null) return;
            // Drawn in virtual pixels through an inverse scale, independent of the camera.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * ScreenMetrics.UiScale);
            GUI.contentColor = BoardTheme.UiText;
            float width = VirtualWidth;
            float height = VirtualHeight;
            // Clearing hover at each repaint means a tile counts as hovered only if PaletteTile
            // finds the mouse on it during this repaint.
            if (Event.current.type == EventType.Repaint) _hoverTypeId = null;
            // Releasing anywhere ends a long press on a tile, so the card it opened closes. It ends
            // once the frame is drawn, so the held tile still sees it is inspected and stays unarmed.
            bool released = Event.current.type == EventType.MouseUp;
            // Flow values and the selection outline are drawn first, so they sit under every
            // panel.
            DrawFlowValues();
            DrawSelectionOverlay();
            bool guiWasEnabled = GUI.enabled;
            // A modal disables input to the side columns, but they still repaint normally behind
            // it.
            bool blocked = ModalOpen && Event.current.type != EventType.Repaint;
            // Anything drawn or read this frame on top of the board has to take precedence over it,
            // or a click on the toolbar also lands on whatever is underneath it.
            if (blocked || PointerOverTopPanel()) GUI.enabled = false;
            // The side columns are drawn disabled while the pointer is over a flyout or the bottom
            // band, which overlap them.
            DrawDescriptionColumn(height);
            DrawToolColumn(width, height);
            // The flyouts and bands are the panels that take precedence, so they get input back
            // unless a modal blocks it.
            GUI.enabled = !blocked && guiWasEnabled;
            DrawShelfFlyout(width, height);
            DrawPaletteFlyout(width, height);
            DrawTopBand(width);
            DrawBottomBand(width, height);
            GUI.enabled = guiWasEnabled;
            // The modal screens are drawn last, so they cover everything else.
            if (_showLevelList && Session != null) DrawLevelList(width, height);
            if (_showManual && Session != null) DrawManual(width, height);
            if (_completed != null) DrawLevelComplete(width, height);
            // A mouse-up anywhere ends the tile press after the frame has been drawn.
            if (released) _pressedTileTypeId = null;
        }

        /// <summary>
        /// While anything is drawn on top of the board, it takes the input too: the board must not pan
        /// for a button the player did not mean to press through it.
        /// </summary>
        private bool ModalOpen
        {
            // The level-complete screen counts as modal even without a session; the level list and
            // manual need one.
            get
            {
                if (_completed != null) return true;
                if (Session == null) return false;
                return _showManual || _showLevelList;
            }
        }

        /// <summary>The verification verdict, once something has been tried against this exact level; null otherwise.</summary>
        private LevelReport VerdictReport
        {
            // Returns null without a level, without a report, for a report with an empty trace,
            // and for the report the player dismissed.
            get
            {
                if (Session == null || Session.Current == null) return null;
                LevelReport report = Session.LastReport;
                if (report == null || report.Trace.Count == 0) return null;
                return report == _dismissedReport ? null : report;
            }
        }

        /// <summary>
        /// Arms a component type for placement. Disarm clears every tool first, including an
        /// earlier pending type, before this one is set. A width below 1 becomes 1, and the shelf
        /// drawer closes so the board is free to tap.
        /// </summary>
        public void SelectComponent(string typeId, int width = 1)
        {
            Disarm();
            DropSelection();
            _pendingTypeId = typeId;
            _placeWidth = Mathf.Max(1, width);
            _shelfOpen = false;
        }

        /// <summary>
        /// Turning the tool off goes through StopWireTool, which also tidies orphan junctions.
        /// Turning it on starts with no anchor, so the first tap only places a node.
        /// </summary>
        public void SetWireTool(bool enabled)
        {
            if (!enabled) { StopWireTool(); return; }
            _wireTool = true;
            _hasChainAnchor = false;
            _pendingTypeId = null;
            _deleteMode = false;
            _rotateTool = false;
            _selectTool = false;
            DropSelection();
        }

        /// <summary>
        /// Turning the tool off only clears its flag; turning it on disarms every other tool and
        /// drops the selection.
        /// </summary>
        public void SetRotateTool(bool enabled)
        {
            if (!enabled) { _rotateTool = false; return; }
            Disarm();
            DropSelection();
            _rotateTool = true;
        }

        /// <summary>
        /// Turning delete mode off only clears the flag. The selection is kept when it is turned
        /// on, because a press in delete mode removes the whole selection.
        /// </summary>
        public void SetDeleteMode(bool enabled)
        {
            _deleteMode = enabled;
            if (!_deleteMode) return;
            // Only one tool drives a press at a time; the last one chosen is the one in effect.
            _pendingTypeId = null;
            _rotateTool = false;
            _selectTool = false;
            StopWireTool();
        }

        /// <summary>
        /// Turning the select tool on also stops the wire tool and cancels any route in progress,
        /// so the next press always starts a rubber band.
        /// </summary>
        public void SetSelectTool(bool enabled)
        {
            if (!enabled) { _selectTool = false; return; }
            _pendingTypeId = null;
            _rotateTool = false;
            _deleteMode = false;
            StopWireTool();
            CancelRouting();
            _selectTool = true;
        }

        /// <summary>
        /// Clears the group selection only. _selected and its card are untouched.
        /// </summary>
        private void DropSelection()
        {
            _selection.Clear();
        }

        /// <summary>
        /// Input and output ports get the next free label; every other type is placed with an empty
        /// label.
        /// </summary>
        private void PlacePending(Vector2 world)
        {
            string label = "";
            if (_pendingTypeId == ComponentLibrary.IdOf(PrimitiveKind.InputPort)) label = NextPortLabel("in");
            else if (_pendingTypeId == ComponentLibrary.IdOf(PrimitiveKind.OutputPort)) label = NextPortLabel("out");
            View.Place(_pendingTypeId, world, _placeWidth, label);
        }

        /// <summary>
        /// Tries prefix1, prefix2 and so on, rescanning every component each time, and returns the
        /// first unused one. With in1 and in3 on the board it returns in2. The loop ends because
        /// only a finite number of labels can be taken.
        /// </summary>
        private string NextPortLabel(string prefix)
        {
            int n = 1;
            while (true)
            {
                string candidate = prefix + n;
                bool taken = false;
                foreach (PlacedComponent piece in View.Design.Components)
                {
                    if (piece.Label == candidate) { taken = true; break; }
                }
                if (!taken) return candidate;
                n++;
            }
        }
        /// <summary>
        /// Only junctions merge. Passing the dragged junction's own Id keeps its own pin from being
        /// picked. A false result makes EndGesture fall back to AutoConnectPins.
        /// </summary>
        private bool TryMergeDraggedJunction()
        {
            if (_dragged == null || View.Library == null) return false;
            if (!ComponentLayout.IsJunction(View.Library.Resolve(_dragged.TypeId))) return false;

            PinRef pin;
            Vector2 placed = new Vector2(_dragged.X, _dragged.Y);
            if (!View.TryPickPin(placed, out pin, _dragged.Id)) return false;
            return View.MergeJunctionIntoPin(_dragged, pin);
        }

        /// <summary>Where a new wire goes when released on empty board: on an existing wire, under the finger.</summary>
        private void FinishDraggedWire()
        {
            // Tried in this order: a pin connects directly; a component body drops the wire; a
            // wire segment is split and joined at the release point; empty grid gets a new
            // junction as wide as the source pin. Using NodeWorldUnderPointer makes a touch
            // release match the lifted ghost end.
            Vector2 release = NodeWorldUnderPointer();

            PinRef destination;
            if (View.TryPickPin(release, out destination, -1)) { View.TryConnect(_wireFrom, destination); return; }

            PlacedComponent target = View.PickComponent(release);
            if (target != null) return;

            Wire crossing;
            int at;
            if (View.TryPickWireSegment(release, BoardTheme.PinTouchRadius, out crossing, out at, _wireFrom.ComponentId))
            {
                View.TryConnect(_wireFrom, View.SplitWireAtPosition(crossing, at, release));
                return;
            }

            View.TryConnect(_wireFrom, View.PlaceJunction(release, View.WidthOfPin(_wireFrom)));
        }

        /// <summary>
        /// Runs on every held frame of a non-Idle gesture. Selecting has no case here, because the
        /// rubber band is read from _pointerWorld when it is drawn and when it ends.
        /// </summary>
        private void ContinueGesture(Vector2 screen)
        {
            // Latches once and is never cleared here, so a drag that wanders back still ends as a
            // drag.
            if (Vector2.Distance(screen, _pressScreen) > TapThresholdPixels) _movedSincePress = true;

            switch (_mode)
            {
                case Mode.Panning:
                    BoardCam.PanByScreenDelta(screen - _lastPointerScreen);
                    break;
                case Mode.Wiring:
                    // A press on a junction's pin first waits as wiring; once it moves it becomes
                    // a drag of that junction. A press on any other pin keeps drawing a wire
                    // ghost.
                    if (_movedSincePress && _junctionUnderPointer != null) { _mode = Mode.Dragging; _dragged = _junctionUnderPointer; MoveDragged(); }
                    break;
                case Mode.Dragging:
                    MoveDragged();
                    break;
                case Mode.DraggingWaypoint:
                    // Waypoints follow the finger-offset point, like new wire ends.
                    if (_draggedWire != null) View.MoveWaypoint(_draggedWire, _draggedPointIndex, NodeWorldUnderPointer());
                    break;
                case Mode.DraggingSelection:
                    MoveSelectionToPointer();
                    break;
            }
        }

        /// <summary>
        /// Normalises the two corners so a drag in any direction gives a positive size. From (5, 2)
        /// to (1, 7) this gives x 1, y 2, width 4, height 5.
        /// </summary>
        private Rect SelectionRect()
        {
            float left = Mathf.Min(_selectFrom.x, _pointerWorld.x);
            float bottom = Mathf.Min(_selectFrom.y, _pointerWorld.y);
            return new Rect(left, bottom, Mathf.Abs(_pointerWorld.x - _selectFrom.x), Mathf.Abs(_pointerWorld.y - _selectFrom.y));
        }

        /// <summary>
        /// A component under the point decides alone; waypoints are checked only on bare board.
        /// </summary>
        private bool IsUnderSelection(Vector2 world)
        {
            PlacedComponent component = View.PickComponent(world);
            if (component != null) return _selection.Contains(component);
            Wire wire;
            int joint;
            return View.TryPickWaypoint(world, BoardTheme.PinTouchRadius, out wire, out joint) && _selection.Contains(wire, joint);
        }

        /// <summary>
        /// Moves the group in whole grid steps from the last anchor. With the anchor at (3, 4) and
        /// the pointer snapping to (5, 4), dx is 2 and dy is 0, and the anchor becomes (5, 4).
        /// Motion inside one cell does nothing.
        /// </summary>
        private void MoveSelectionToPointer()
        {
            GridPoint now = CircuitView.Snap(_pointerWorld);
            int dx = now.X - _selectionAnchor.X;
            int dy = now.Y - _selectionAnchor.Y;
            if (dx == 0 && dy == 0) return;
            View.MoveSelection(_selection, dx, dy);
            _selectionAnchor = now;
        }

        /// <summary>What a release turns into, depending on what the drag took and what was picked at the start.</summary>
        private void EndGesture()
        {
            // The branches are tested in this order. Tools take the release before pin, waypoint
            // and component gestures, and a press under the wire or routing tool was recorded as
            // Panning. Every branch ends with the shared reset below.
            if (_mode == Mode.Selecting)
            {
                // A tap with the select tool clears the selection; a drag selects what lies inside
                // the band.
                if (_movedSincePress) View.SelectInside(SelectionRect(), _selection);
                else DropSelection();
            }
            else if (_mode == Mode.DraggingSelection)
            {
                // The session is marked dirty once when a moved group is released.
                if (_movedSincePress && Session != null) Session.MarkDirty();
            }
            else if (_wireTool)
            {
                // With the chain tool a drag has only panned; only a tap extends the chain.
                if (!_movedSincePress) ExtendWireChain();
            }
            else if (_routing)
            {
                // While routing, a drag pans and a tap adds a bend or ends the route.
                if (!_movedSincePress) ResolveRoutingTap();
            }
            else if (_mode == Mode.Wiring)
            {
                // A tap on a pin starts routing from it with no bends; a drag ends as a dropped
                // wire.
                if (!_movedSincePress) { _routing = true; _routeFrom = _wireFrom; _routePoints.Clear(); }
                else FinishDraggedWire();
            }
            else if (_mode == Mode.DraggingWaypoint)
            {
                // A tap on a waypoint splits its wire there and starts routing from the new node;
                // a drag has already moved the waypoint.
                if (!_movedSincePress && _draggedWire != null) { _routeFrom = View.SplitWireAtWaypoint(_draggedWire, _draggedPointIndex); _routing = true; _routePoints.Clear(); }
            }
            else if (_mode == Mode.Dragging)
            {
                // A tap on a component selects it for the card and flips it if it is an input
                // port. After a drag, a junction tries to merge into a pin; otherwise the view
                // auto-connects the moved component's pins.
                if (!_movedSincePress) { _selected = _dragged; ToggleLever(_dragged); }
                else if (_dragged != null && !TryMergeDraggedJunction()) View.AutoConnectPins(_dragged);
            }
            else if (_mode == Mode.Panning && !_movedSincePress)
            {
                // A tap on bare wire splits it at the tap point; a tap on empty board clears the
                // card.
                if (_wireUnderPointer != null) View.SplitWireAtPosition(_wireUnderPointer, _wireSegmentUnderPointer, _pointerWorld);
                else _selected = null;
            }

            // Resets every per-gesture field, so a stale drag target cannot leak into the next
            // press.
            _mode = Mode.Idle;
            _dragged = null;
            _draggedWire = null;
            _draggedPointIndex = -1;
            _junctionUnderPointer = null;
            _wireUnderPointer = null;
            _wireSegmentUnderPointer = -1;
        }

        /// <summary>true when the screen point lands in either sidebar; game gestures never start there.</summary>
        private bool IsOverUI(Vector2 screen)
        {
            // Works in Input System screen coordinates, where y grows upward. The column and band
            // sizes are stored in virtual pixels, so each is multiplied by UiScale first. The open
            // level list blocks everything; the manual is already blocked through ModalOpen.
            if (_showLevelList) return true;
            float uiScale = ScreenMetrics.UiScale;
            float columnWidth = ColumnWidth * uiScale;
            // The left column hangs from the top of the screen. Until the first repaint measures
            // it, its height is 0 and it blocks nothing.
            if (screen.x < columnWidth && screen.y > Screen.height - _leftColumnHeight * uiScale) return true;
            if (screen.x > Screen.width - columnWidth && screen.y > Screen.height - _rightColumnHeight * uiScale) return true;
            // The top band runs across the screen here, not only between the columns.
            if (screen.y > Screen.height - TopBandHeight * uiScale) return true;

            if (_flyout.width > 0f || _paletteBounds.width > 0f)
            {
                // The flyout rectangles are stored in GUI coordinates, so the point is flipped and
                // unscaled before testing them.
                Vector2 guiPoint = new Vector2(screen.x / uiScale, (Screen.height - screen.y) / uiScale);
                if (_flyout.Contains(guiPoint)) return true;
                if (_paletteBounds.Contains(guiPoint)) return true;
            }
            // With nothing to show, DrawBottomBand draws neither the band nor its toggle.
            if (TableLevel == null && InspectedTypeId == null) return false;
            // The bottom band starts at the bottom of the screen, so it covers small y values
            // here.
            if (screen.y < BandHeight * uiScale) return true;
            // The collapsed band toggle sits 4 pixels in from the bottom-left corner; the test
            // covers BandToggleSide + 8 on each side.
            return screen.y < (BandToggleSide + 8f) * uiScale && screen.x < (BandToggleSide + 8f) * uiScale;
        }

        /// <summary>
        /// Returns whether anything was armed. CancelOrDelete uses that result, so a right click
        /// first disarms and only deletes when nothing was armed.
        /// </summary>
        public bool Disarm()
        {
            if (!_routing && !_wireTool && !_rotateTool && _pendingTypeId == null && !_deleteMode && !_selectTool) return false;
            CancelRouting();
            StopWireTool();
            _pendingTypeId = null;
            _deleteMode = false;
            _rotateTool = false;
            _selectTool = false;
            return true;
        }

        /// <summary>
        /// True when no tool or route is active; it must test the same flags that Disarm clears.
        /// </summary>
        private bool IsIdle
        {
            get { return !_routing && !_wireTool && !_rotateTool && _pendingTypeId == null && !_deleteMode && !_selectTool; }
        }

        /// <summary>
        /// Priority: the palette card being hovered or long-pressed, then the armed type, then the
        /// selected component.
        /// </summary>
        private string InspectedTypeId
        {
            get
            {
                if (PaletteCardTypeId != null) return PaletteCardTypeId;
                if (_pendingTypeId != null) return _pendingTypeId;
                if (_selected == null) return null;
                return _selected.TypeId;
            }
        }

        /// <summary>
        /// Must follow the same priority as InspectedTypeId, so the card's pins match the type it
        /// names.
        /// </summary>
        private int InspectedWidth
        {
            get
            {
                if (PaletteCardTypeId != null) return _hoverTypeId != null ? _hoverWidth : _pressedTileWidth;
                if (_pendingTypeId != null) return _placeWidth;
                if (_selected == null) return 1;
                return _selected.Width;
            }
        }

        /// <summary>
        /// Hover wins over a long press. A press at 10.0 s shows nothing at 10.3 s and shows the
        /// card from 10.45 s on.
        /// </summary>
        private string PaletteCardTypeId
        {
            get
            {
                if (_hoverTypeId != null) return _hoverTypeId;
                if (_pressedTileTypeId == null || !(Time.unscaledTime - _pressedTileTime >= LongPressDelay)) return null;
                return _pressedTileTypeId;
            }
        }

        /// <summary>
        /// The wire colour the pen would give at this width, with the placement ghost's
        /// transparency.
        /// </summary>
        private Color GhostColor(int width)
        {
            Color mesh = WireColors.ForMesh(View.PenColorIndex, width);
            return new Color(mesh.r, mesh.g, mesh.b, BoardTheme.Ghost.a);
        }

        /// <summary>
        /// The pointer snapped to the grid and turned back into world space.
        /// </summary>
        private Vector2 SnappedPointerWorld
        {
            get { return CircuitView.ToWorld(CircuitView.Snap(_pointerWorld)); }
        }

        /// <summary>
        /// A pin on a component always counts as aimed at. A junction's pin counts only if the
        /// snapped pointer lands within ConnectTolerance of the junction. With the junction at (4,
        /// 6), a pointer snapped to (4, 6) gives 0 and is aimed; (5, 6) gives 1, which exceeds
        /// 0.25, so the tap adds a bend instead.
        /// </summary>
        private bool IsAimedAt(PinRef pin)
        {
            PlacedComponent node = View.JunctionAt(pin);
            if (node == null) return true;
            return (new Vector2(node.X, node.Y) - SnappedPointerWorld).sqrMagnitude <= ConnectTolerance * ConnectTolerance;
        }

        /// <summary>
        /// Priority: a pin ends the route; a waypoint of an existing wire splits that wire and ends
        /// the route there; anything else adds a bend.
        /// </summary>
        private void ResolveRoutingTap()
        {
            PinRef destination;
            if (View.TryPickPin(_pointerWorld, out destination) && IsAimedAt(destination))
            {
                // Tapping the start pin again ends routing without creating a wire.
                if (!destination.Equals(_routeFrom)) View.TryConnect(_routeFrom, destination, _routePoints);
                CancelRouting();
                return;
            }
            Wire waypointWire;
            int joint;
            if (View.TryPickWaypoint(SnappedPointerWorld, ConnectTolerance, out waypointWire, out joint))
            {
                PinRef node = View.SplitWireAtWaypoint(waypointWire, joint);
                View.TryConnect(_routeFrom, node, _routePoints);
                CancelRouting();
                return;
            }

            // No tolerance: a tap lands anywhere from the middle, and the pointer itself is where the point belongs.
            _routePoints.Add(CircuitView.Snap(_pointerWorld));
        }

        private void CancelRouting()
        {
            // Leaves _routeFrom as it is; it is only read while _routing is true.
            _routing = false;
            _routePoints.Clear();
        }

        /// <summary>
        /// Lands or hops. A component under the tap is left alone: wires meet the end that sits where
        /// the wire is dropped, and jumping over the middle of a component would only join them to it.
        /// </summary>
        private void ExtendWireChain()
        {
            // Landing order: an aimed pin; otherwise a wire segment near the snapped point, which
            // is split; otherwise a new junction, unless the tap falls on a component body.
            PinRef landing;
            if (!View.TryPickPin(_pointerWorld, out landing) || !IsAimedAt(landing))
            {
                Wire beneath;
                int at;
                if (View.TryPickWireSegment(SnappedPointerWorld, ConnectTolerance, out beneath, out at, -1))
                {
                    landing = View.SplitWireAtPosition(beneath, at, SnappedPointerWorld);
                }
                else
                {
                    if (View.PickComponent(_pointerWorld) != null) return;

                    // Each tap inherits the width of the anchor so the following hop matches the run it extends.
                    int chainWidth = _hasChainAnchor ? View.WidthOfPin(_chainAnchor) : 1;
                    landing = View.PlaceJunction(_pointerWorld, chainWidth);
                }
            }

            // The first tap only records the anchor, and tapping the anchor again makes no
            // self-loop. Every landing becomes the next anchor.
            if (_hasChainAnchor && !landing.Equals(_chainAnchor)) View.TryConnect(_chainAnchor, landing);
            _chainAnchor = landing;
            _hasChainAnchor = true;
        }

        /// <summary>
        /// Calls RemoveOrphanJunctions on the view, so View must be set. SetDeleteMode,
        /// SetSelectTool, SetWireTool and Disarm all reach this method.
        /// </summary>
        private void StopWireTool()
        {
            _wireTool = false;
            _hasChainAnchor = false;
            View.RemoveOrphanJunctions();
        }
        /// <summary>
        /// The right-click action: it disarms when anything is armed, and otherwise deletes under
        /// the pointer.
        /// </summary>
        private void CancelOrDelete()
        {
            if (Disarm()) return;
            DeleteUnder(_pointerWorld);
        }

        /// <summary>
        /// Only input ports flip, between 0 and all ones at their width. At width 4, a value of 5
        /// becomes 0 and a value of 0 becomes 15.
        /// </summary>
        private void ToggleLever(PlacedComponent placed)
        {
            if (placed == null) return;
            ComponentType type = View.Library.Resolve(placed.TypeId);
            if (type == null || !type.IsPrimitive || type.Primitive != PrimitiveKind.InputPort) return;

            ulong ones = Signal.Mask(placed.Width);
            View.SetLever(placed, placed.Value != 0UL ? 0UL : ones);
        }
        /// <summary>
        /// For the orthographic camera, world units per screen pixel are 2 × orthographicSize /
        /// Screen.height. With size 10 on a 1000-pixel screen that is 0.02, so if 4 mm is 25 pixels
        /// the radius is 0.5 world units, raised to PinTouchRadius if that is larger.
        /// </summary>
        private float WireTouchRadius
        {
            get
            {
                if (BoardCam == null || BoardCam.Cam == null) return BoardTheme.PinTouchRadius;
                float worldPerPixel = BoardCam.Cam.orthographicSize * 2f / Screen.height;
                return Mathf.Max(ScreenMetrics.Millimetres(WireTouchMillimetres) * worldPerPixel, BoardTheme.PinTouchRadius);
            }
        }

        /// <summary>
        /// Tried in order: a waypoint near the point, then a component, then a wire within the
        /// touch radius. If Remove refuses the component, the wire test still runs. The card is
        /// cleared either way.
        /// </summary>
        private void DeleteUnder(Vector2 world)
        {
            _selected = null;
            Wire waypointWire;
            int joint;
            if (View.TryPickWaypoint(world, BoardTheme.PinTouchRadius, out waypointWire, out joint)) { View.RemoveWaypoint(waypointWire, joint); return; }

            PlacedComponent component = View.PickComponent(world);
            if (component != null && View.Remove(component)) return;

            Wire wire = View.PickWire(world, WireTouchRadius);
            if (wire != null) View.Remove(wire);
        }

        /// <summary>
        /// For each wire, the signal is read from end A, or from B if A has none. A zero signal
        /// draws nothing. Multi-bit wires also get one value label. Orient fills _flowReversed with
        /// one flag per wire index, so its entries line up with Wires.
        /// </summary>
        private void DrawCurrent()
        {
            if (!ShowCurrentFlow || View.Design == null) return;
            float travelled = Time.unscaledTime * FlowSpeed;
            WireFlow.Orient(View.Design, _flowReversed);
            List<Wire> wires = View.Design.Wires;
            for (int i = 0; i < wires.Count; i++)
            {
                Wire wire = wires[i];
                ulong value;
                if (View.TryGetSignal(wire.A, out value) || View.TryGetSignal(wire.B, out value))
                {
                    if (value != 0UL && BuildFlowPath(wire, _flowReversed[i]))
                    {
                        DrawFlowMarks(travelled);
                        if (View.WidthOfPin(wire.A) > 1) RecordFlowValue(travelled, value);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the polyline from pin to pin through the waypoints, walking backward when the
        /// flow runs from B to A. Returns false when either pin has no world position.
        /// </summary>
        private bool BuildFlowPath(Wire wire, bool reversed)
        {
            Vector2 from, to;
            if (!View.TryPinWorld(wire.A, out from) || !View.TryPinWorld(wire.B, out to)) return false;
            _flowPath.Clear();
            _flowPath.Add(reversed ? to : from);
            for (int i = 0; i < wire.Points.Count; i++)
            {
                int index = reversed ? wire.Points.Count - 1 - i : i;
                _flowPath.Add(CircuitView.ToWorld(wire.Points[index]));
            }
            _flowPath.Add(reversed ? from : to);
            return true;
        }

        /// <summary>
        /// The offset starts in [-FlowSpacing, 0) and is carried across bends, so the spacing
        /// continues around corners. With spacing 3.2 and travelled 10, the offset is -2.8. A
        /// 5-long segment gets marks at 0.4 and 3.6, and the carry of -1.4 puts the next mark 1.8
        /// into the following segment, 3.2 after the one at 3.6.
        /// </summary>
        private void DrawFlowMarks(float travelled)
        {
            float offset = Mathf.Repeat(travelled, FlowSpacing) - FlowSpacing;
            for (int i = 0; i < _flowPath.Count - 1; i++)
            {
                Vector2 from = _flowPath[i];
                Vector2 to = _flowPath[i + 1];
                float length = Vector2.Distance(from, to);
                if (length < 0.001f) continue;
                for (float at = offset; at < length; at += FlowSpacing)
                {
                    if (at < 0f) continue;
                    View.OverlayBuilder.AddDisc(Vector2.Lerp(from, to, at / length), 0.34f, BoardTheme.CurrentMark, 10);
                }
                offset = Mathf.Repeat(offset - length, FlowSpacing) - FlowSpacing;
            }
        }

        /// <summary>
        /// Places one label at travelled modulo the path length. With a total of 10 and travelled
        /// 23, remaining is 3; a first segment of 2 leaves 1, so the label sits 1 unit into the
        /// second segment. Zero-length paths get no label.
        /// </summary>
        private void RecordFlowValue(float travelled, ulong value)
        {
            float total = 0f;
            for (int i = 0; i < _flowPath.Count - 1; i++) total += Vector2.Distance(_flowPath[i], _flowPath[i + 1]);
            if (total < 0.001f) return;

            float remaining = Mathf.Repeat(travelled, total);
            for (int i = 0; i < _flowPath.Count - 1; i++)
            {
                Vector2 from = _flowPath[i];
                Vector2 to = _flowPath[i + 1];
                float length = Vector2.Distance(from, to);
                if (length < 0.001f) continue;
                if (remaining > length) { remaining -= length; continue; }
                _flowValues.Add(new FlowValue { Where = Vector2.Lerp(from, to, remaining / length), Value = value });
                return;
            }
        }

        /// <summary>
        /// Repaint only, because the labels are display and take no input. Boxes entirely off
        /// screen are skipped.
        /// </summary>
        private void DrawFlowValues()
        {
            if (!ShowCurrentFlow || _flowValues.Count == 0) return;
            if (Event.current.type != EventType.Repaint) return;
            if (BoardCam == null || BoardCam.Cam == null) return;
            Color saved = GUI.contentColor;
            GUI.contentColor = BoardTheme.UiText;
            foreach (FlowValue flow in _flowValues)
            {
                Vector2 at = WorldToGui(flow.Where);
                var content = new GUIContent(flow.Value.ToString());
                Vector2 size = FlowValueStyle.CalcSize(content);
                var box = new Rect(at.x - size.x * 0.5f - 4f, at.y - size.y * 0.5f - 1f, size.x + 8f, size.y + 2f);
                if (box.xMax < 0f || box.yMax < 0f || box.x > VirtualWidth || box.y > VirtualHeight) continue;
                FillRect(box, BoardTheme.InfoBand);
                GUI.Label(box, content, FlowValueStyle);
            }
            GUI.contentColor = saved;
        }

        /// <summary>
        /// The font size is recomputed on every access, so changes to TableScale apply at once; the
        /// same holds for the other style getters.
        /// </summary>
        private GUIStyle FlowValueStyle
        {
            get
            {
                if (_flowValueStyle == null)
                {
                    _flowValueStyle = new GUIStyle(GUI.skin.label);
                    _flowValueStyle.alignment = TextAnchor.MiddleCenter;
                }
                _flowValueStyle.fontSize = Mathf.RoundToInt(12f * TableScale);
                return _flowValueStyle;
            }
        }

        /// <summary>
        /// Bracketed by BeginOverlay and EndOverlay on the view. Clearing _flowValues here means
        /// OnGUI shows only the labels recorded in this build. Only one wire ghost is drawn: the
        /// chain, the route, or a dragged wire, in that order.
        /// </summary>
        private void DrawOverlay()
        {
            View.BeginOverlay();
            _flowValues.Clear();
            DrawGhost();
            DrawCurrent();
            if (_wireTool)
            {
                // The chain ghost shows the next node at the snapped cursor and, once an anchor
                // exists, a line to it in the anchor's width.
                Vector2 cursor = CircuitView.ToWorld(CircuitView.Snap(_pointerWorld));
                Color ghost = GhostColor(_hasChainAnchor ? View.WidthOfPin(_chainAnchor) : 1);
                View.OverlayBuilder.AddDisc(cursor, BoardTheme.JunctionRadius, ghost, 18);
                Vector2 anchor;
                if (_hasChainAnchor && View.TryPinWorld(_chainAnchor, out anchor)) View.OverlayBuilder.AddCappedLine(anchor, cursor, BoardTheme.WireWidth, ghost);
            }
            else if (_routing)
            {
                // The route ghost joins the start pin, every bend and the snapped cursor.
                Vector2 previous;
                if (View.TryPinWorld(_routeFrom, out previous))
                {
                    Color ghost = GhostColor(View.WidthOfPin(_routeFrom));
                    for (int i = 0; i < _routePoints.Count; i++)
                    {
                        Vector2 point = CircuitView.ToWorld(_routePoints[i]);
                        View.OverlayBuilder.AddCappedLine(previous, point, BoardTheme.WireWidth, ghost);
                        View.OverlayBuilder.AddDisc(point, BoardTheme.WaypointRadius, ghost, 14);
                        previous = point;
                    }
                    Vector2 cursor = CircuitView.ToWorld(CircuitView.Snap(_pointerWorld));
                    View.OverlayBuilder.AddCappedLine(previous, cursor, BoardTheme.WireWidth, ghost);
                    View.OverlayBuilder.AddDisc(cursor, BoardTheme.WaypointRadius, ghost, 14);
                }
            }
            else
            {
                Vector2 start;
                // The dragged-wire ghost appears only after the press has moved. Its end snaps
                // onto a target pin other than its own source, and otherwise to the grid with a
                // junction disc.
                if (_mode == Mode.Wiring && _movedSincePress && View.TryPinWorld(_wireFrom, out start))
                {
                    Vector2 aim = NodeWorldUnderPointer();
                    Color ghost = GhostColor(View.WidthOfPin(_wireFrom));
                    Vector2 end = CircuitView.ToWorld(CircuitView.Snap(aim));
                    bool onPin = false;
                    PinRef target;
                    Vector2 pinWorld;
                    if (View.TryPickPin(aim, out target, -1) && !target.Equals(_wireFrom) && View.TryPinWorld(target, out pinWorld))
                    {
                        end = pinWorld;
                        onPin = true;
                    }
                    View.OverlayBuilder.AddCappedLine(start, end, BoardTheme.WireWidth, ghost);
                    if (!onPin) View.OverlayBuilder.AddDisc(end, BoardTheme.JunctionRadius, ghost, 18);
                }
            }
            View.EndOverlay();
        }

        /// <summary>
        /// Draws GUI outlines on repaint: the rubber band while Selecting, then each selected
        /// component body and a 1.64-unit square around each selected waypoint.
        /// </summary>
        private void DrawSelectionOverlay()
        {
            if (Event.current.type != EventType.Repaint || BoardCam == null || BoardCam.Cam == null) return;
            if (_mode == Mode.Selecting) Outline(GuiRectOf(SelectionRect()), BoardTheme.SignalOn, 2f);
            foreach (PlacedComponent placed in _selection.Components)
            {
                ComponentType type = View.Library.Resolve(placed.TypeId);
                Outline(GuiRectOf(ComponentLayout.Body(type, placed)), BoardTheme.SignalOn, 2f);
            }
            foreach (WaypointRef waypoint in _selection.Waypoints)
            {
                Vector2 at = CircuitView.ToWorld(waypoint.Wire.Points[waypoint.Index]);
                float half = 0.82f;
                Outline(GuiRectOf(new Rect(at.x - half, at.y - half, half * 2f, half * 2f)), BoardTheme.SignalOn, 2f);
            }
        }

        /// <summary>
        /// Only with a mouse present, since a touch screen has no hover position before the tap
        /// that places the part.
        /// </summary>
        private void DrawGhost()
        {
            if (_pendingTypeId == null || !HasMouse) return;
            if (View == null || View.Library == null) return;
            View.AddGhost(View.Preview(_pendingTypeId, _pointerWorld, _placeWidth), BoardTheme.Ghost.a);
        }

        /// <summary>
        /// The world-to-GUI mapping flips y, so the converted corners are re-ordered into a
        /// positive rectangle.
        /// </summary>
        private Rect GuiRectOf(Rect world)
        {
            Vector2 min = WorldToGui(new Vector2(world.xMin, world.yMin));
            Vector2 max = WorldToGui(new Vector2(world.xMax, world.yMax));
            return new Rect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Abs(max.x - min.x), Mathf.Abs(max.y - min.y));
        }

        /// <summary>
        /// Goes through the camera's screen point, then flips y and divides by UiScale into virtual
        /// GUI pixels.
        /// </summary>
        private Vector2 WorldToGui(Vector2 world)
        {
            Vector3 screen = BoardCam.Cam.WorldToScreenPoint(new Vector3(world.x, world.y, 0f));
            return new Vector2(screen.x / ScreenMetrics.UiScale, (Screen.height - screen.y) / ScreenMetrics.UiScale);
        }

        private void Outline(Rect rect, Color color, float thickness)
        {
            FrameRect(rect, color, thickness);
        }

        /// <summary>
        /// Uses GUI coordinates from the event. Repaint always returns false, so the side columns
        /// still look enabled; only input events over a flyout or the bottom band get disabled. It
        /// mirrors the lower half of IsOverUI.
        /// </summary>
        private bool PointerOverTopPanel()
        {
            if (Event.current.type == EventType.Repaint) return false;
            Vector2 mouse = Event.current.mousePosition;
            if (_flyout.width > 0f && _flyout.Contains(mouse)) return true;
            if (_paletteBounds.width > 0f && _paletteBounds.Contains(mouse)) return true;
            if (TableLevel == null && InspectedTypeId == null) return false;
            float bandHeight = BandHeight;
            if (bandHeight > 0f && mouse.y > VirtualHeight - bandHeight) return true;
            return mouse.y > VirtualHeight - BandToggleSide - 8f && mouse.x < BandToggleSide + 8f;
        }

        /// <summary>
        /// In the sandbox the clock is always offered; in a level, only for sequential ones.
        /// </summary>
        private bool ShowsClock
        {
            get
            {
                if (Session == null) return false;
                if (Session.Current == null) return true;   // sandbox: anything goes
                return Session.Current.Sequential;
            }
        }

        /// <summary>
        /// Uses the height measured at the last repaint, or the full height before any measurement.
        /// </summary>
        private void DrawDescriptionColumn(float height)
        {
            float columnHeight = _leftColumnHeight > 0f ? _leftColumnHeight : height;
            var column = new Rect(0f, 0f, ColumnWidth, Mathf.Min(columnHeight, height));
            FillRect(column, BoardTheme.Panel);
            GUILayout.BeginArea(Padded(column));
            GUILayout.BeginVertical();
            if (Session != null)
            {
                GUILayout.BeginHorizontal();
                // Passing false as the state makes ToolButton act as a plain button. The two
                // toggles below compare the returned state with the current one to detect a press.
                if (ToolButton(ToolIcon.Check, "Vérifier", false)) Verify();
                if (ToolButton(ToolIcon.Levels, "Niveaux", _showLevelList) != _showLevelList) _showLevelList = !_showLevelList;
                // The manual button appears only once at least one page is unlocked.
                if (Manual.Unlocked(Session.Progress).Count > 0 && ToolButton(ToolIcon.Book, "Manuel", _showManual) != _showManual) _showManual = !_showManual;
                GUILayout.EndHorizontal();
            }
            DrawClearButton();
            DrawClockButtons();
            if (Session != null && Session.LastReport != null)
            {
                GUILayout.Space(10f);
                Color saved = GUI.color;
                GUI.color = Session.LastReport.Passed ? new Color(0.55f, 1f, 0.62f) : new Color(1f, 0.62f, 0.55f);
                GUILayout.Label(Session.LastReport.Summary());
                GUI.color = saved;
            }
            GUILayout.Space(10f);
            GUILayout.Label(StatusText());
            GUILayout.EndVertical();
            // The height is measured on repaint for the next frame's column size and for IsOverUI.
            if (Event.current.type == EventType.Repaint) _leftColumnHeight = GUILayoutUtility.GetLastRect().height + ColumnPadding;
            GUILayout.EndArea();
        }

        /// <summary>
        /// The first press only asks; yes clears and marks the session dirty when the view reports
        /// a change, and no just closes the question.
        /// </summary>
        private void DrawClearButton()
        {
            if (View == null) return;
            GUILayout.Space(10f);
            if (!_confirmClear)
            {
                if (ToolButton(ToolIcon.Eraser, "Effacer tout", false)) _confirmClear = true;
                return;
            }
            GUILayout.Label("Effacer tout le circuit ?");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Oui", GUILayout.Height(TouchHeight)))
            {
                if (View.Clear() && Session != null) Session.MarkDirty();
                _confirmClear = false;
            }
            if (GUILayout.Button("Non", GUILayout.Height(TouchHeight))) _confirmClear = false;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Tick and Reset are handed straight to the view; they appear only when ShowsClock allows.
        /// </summary>
        private void DrawClockButtons()
        {
            if (!ShowsClock) return;
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Tic", GUILayout.Height(TouchHeight))) View.Tick();
            if (GUILayout.Button("Reset", GUILayout.Height(TouchHeight))) View.ResetSimulation();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Laid out like the description column, against the right edge.
        /// </summary>
        private void DrawToolColumn(float width, float height)
        {
            float columnWidth = ColumnWidth;
            float columnHeight = _rightColumnHeight > 0f ? _rightColumnHeight : height;
            var column = new Rect(width - columnWidth, 0f, columnWidth, Mathf.Min(columnHeight, height));
            FillRect(column, BoardTheme.Panel);
            var inner = Padded(column);
            GUILayout.BeginArea(inner);
            GUILayout.BeginVertical();
            DrawToolGrid(inner);
            if (_routing && GUILayout.Button("Annuler le câble", GUILayout.Height(TouchHeight))) CancelRouting();
            GUILayout.Space(10f);
            // The entries are built once per draw and shared by the three shelf buttons, each of
            // which hides itself when its shelf is empty.
            var entries = PaletteEntries();
            ShelfButton("1 bit", Shelf.OneBit, entries, inner);
            ShelfButton("8 bits", Shelf.EightBits, entries, inner);
            ShelfButton("Perso", Shelf.Workshop, entries, inner);
            GUILayout.EndVertical();
            if (Event.current.type == EventType.Repaint) _rightColumnHeight = GUILayoutUtility.GetLastRect().height + ColumnPadding;
            GUILayout.EndArea();
        }

        private void DrawToolGrid(Rect area)
        {
            GUILayout.Label(ActiveToolName(), ToolLabel);
            GUILayout.BeginHorizontal();
            // The cursor button shows as active while idle. Pressing it then changes nothing;
            // pressing it while a tool is armed disarms.
            if (ToolButton(ToolIcon.Cursor, "Curseur", IsIdle) && !IsIdle) Disarm();
            // Each tool button toggles its own Set method, which clears the conflicting tools.
            if (ToolButton(ToolIcon.Cable, "Câble", _wireTool) != _wireTool) SetWireTool(!_wireTool);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (ToolButton(ToolIcon.Rotate, "Rotation", _rotateTool) != _rotateTool) SetRotateTool(!_rotateTool);
            if (ToolButton(ToolIcon.Delete, "Supprimer", _deleteMode) != _deleteMode) SetDeleteMode(!_deleteMode);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            DrawPenColorButton(area);
            if (ToolButton(ToolIcon.Select, "Sélection", _selectTool) != _selectTool) SetSelectTool(!_selectTool);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// GUILayout rectangles are relative to the area, so the area origin is added to store the
        /// anchor in virtual GUI coordinates.
        /// </summary>
        private void DrawPenColorButton(Rect area)
        {
            int index = View != null ? View.PenColorIndex : 0;
            var content = new GUIContent(GUIContent.none) { tooltip = "Couleur du câble — " + WireColors.NameOf(index) };
            Rect button = GUILayoutUtility.GetRect(content, GUI.skin.button, GUILayout.Height(TouchHeight), GUILayout.ExpandWidth(true));
            if (GUI.Button(button, content)) _paletteOpen = !_paletteOpen;
            DrawColorRing(button, View != null ? View.PenColorIndex : 0);
            if (Event.current.type == EventType.Repaint) _paletteAnchor = new Rect(area.x + button.x, area.y + button.y, button.width, button.height);
        }

        /// <summary>
        /// A ring made of two discs: the colour, then a hole in the panel colour. The automatic
        /// choice uses its 8-bit colour outside and its 1-bit colour inside, with a slightly larger
        /// hole. Buttons too small for a side above 4 get no ring.
        /// </summary>
        private void DrawColorRing(Rect at, int index)
        {
            float side = Mathf.Min(at.width, at.height) - 12f;
            if (side <= 4f) return;
            var ring = new Rect(at.center.x - side * 0.5f, at.center.y - side * 0.5f, side, side);
            bool automatic = WireColors.IsAutomatic(index);
            FillDisc(ring, automatic ? WireColors.Automatique(8) : WireColors.Of(index, 1));
            float hole = side * (automatic ? 0.46f : 0.42f);
            FillDisc(new Rect(ring.center.x - hole * 0.5f, ring.center.y - hole * 0.5f, hole, hole), automatic ? WireColors.Automatique(1) : BoardTheme.Panel);
        }

        /// <summary>
        /// Approximates a disc by three overlapping rectangles, each rounded by FillRect. For a
        /// 40-wide box, the cut is 8.8 and the corner inset is about 5.46.
        /// </summary>
        private static void FillDisc(Rect box, Color color)
        {
            float cut = box.width * 0.22f;
            FillRect(new Rect(box.x, box.y + cut, box.width, box.height - cut * 2f), color);
            FillRect(new Rect(box.x + cut, box.y, box.width - cut * 2f, box.height), color);
            float corner = cut * 0.62f;
            FillRect(new Rect(box.x + corner, box.y + corner, box.width - corner * 2f, box.height - corner * 2f), color);
        }

        /// <summary>
        /// Slot 0 shows the current colour and the entries of PaletteOrder fill the next slots,
        /// three per row: 11 entries plus 1 make 4 rows, 200 pixels tall with padding. The panel
        /// opens left of the colour button and is kept on screen vertically.
        /// </summary>
        private void DrawPaletteFlyout(float width, float height)
        {
            if (!_paletteOpen || View == null)
            {
                _paletteBounds = new Rect(0f, 0f, 0f, 0f);
                return;
            }
            int rows = Mathf.CeilToInt((PaletteOrder.Length + 1) / 3f);
            float flyoutWidth = 154f;
            float flyoutHeight = rows * 46f + ColumnPadding;
            float top = Mathf.Clamp(_paletteAnchor.y - flyoutHeight * 0.25f, 8f, Mathf.Max(8f, height - flyoutHeight - 8f));
            float left = Mathf.Max(8f, _paletteAnchor.x - flyoutWidth - 4f);
            var panel = new Rect(left, top, flyoutWidth, flyoutHeight);
            FillRect(panel, BoardTheme.Panel);
            _paletteBounds = panel;
            DrawColorRing(new Rect(panel.x + 8f, panel.y + 8f, 46f, 46f), View.PenColorIndex);
            for (int i = 0; i < PaletteOrder.Length; i++)
            {
                int slot = i + 1;
                int colorIndex = PaletteOrder[i];
                var cell = new Rect(panel.x + 8f + slot % 3 * 46f, panel.y + 8f + slot / 3 * 46f, 46f, 46f);
                if (colorIndex == View.PenColorIndex) Outline(cell, BoardTheme.SignalOn, 2f);
                if (GUI.Button(cell, new GUIContent(GUIContent.none) { tooltip = WireColors.NameOf(colorIndex) }))
                {
                    View.PenColorIndex = colorIndex;
                    _paletteOpen = false;
                }
                DrawColorRing(cell, colorIndex);
            }
        }

        /// <summary>
        /// Priority follows which flag the press handling checks first; the delete label also
        /// counts the selection that delete mode would remove.
        /// </summary>
        private string ActiveToolName()
        {
            if (_selectTool) return "Sélection";
            if (_wireTool) return "Câble";
            if (_rotateTool) return "Rotation";
            if (_routing) return "Câble en cours";
            if (_deleteMode) return !_selection.IsEmpty ? "Supprimer " + _selection.Count : "Supprimer";
            if (_pendingTypeId != null) return Session == null ? _pendingTypeId : Session.DisplayNameOf(_pendingTypeId);
            if (_selection.IsEmpty) return "Curseur";
            return "Curseur — " + _selection.Count + (_selection.Count > 1 ? " choisis" : " choisi");
        }

        private GUIStyle ToolLabel
        {
            get
            {
                if (_toolLabel == null)
                {
                    _toolLabel = new GUIStyle(GUI.skin.label);
                    _toolLabel.alignment = TextAnchor.MiddleCenter;
                    _toolLabel.fontSize = 11;
                }
                return _toolLabel;
            }
        }

        /// <summary>
        /// A toggle drawn as a button: it returns the new state, which callers compare with the
        /// state passed in. The icon and active outline are painted only on repaint.
        /// </summary>
        private bool ToolButton(ToolIcon icon, string name, bool active)
        {
            var content = new GUIContent(GUIContent.none) { tooltip = name };
            Rect button = GUILayoutUtility.GetRect(content, GUI.skin.button, GUILayout.Height(TouchHeight), GUILayout.ExpandWidth(true));
            bool pressed = GUI.Toggle(button, active, content, GUI.skin.button);
            if (Event.current.type == EventType.Repaint)
            {
                float side = Mathf.Min(button.width, button.height) - 14f;
                GUI.DrawTexture(new Rect(button.center.x - side * 0.5f, button.center.y - side * 0.5f, side, side), ToolIcons.Of(icon, ToolIconPixels), ScaleMode.ScaleToFit);
                if (active) OutlineRect(button, 2f, BoardTheme.BodySelected);
            }
            return pressed;
        }

        /// <summary>
        /// Delete mode: each press removes what lies under it, or the whole selection if one
        /// exists.
        /// </summary>
        private bool _deleteMode;

        private bool _showLevelList;

        /// <summary>
        /// The manual screen and the id of the page it shows.
        /// </summary>
        private bool _showManual;
        private string _manualPageId;
        private GUIStyle _manualBodyStyle;
        private readonly DragScroller _manualIndex = new DragScroller();
        private readonly DragScroller _manualBody = new DragScroller();

        /// <summary>
        /// Closes itself if no page is unlocked. The index takes 30% of the width, clamped between
        /// 140 and 260 × TableScale.
        /// </summary>
        private void DrawManual(float width, float height)
        {
            var pages = Manual.Unlocked(Session.Progress);
            if (pages.Count == 0) { _showManual = false; return; }
            var area = new Rect(24f, ColumnPadding, width - 48f, height - 32f);
            FillRect(area, BoardTheme.Panel);
            var inner = Padded(area);

            float indexWidth = Mathf.Clamp(inner.width * 0.30f, 140f, 260f * TableScale);
            DrawManualIndex(new Rect(inner.x, inner.y, indexWidth, inner.height), pages);
            FillRect(new Rect(inner.x + indexWidth + 6f, inner.y + 4f, 1f, inner.height - 8f), BoardTheme.BodyBorder);
            DrawManualPage(new Rect(inner.x + indexWidth + ColumnPadding, inner.y, inner.width - indexWidth - ColumnPadding, inner.height), pages);
        }

        private void DrawManualIndex(Rect area, List<ManualPage> pages)
        {
            GUILayout.BeginArea(area);
            GUILayout.Label("Manuel", TopTitle);
            _manualIndex.Begin();
            foreach (var page in pages)
            {
                // Each entry is a button; the current page is marked with an arrow prefix.
                if (GUILayout.Button((page.Id == _manualPageId ? "▸ " : "   ") + page.Title, GUILayout.Height(TouchHeight * 0.8f))) _manualPageId = page.Id;
            }
            _manualIndex.End();
            if (GUILayout.Button("Fermer", GUILayout.Height(TouchHeight))) _showManual = false;
            GUILayout.EndArea();
        }

        /// <summary>
        /// Falls back to the first unlocked page when the stored id is unknown or not unlocked, and
        /// stores that choice back.
        /// </summary>
        private void DrawManualPage(Rect area, List<ManualPage> pages)
        {
            ManualPage page = Manual.Find(_manualPageId);
            if (page == null || !pages.Contains(page)) page = pages[0];
            _manualPageId = page.Id;

            GUILayout.BeginArea(area);
            GUILayout.Label(page.Title, TopTitle);
            GUILayout.Space(8f);
            _manualBody.Begin();
            if (page.Figure == ManualFigure.DeMorgan)
            {
                Vector2 size = DeMorganSize();
                Rect space = GUILayoutUtility.GetRect(size.x, size.y);
                if (Event.current.type == EventType.Repaint) DrawDeMorganFigure(space);
                GUILayout.Space(12f);
            }
            GUILayout.Label(page.Body, ManualBody);
            _manualBody.End();
            GUILayout.EndArea();
        }

        private GUIStyle ManualBody
        {
            get
            {
                if (_manualBodyStyle == null)
                {
                    _manualBodyStyle = new GUIStyle(GUI.skin.label);
                    _manualBodyStyle.alignment = TextAnchor.UpperLeft;
                    _manualBodyStyle.wordWrap = true;
                    // Rich text is off, so page bodies show exactly as written.
                    _manualBodyStyle.richText = false;
                }
                _manualBodyStyle.fontSize = CardFontSize(14f);
                return _manualBodyStyle;
            }
        }

        private static float DeMorganPip { get { return 10f * TableScale; } }
        private static float DeMorganGate { get { return TouchHeight * TableScale; } }
        private static readonly PrimitiveKind[] DeMorganGates =
        {
            PrimitiveKind.Or, PrimitiveKind.Nor, PrimitiveKind.Nand, PrimitiveKind.And,
        };

        /// <summary>
        /// Must match the measurements inside DrawDeMorganFigure, because DrawManualPage reserves
        /// exactly this space before drawing it.
        /// </summary>
        private static Vector2 DeMorganSize()
        {
            float scale = TableScale;
            float cell = DeMorganGate + 8f * scale + 4f * DeMorganPip;
            float rowHeight = Mathf.Max(DeMorganGate, 3f * DeMorganPip) + ColumnPadding * scale;
            return new Vector2(cell * 2f + 52f * scale, rowHeight * 2f + 34f * scale);
        }

        /// <summary>
        /// The two identities with everything named: each gate's own table beside its symbol, and the
        /// wiring that turns one into the other.
        /// </summary>
        private void DrawDeMorganFigure(Rect area)
        {
            // Lays out a two-by-two grid: OR top left, NOR top right, NAND bottom left, AND bottom
            // right. In the left column the table sits left of the icon, in the right column right
            // of it, so the icons face each other across the arrow gap. Horizontal rules link the
            // pairs that differ by an inverted output, and vertical rules link those that differ
            // by inverted inputs.
            if (View == null || View.Library == null) return;
            Color saved = GUI.contentColor;
            GUI.contentColor = BoardTheme.UiText;
            float scale = TableScale;
            float pip = DeMorganPip;
            float gate = DeMorganGate;
            float tableWidth = 4f * pip;
            float gutter = 8f * scale;
            float cell = gate + gutter + tableWidth;
            float rowHeight = Mathf.Max(gate, 3f * pip) + ColumnPadding * scale;
            float arrow = 52f * scale;
            float rules = 34f * scale;

            Vector2 size = DeMorganSize();
            float left = area.x + Mathf.Max(0f, (area.width - size.x) * 0.5f);
            float top = area.y;

            Rect[] icons = new Rect[4];
            for (int i = 0; i < 4; i++)
            {
                // Odd indexes are the right-hand cells; the name refers to that column, not to a
                // table-only cell.
                bool isTable = i % 2 == 1;
                float cellLeft = left + (isTable ? cell + arrow : 0f);
                float rowTop = top + (i < 2 ? 0f : rowHeight + rules);
                float iconX = isTable ? cellLeft : cellLeft + tableWidth + gutter;
                float tableX = isTable ? cellLeft + gate + gutter : cellLeft;
                icons[i] = new Rect(iconX, rowTop, gate, gate);

                ComponentType type = View.Library.Resolve(ComponentLibrary.IdOf(DeMorganGates[i]));
                if (type != null) GUI.DrawTexture(icons[i], SymbolTiles.Of(type, TileTexturePixels), ScaleMode.ScaleToFit);
                GUI.Label(new Rect(iconX - gutter, icons[i].yMax - 2f, gate + gutter * 2f, ColumnPadding * scale), NameOf(DeMorganGates[i]), Centered);
                DrawGateTable(new Rect(tableX, rowTop + (gate - 3f * pip) * 0.5f, tableWidth, 3f * pip), pip, DeMorganGates[i]);
            }

            float ruleHeight = Mathf.Max(2f, 3f * scale);
            for (int row = 0; row < 2; row++)
            {
                float centre = icons[row * 2].center.y;
                FillRect(new Rect(icons[row * 2].xMax + 6f, centre - ruleHeight * 0.5f, icons[row * 2 + 1].x - icons[row * 2].xMax - 12f, ruleHeight), BoardTheme.SignalOn);
            }
            for (int column = 0; column < 2; column++)
            {
                FillRect(new Rect(icons[column].center.x - ruleHeight * 0.5f, icons[column].yMax + ColumnPadding * scale, ruleHeight, icons[column + 2].y - icons[column].yMax - 22f * scale), BoardTheme.InputGreen);
            }

            GUI.Label(new Rect(left, top + rowHeight + rules * 0.5f - 9f * scale, size.x, 18f * scale), "⟷ inverser la sortie      ⇕ inverser les entrées", Centered);
            GUI.contentColor = saved;
        }

        /// <summary>
        /// Four columns, one per input combination (row 2 means a = 1, b = 0), and three rows: a, b
        /// and the output.
        /// </summary>
        private void DrawGateTable(Rect at, float pip, PrimitiveKind kind)
        {
            float inset = Mathf.Max(1f, pip * 0.16f);
            for (int row = 0; row < 4; row++)
            {
                int a = (row >> 1) & 1;
                int b = row & 1;
                int[] signals = { a, b, OutputOf(kind, a, b) };
                for (int bit = 0; bit < 3; bit++)
                {
                    FillRect(new Rect(at.x + row * pip + inset, at.y + bit * pip + inset, pip - inset * 2f, pip - inset * 2f), signals[bit] != 0 ? BoardTheme.SignalOn : BoardTheme.SignalOff);
                }
            }
        }

        /// <summary>
        /// Only the four figure gates reach this method; any other kind falls into the NAND case.
        /// </summary>
        private static int OutputOf(PrimitiveKind kind, int a, int b)
        {
            switch (kind)
            {
                case PrimitiveKind.Or: return a | b;
                case PrimitiveKind.Nor: return (a | b) ^ 1;
                case PrimitiveKind.And: return a & b;
                default: return (a & b) ^ 1;
            }
        }

        private static string NameOf(PrimitiveKind kind)
        {
            switch (kind)
            {
                case PrimitiveKind.Or: return "OR";
                case PrimitiveKind.Nor: return "NOR";
                case PrimitiveKind.And: return "AND";
                default: return "NAND";
            }
        }

        /// <summary>
        /// Locked levels are drawn disabled, and each entry re-enables GUI afterwards. Choosing a
        /// level starts it and closes the list.
        /// </summary>
        private void DrawLevelList(float width, float height)
        {
            float listWidth = Mathf.Min(380f, width - 48f);
            var area = new Rect((width - listWidth) * 0.5f, ColumnPadding, listWidth, height - 32f);
            FillRect(area, BoardTheme.Panel);
            GUILayout.BeginArea(Padded(area));
            GUILayout.Label("Niveaux");
            _levels.Begin();
            foreach (LevelDefinition level in Session.Catalog)
            {
                bool unlocked = Session.IsUnlocked(level);
                bool solved = Session.IsSolved(level);
                GUI.enabled = unlocked;
                if (GUILayout.Button((solved ? "[ok] " : unlocked ? "  >  " : "  -  ") + level.Name, GUILayout.Height(TouchHeight * 0.86f)))
                {
                    StartLevel(level);
                    _showLevelList = false;
                }
                GUI.enabled = true;
            }
            _levels.End();
            if (GUILayout.Button("Fermer", GUILayout.Height(TouchHeight))) _showLevelList = false;
            GUILayout.EndArea();
        }

        /// <summary>
        /// The level's authored palette, or — with no level, in the sandbox — the fixed sandbox list.
        /// </summary>
        private List<PaletteEntry> PaletteEntries()
        {
            // The sandbox gives every entry as enabled, with splitter and maker marked byte-wide.
            if (Session != null && Session.Current != null) return Session.PaletteEntries();
            var entries = new List<PaletteEntry>();
            foreach (string typeId in SandboxPalette)
            {
                entries.Add(new PaletteEntry(typeId, true, typeId == "splitter" || typeId == "maker"));
            }
            return entries;
        }

        /// <summary>Which shelf a palette entry belongs on — workshop composites always have their own.</summary>
        private Shelf ShelfOf(PaletteEntry entry)
        {
            // Composites without a gate shape go to the workshop shelf; everything else is sorted
            // by width.
            ComponentType type = View != null && View.Library != null ? View.Library.Resolve(entry.TypeId) : null;
            if (type != null && !type.IsPrimitive && !GateShapes.Has(type)) return Shelf.Workshop;
            return entry.ByteWide ? Shelf.EightBits : Shelf.OneBit;
        }

        /// <summary>
        /// Sidebar button that opens a drawer, drawn inside the rounded sidebar panel.
        /// </summary>
        private void ShelfButton(string label, Shelf shelf, List<PaletteEntry> entries, Rect area)
        {
            // A shelf with no entries shows no button.
            if (Items(entries, shelf).Count == 0) return;
            bool open = _shelfOpen && _openShelf == shelf;
            bool pressed = GUILayout.Toggle(open, label, GUI.skin.button, GUILayout.Height(TouchHeight));
            if (Event.current.type == EventType.Repaint)
            {
                Rect last = GUILayoutUtility.GetLastRect();
                // Stored in virtual GUI coordinates by adding the area origin, so DrawShelfFlyout
                // can centre the drawer on it.
                _shelfButtons[(int)shelf] = new Rect(last.x + area.x, last.y + area.y, last.width, last.height);
            }
            if (pressed == open) return;
            _shelfOpen = pressed;
            _openShelf = shelf;
            // Opening or closing a drawer resets its scroll to the start.
            _palette.Offset = Vector2.zero;
        }

        private List<PaletteEntry> Items(List<PaletteEntry> entries, Shelf shelf)
        {
            var items = new List<PaletteEntry>();
            foreach (PaletteEntry entry in entries)
            {
                if (ShelfOf(entry) == shelf) items.Add(entry);
            }
            return items;
        }

        /// <summary>
        /// The drawer is right-aligned to the tool column and only as wide as its tiles, up to the
        /// space between the columns. Five tiles want 5 × 60 − 4 + 16 = 312 pixels. Its top is
        /// centred on the shelf button and kept 4 pixels inside the screen.
        /// </summary>
        private void DrawShelfFlyout(float width, float height)
        {
            _flyout = new Rect(0f, 0f, 0f, 0f);
            if (!_shelfOpen) return;
            var items = Items(PaletteEntries(), _openShelf);
            // A drawer whose shelf has become empty closes itself.
            if (items.Count == 0) { _shelfOpen = false; return; }

            float tile = MinTileSize;
            float rowHeight = tile + ColumnPadding;
            float desiredWidth = items.Count * (tile + TileGap) - TileGap + ColumnPadding;
            float rightEdge = width - ColumnWidth;
            float available = rightEdge - ColumnWidth - 8f;
            float flyoutWidth = Mathf.Min(desiredWidth, Mathf.Max(72f, available));
            Rect button = _shelfButtons[(int)_openShelf];
            float top = Mathf.Clamp(button.center.y - rowHeight * 0.5f, 4f, height - rowHeight - 4f);
            _flyout = new Rect(rightEdge - flyoutWidth, top, flyoutWidth, rowHeight);
            FillRect(_flyout, BoardTheme.Panel);
            OutlineRect(_flyout, 1f, BoardTheme.BodyBorder);
            GUILayout.BeginArea(new Rect(_flyout.x + 8f, _flyout.y + 8f, _flyout.width - ColumnPadding, tile));
            _palette.Begin();
            GUILayout.BeginHorizontal();
            foreach (PaletteEntry entry in items) PaletteTile(entry, tile);
            GUILayout.EndHorizontal();
            _palette.End();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Records hover on repaint and the press on mouse-down, before the toggle handles the
        /// event. A press held past LongPressDelay sets inspecting, so the release opens the card
        /// without arming the tile. A normal press arms the entry, and pressing the armed tile
        /// disarms.
        /// </summary>
        private void PaletteTile(PaletteEntry entry, float tileSize)
        {
            ComponentType type = View != null && View.Library != null ? View.Library.Resolve(entry.TypeId) : null;
            bool selected = _pendingTypeId == entry.TypeId;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && entry.Enabled;
            Rect at = GUILayoutUtility.GetRect(tileSize, tileSize, GUILayout.Width(tileSize), GUILayout.Height(tileSize));
            Event current = Event.current;
            if (current.type == EventType.Repaint && HasMouse && at.Contains(current.mousePosition))
            {
                _hoverTypeId = entry.TypeId;
                _hoverWidth = entry.ByteWide ? 8 : 1;
            }
            if (current.type == EventType.MouseDown && at.Contains(current.mousePosition))
            {
                _pressedTileTypeId = entry.TypeId;
                _pressedTileWidth = entry.ByteWide ? 8 : 1;
                _pressedTileTime = Time.unscaledTime;
            }
            // A hold opens the card (see PaletteCardTypeId); once that happens the button must not
            // also fire, or releasing would select the tile the player only wanted to inspect.
            bool inspecting = _pressedTileTypeId == entry.TypeId
                              && Time.unscaledTime - _pressedTileTime >= LongPressDelay;
            bool pressed = GUI.Toggle(at, selected, GUIContent.none, GUI.skin.button);
            if (Event.current.type == EventType.Repaint && type != null)
            {
                Rect picture = new Rect(at.x + 4f, at.y + 3f, at.width - 8f, at.height - TileNameHeight - 5f);
                Rect label = new Rect(at.x + 2f, at.yMax - TileNameHeight - 2f, at.width - 4f, TileNameHeight);
                Color saved = GUI.color;
                // Disabled entries are drawn at 35% opacity with faded text.
                if (!entry.Enabled) GUI.color = new Color(saved.r, saved.g, saved.b, saved.a * 0.35f);
                GUI.DrawTexture(picture, SymbolTiles.Of(type, TileTexturePixels), ScaleMode.ScaleToFit);
                Color savedText = GUI.contentColor;
                GUI.contentColor = entry.Enabled ? BoardTheme.UiText : new Color(BoardTheme.UiText.r, BoardTheme.UiText.g, BoardTheme.UiText.b, 0.4f);
                GUI.Label(label, ShortNameOf(type), TileLabel);
                GUI.contentColor = savedText;
                GUI.color = saved;
                if (selected) OutlineRect(at, 2f, BoardTheme.BodySelected);
            }
            if (pressed != selected && !inspecting)
            {
                if (selected) { Disarm(); }
                else { SelectComponent(entry.TypeId, entry.ByteWide ? 8 : 1); }
            }
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Keeps the text before the first space or newline: "Full Adder" gives "Full". A name
        /// starting with a separator, or without one, is kept whole.
        /// </summary>
        private static string ShortNameOf(ComponentType type)
        {
            string name = type.DisplayName;
            if (string.IsNullOrEmpty(name)) return "";
            int cut = name.IndexOfAny(new[] { ' ', '\n' });
            if (cut <= 0) return name;
            return name.Substring(0, cut);
        }

        private GUIStyle TileLabel
        {
            get
            {
                if (_tileLabel == null)
                {
                    _tileLabel = new GUIStyle(GUI.skin.label);
                    _tileLabel.alignment = TextAnchor.MiddleCenter;
                    _tileLabel.fontSize = 10;
                    _tileLabel.wordWrap = false;
                    _tileLabel.clipping = TextClipping.Clip;
                    _tileLabel.padding = new RectOffset();
                }
                return _tileLabel;
            }
        }

        /// <summary>
        /// Four filled strips along the edges.
        /// </summary>
        private static void OutlineRect(Rect rect, float thickness, Color color)
        {
            FillRect(new Rect(rect.x, rect.y, rect.width, thickness), color);
            FillRect(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            FillRect(new Rect(rect.x, rect.y, thickness, rect.height), color);
            FillRect(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }

        /// <summary>
        /// Share of the screen width left between the two columns, in screen pixels. With a
        /// 1920-pixel screen and a 170 column at scale 1.5, that is (1920 − 510) / 1920 ≈ 0.73.
        /// </summary>
        private float BoardWidthFraction
        {
            get { return Mathf.Clamp01((Screen.width - 2f * ColumnWidth * ScreenMetrics.UiScale) / Mathf.Max(1f, Screen.width)); }
        }

        /// <summary>
        /// Saves the current design before the session switches, then rebinds the view and frames
        /// the new design with a margin of 6 in the visible board width. Tools, selection and card
        /// are cleared so nothing from the previous level carries over.
        /// </summary>
        public void StartLevel(LevelDefinition level)
        {
            Session.SaveIfDirty();
            _confirmClear = false;
            DropSelection();
            Session.Start(level);
            View.SetCircuit(Session.Design, Session.Library);
            BoardCam.Frame(View.DesignBounds(), 6f, BoardWidthFraction);
            _pendingTypeId = null;
            _deleteMode = false;
            _selected = null;
            _placeWidth = Session.DefaultPlaceWidth;
            CancelRouting();
        }

        /// <summary>
        /// Runs the checker and opens the band on its trace; a pass reloads the board and shows the
        /// level-complete screen.
        /// </summary>
        private void Verify()
        {
            // Whether the level was already solved is read before Session.Verify, so the first
            // solve can be told apart. Only a passing report reloads the view from the session and
            // opens the completion screen.
            if (Session == null) return;
            LevelDefinition level = Session.Current;
            bool wasSolved = level != null && Session.IsSolved(level);
            LevelReport report = Session.Verify();
            _dismissedReport = null;
            // A non-empty trace opens the band so the verdict table is visible.
            if (report.Trace.Count > 0) _bandOpen = true;
            if (!report.Passed) return;

            View.SetCircuit(Session.Design, Session.Library);
            _completed = level;
            _completedIsFirst = !wasSolved;
            _completedPage = wasSolved ? null : Manual.ForLevel(level.Id);
        }

        /// <summary>
        /// Everything the solved level handed to the player: the component it adds and, the first
        /// time, the manual page it opens.
        /// </summary>
        private void DrawUnlocks(Rect area)
        {
            // Looks up a component whose type id equals the solved level's id; if there is none,
            // that row is skipped. The manual page row appears only on a first solve.
            Color savedColor = GUI.contentColor;
            GUI.contentColor = BoardTheme.UiText;
            Rect inner = Padded(area);

            float headingSize = 30f * TableScale;
            GUI.Label(new Rect(inner.x, inner.y + 6f, inner.width, headingSize),
                _completedIsFirst ? "Débloqué" : "Déjà acquis", TopTitle);
            float rowTop = inner.y + headingSize + 18f * TableScale;
            float symbolPixels = Mathf.Min(64f * TableScale, inner.width * 0.4f);

            ComponentType component = View.Library != null ? View.Library.Resolve(_completed.Id) : null;
            if (component != null)
            {
                Rect picture = new Rect(inner.x + 8f, rowTop, symbolPixels, symbolPixels);
                GUI.DrawTexture(picture, SymbolTiles.Of(component, TileTexturePixels), ScaleMode.ScaleToFit);
                GUI.Label(new Rect(picture.xMax + 12f, rowTop + symbolPixels * 0.5f - headingSize * 0.5f,
                    inner.width - symbolPixels - 20f, headingSize), component.DisplayName + " — nouveau composant", Wrapped);
                rowTop += symbolPixels + 14f * TableScale;
            }

            if (_completedPage == null) { GUI.contentColor = savedColor; return; }

            Rect book = new Rect(inner.x + 8f, rowTop, symbolPixels, symbolPixels);
            Color savedTint = GUI.color;
            GUI.color = BoardTheme.UiText;
            GUI.DrawTexture(book, ToolIcons.Of(ToolIcon.Book, ToolIconPixels), ScaleMode.ScaleToFit);
            GUI.color = savedTint;
            GUI.Label(new Rect(book.xMax + 12f, rowTop, inner.width - symbolPixels - 20f, symbolPixels),
                "« " + _completedPage.Title + " » — nouvelle page du manuel", Wrapped);
            GUI.contentColor = savedColor;
        }

        /// <summary>
        /// The screen that follows a verified level, drawn flat like the rest of these menus.
        /// </summary>
        private void DrawLevelComplete(float width, float height)
        {
            // Dims the whole screen, then splits the centred box into the unlocks half and the
            // verdict half.
            FillRect(new Rect(0f, 0f, width, height), new Color(0f, 0f, 0f, 0.62f));
            float overlayWidth = Mathf.Min(560f * TableScale, width - 48f);
            float overlayHeight = Mathf.Min(320f * TableScale, height - 48f);
            var box = new Rect((width - overlayWidth) * 0.5f, (height - overlayHeight) * 0.5f, overlayWidth, overlayHeight);
            FillRect(box, BoardTheme.Panel);

            float half = box.width * 0.5f;
            DrawUnlocks(new Rect(box.x, box.y, half, box.height));
            DrawCompleteVerdict(new Rect(box.x + half, box.y, half, box.height));
        }

        /// <summary>
        /// A green badge with a check mark, the title and one button. The button clears _completed,
        /// which ends ModalOpen and gives the board its input back.
        /// </summary>
        private void DrawCompleteVerdict(Rect area)
        {
            Color savedColor = GUI.contentColor;
            GUI.contentColor = BoardTheme.UiText;
            Rect inner = Padded(area);

            float badge = Mathf.Min(inner.width * 0.5f, inner.height * 0.42f);
            Rect at = new Rect(inner.center.x - badge * 0.5f, inner.y + ColumnPadding, badge, badge);
            FillDisc(at, BoardTheme.InputGreen);
            Color saved = GUI.color;
            GUI.color = Color.white;
            float mark = badge * 0.56f;
            GUI.DrawTexture(new Rect(at.center.x - mark * 0.5f, at.center.y - mark * 0.5f, mark, mark), ToolIcons.Of(ToolIcon.Check, ToolIconPixels), ScaleMode.ScaleToFit);
            GUI.color = saved;
            GUI.Label(new Rect(inner.x, at.yMax + 10f, inner.width, TableScale * 34f), "Niveau résolu", TopTitle);

            float buttonHeight = TouchHeight * TableScale * 0.9f;
            if (GUI.Button(new Rect(inner.x + inner.width * 0.15f, inner.yMax - buttonHeight - 8f, inner.width * 0.7f, buttonHeight), "Poursuivre"))
            {
                _completed = null;
                _completedPage = null;
            }
            GUI.contentColor = savedColor;
        }

        /// <summary>
        /// Priority: the tooltip under the pointer, a compile error, oscillation, the active tool's
        /// hint, then the tally.
        /// </summary>
        private string StatusText()
        {
            if (!string.IsNullOrEmpty(GUI.tooltip)) return GUI.tooltip;
            if (View.Compiled != null && !View.Compiled.IsValid) return "Erreur : " + View.Compiled.Errors[0];
            if (View.Status == SettleStatus.Oscillating)
            {
                // Names up to four of the components in the oscillating loop; an empty description
                // gives the generic message.
                string loop = View.Sim != null ? CircuitNaming.Describe(View.Design, View.Library, View.Sim.OscillatingRootIds, 4) : "";
                if (loop.Length <= 0) return "Le circuit oscille : une boucle ne se stabilise pas.";
                return "Oscillation autour de " + loop + " — cette boucle ne peut pas se stabiliser.";
            }
            if (_wireTool)
            {
                if (!_hasChainAnchor) return "Tracé : touche la grille pour poser le premier nœud.";
                return "Tracé : chaque appui enchaîne un nœud ; sur un pin ou un câble, il s'y raccorde. " + HowToCancel("arrêter");
            }
            if (_routing)
            {
                return "Routage : la grille pose un coude (" + _routePoints.Count + "), un pin ou un coude termine. " + HowToCancel("annuler");
            }
            if (_pendingTypeId != null)
            {
                string name = Session != null ? Session.DisplayNameOf(_pendingTypeId) : _pendingTypeId;
                return "Pose « " + name + " » sur le board. " + HowToCancel("renoncer");
            }
            if (_deleteMode) return "Suppression : touche un coude, un câble ou un composant. " + HowToCancel("en sortir");
            return Tally();
        }

        /// <summary>
        /// Right click and Escape are only offered when the last pointer was not a touch.
        /// </summary>
        private string HowToCancel(string verb)
        {
            if (!_pointerIsTouch) return "Clic droit, Échap ou un autre outil pour " + verb + ".";
            return "Un autre outil pour " + verb + ".";
        }

        /// <summary>
        /// Counts components that are neither locked nor junctions, and every wire.
        /// </summary>
        private string Tally()
        {
            int components = 0;
            int wires = 0;
            if (View.Design != null)
            {
                foreach (PlacedComponent placed in View.Design.Components)
                {
                    if (!placed.Locked && !ComponentLayout.IsJunction(View.Library.Resolve(placed.TypeId))) components++;
                }
                wires = View.Design.Wires.Count;
            }
            string tally = components + (components > 1 ? " composants" : " composant") + ", " + wires + (wires > 1 ? " câbles" : " câble");
            if (!_pointerIsTouch) return tally + " — clic droit : supprimer";
            return tally;
        }

        /// <summary>
        /// Checks for a mouse device, not for an actual hover.
        /// </summary>
        private static bool HasMouse { get { return Mouse.current != null; } }

        /// <summary>
        /// Uses the first two pressed touches. The first frame records the distance and centre, and
        /// returns Idle without calling EndGesture, so a gesture the first finger began is dropped.
        /// Later frames zoom by the distance ratio around the centre and pan by the centre's
        /// movement. Growing from 200 to 220 pixels zooms by 1.1.
        /// </summary>
        private bool HandlePinch()
        {
            Touchscreen touch = Touchscreen.current;
            if (touch == null) { _pinching = false; return false; }

            TouchControl first = null;
            TouchControl second = null;
            foreach (TouchControl t in touch.touches)
            {
                if (!t.press.isPressed) continue;
                if (first == null) first = t;
                else if (second == null) second = t;
            }
            if (first == null || second == null) { _pinching = false; return false; }

            Vector2 a = first.position.ReadValue();
            Vector2 b = second.position.ReadValue();
            float distance = Vector2.Distance(a, b);
            Vector2 centre = (a + b) * 0.5f;
            if (!_pinching)
            {
                _pinching = true;
                _mode = Mode.Idle;
                _lastPinchDistance = distance;
                _lastPointerScreen = centre;
                return true;
            }
            // Distances of 1 pixel or less are skipped to avoid dividing by near zero.
            if (_lastPinchDistance > 1f && distance > 1f) BoardCam.ZoomBy(distance / _lastPinchDistance, centre);
            BoardCam.PanByScreenDelta(centre - _lastPointerScreen);
            _lastPinchDistance = distance;
            _lastPointerScreen = centre;
            return true;
        }

        /// <summary>
        /// The first active touch wins; otherwise the left mouse button is read. Held excludes the
        /// press frame, so BeginGesture and ContinueGesture never run for the same frame. Returns
        /// false only with no active touch and no mouse.
        /// </summary>
        private bool ReadPointer(out bool down, out bool held, out bool up, out Vector2 screen)
        {
            down = held = up = false;
            screen = Vector2.zero;

            Touchscreen touch = Touchscreen.current;
            if (touch != null)
            {
                foreach (TouchControl t in touch.touches)
                {
                    bool isDown = t.press.isPressed;
                    bool isUp = t.press.wasReleasedThisFrame;
                    if (!isDown && !isUp) continue;
                    screen = t.position.ReadValue();
                    down = t.press.wasPressedThisFrame;
                    held = isDown && !down;
                    up = isUp;
                    _pointerIsTouch = true;
                    return true;
                }
            }

            Mouse mouse = Mouse.current;
            if (mouse == null) return false;
            _pointerIsTouch = false;
            screen = mouse.position.ReadValue();
            down = mouse.leftButton.wasPressedThisFrame;
            up = mouse.leftButton.wasReleasedThisFrame;
            held = mouse.leftButton.isPressed && !down;
            return true;
        }
        /// <summary>
        /// Scrolling and right clicks act before the left-button gesture, and a right click ends
        /// the frame. Escape disarms like Disarm. Presses over UI start no gesture.
        /// </summary>
        private void HandleSinglePointer()
        {
            bool down, held, up;
            Vector2 screen;
            if (!ReadPointer(out down, out held, out up, out screen)) return;

            _pointerWorld = BoardCam.ScreenToWorld(screen);
            _pointerScreen = screen;

            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f && !IsOverUI(screen))
                {
                    // Proportional step: wheel notches feel even across zoom levels.
                    BoardCam.ZoomBy(scroll > 0f ? 1.12f : 1f / 1.12f, screen);
                }
                if (mouse.rightButton.wasPressedThisFrame && !IsOverUI(screen)) { CancelOrDelete(); _lastPointerScreen = screen; return; }
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) Disarm();

            if (down)
            {
                if (IsOverUI(screen)) return;
                BeginGesture(screen);
            }
            else if (held && _mode != Mode.Idle)
            {
                ContinueGesture(screen);
            }
            else if (up && _mode != Mode.Idle)
            {
                EndGesture();
            }

            _lastPointerScreen = screen;
        }
        /// <summary>
        /// Checks run in priority order: select, delete, rotate, place, chain, route, then what
        /// lies under the press. Delete, rotate and place act on the press itself and leave the
        /// mode Idle.
        /// </summary>
        private void BeginGesture(Vector2 screen)
        {
            _pressScreen = screen;
            _lastPointerScreen = screen;
            _movedSincePress = false;
            _junctionUnderPointer = null;
            _wireUnderPointer = null;
            _wireSegmentUnderPointer = -1;

            if (_selectTool) { _selectFrom = _pointerWorld; _mode = Mode.Selecting; return; }

            if (_deleteMode)
            {
                // With a selection in hand this deletes all of it.
                if (!_selection.IsEmpty) { if (View.DeleteSelection(_selection) && Session != null) Session.MarkDirty(); return; }
                DeleteUnder(_pointerWorld);
                return;
            }
            if (_rotateTool) { PlacedComponent turned = View.PickComponent(_pointerWorld); if (turned != null) View.Rotate(turned); return; }
            if (_pendingTypeId != null) { PlacePending(_pointerWorld); return; }
            // Both the chain tool and routing record the press as a pan; EndGesture turns a tap
            // into their action.
            if (_wireTool) { _mode = Mode.Panning; return; }
            if (_routing) { _mode = Mode.Panning; return; }

            // A press inside a selection picks the whole selection up: the anchor is tracked only in
            // grid steps, so the group moves with grid snapping like everything else placed on it.
            if (!_selection.IsEmpty && IsUnderSelection(_pointerWorld))
            {
                _mode = Mode.DraggingSelection;
                _selectionAnchor = CircuitView.Snap(_pointerWorld);
                return;
            }

            // A pin is tested before waypoints and bodies, so a press near a pin always starts
            // wiring.
            PinRef pin;
            if (View.TryPickPin(_pointerWorld, out pin))
            {
                _mode = Mode.Wiring;
                _wireFrom = pin;
                _junctionUnderPointer = View.JunctionAt(pin);
                // Only a junction gets a grab offset here, because only a junction can turn this
                // press into a drag.
                if (_junctionUnderPointer != null) _dragGrabOffset = _pointerWorld - new Vector2(_junctionUnderPointer.X, _junctionUnderPointer.Y);
                return;
            }

            if (View.TryPickWaypoint(_pointerWorld, BoardTheme.PinTouchRadius, out _draggedWire, out _draggedPointIndex))
            {
                _mode = Mode.DraggingWaypoint;
                return;
            }

            PlacedComponent placedComponent = View.PickComponent(_pointerWorld);
            if (placedComponent != null)
            {
                _mode = Mode.Dragging;
                _dragged = placedComponent;
                _dragGrabOffset = _pointerWorld - new Vector2(placedComponent.X, placedComponent.Y);
                return;
            }

            // Picked now so a drag can pass it, while a tap still reads it as a split of that wire.
            View.TryPickWireSegment(_pointerWorld, WireTouchRadius, out _wireUnderPointer, out _wireSegmentUnderPointer);
            // Presses that hit nothing pan the board.
            _mode = Mode.Panning;
        }

        /// <summary>
        /// Only touch moves the point. It is lifted NodeTouchOffsetMillimetres toward the screen
        /// centre, or straight up at the centre itself. On a 1000 × 800 screen with the finger at
        /// (200, 100), the direction is (0.707, 0.707); if 8 mm is 50 pixels, the point used is
        /// about (235, 135).
        /// </summary>
        private Vector2 NodeWorldUnderPointer()
        {
            if (!_pointerIsTouch || BoardCam == null) return _pointerWorld;

            Vector2 centre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) - _pointerScreen;
            Vector2 toward = centre.sqrMagnitude < 1f ? Vector2.up : centre.normalized;
            float lift = ScreenMetrics.Millimetres(NodeTouchOffsetMillimetres);
            return BoardCam.ScreenToWorld(_pointerScreen + toward * lift);
        }

        /// <summary>
        /// Positions are rounded to whole world units. A junction dragged by touch follows the
        /// lifted point with no grab offset. The view is notified only when the position actually
        /// changes.
        /// </summary>
        private void MoveDragged()
        {
            if (_dragged == null) return;
            Vector2 aim = _pointerWorld;
            Vector2 offset = _dragGrabOffset;
            if (_pointerIsTouch && View.Library != null && ComponentLayout.IsJunction(View.Library.Resolve(_dragged.TypeId)))
            {
                aim = NodeWorldUnderPointer();
                offset = Vector2.zero;
            }
            int x = Mathf.RoundToInt(aim.x - offset.x);
            int y = Mathf.RoundToInt(aim.y - offset.y);
            if (x == _dragged.X && y == _dragged.Y) return;
            _dragged.X = x;
            _dragged.Y = y;
            View.NotifyLayoutChanged();
        }
        /// <summary>
        /// Pen colour indexes in the order the colour flyout lists them after the current-colour
        /// slot; index 0 comes last.
        /// </summary>
        private static readonly int[] PaletteOrder = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 0 };

        /// <summary>
        /// Type ids offered when no level is running.
        /// </summary>
        private static readonly string[] SandboxPalette =
        {
            "nand", "not", "and", "or", "xor", "nor", "inputport", "outputport",
            "delay", "register", "splitter", "maker",
        };
        /// <summary>Which palette drawer a component is sold in.</summary>
        private enum Shelf { OneBit, EightBits, Workshop }

        /// <summary>
        /// The left text column holds the title and wrapped blurb, centred vertically. To its right
        /// sits the pin diagram. An input port being inspected then gets bit switches; otherwise a
        /// truth table follows when TruthTables has one.
        /// </summary>
        private void DrawInfoBand(Rect band)
        {
            string typeId = InspectedTypeId;
            if (typeId == null || View.Library == null) return;
            ComponentType type = View.Library.Resolve(typeId);
            if (type == null || ComponentLayout.IsJunction(type)) return;

            PinSpec[] inputs, outputs;
            type.GetInstancePins(InspectedWidth, out inputs, out outputs);
            float scale = TableScale;
            float textWidth = Mathf.Clamp(band.width * 0.22f * scale, 110f, band.width * 0.3f);
            string blurb = ComponentBlurbs.Of(type, Session != null ? Session.Catalog : null);
            float titleSlot = 22f * scale;
            float gap = 4f * scale;
            float wrapped = blurb.Length > 0 ? Wrapped.CalcHeight(new GUIContent(blurb), textWidth) : 0f;
            float column = titleSlot + (wrapped > 0f ? gap + wrapped : 0f);
            float top = band.y + Mathf.Max(6f, (band.height - column) * 0.5f);
            GUI.Label(new Rect(band.x + 12f, top, textWidth, titleSlot), type.DisplayName, CardTitle);
            if (blurb.Length > 0) GUI.Label(new Rect(band.x + 12f, top + titleSlot + gap, textWidth, wrapped), blurb, Wrapped);

            PlacedComponent lever = LeverUnderInspection(type);
            TruthTable table = lever != null ? null : TruthTables.For(type, View.Library, InspectedWidth);
            float diagramWidth = table != null ? Mathf.Clamp(band.width * 0.26f, 120f * scale, band.width * 0.32f) : band.width - textWidth;
            var diagramArea = new Rect(band.x + textWidth, band.y, lever != null ? band.width - textWidth : diagramWidth, band.height);
            Rect body = DrawPinDiagram(diagramArea, type, inputs, outputs, lever != null);
            if (lever != null)
            {
                DrawBitSwitches(diagramArea, body, lever);
                return;
            }
            if (table != null) DrawComponentTable(new Rect(diagramArea.xMax, band.y, band.xMax - diagramArea.xMax - 12f, band.height), table);
        }

        /// <summary>
        /// Each table row becomes a column of cells and each port a row, up to 16 columns. For a
        /// 400 × 150 area at scale 1 with 8 columns and 3 ports, min(41.25, 41.3) clamps to
        /// 22-pixel cells. A line separates inputs from outputs.
        /// </summary>
        private void DrawComponentTable(Rect area, TruthTable table)
        {
            int rowCount = Mathf.Min(table.Rows.Count, 16);
            int portCount = table.InputNames.Count + table.OutputNames.Count;
            if (rowCount <= 0 || portCount <= 0 || area.width < 80f) return;

            float scale = TableScale;
            float gutter = 70f * scale;
            float cell = Mathf.Clamp(Mathf.Min((area.width - gutter) / rowCount, (area.height - 26f * scale) / portCount), 9f * scale, 22f * scale);
            float width = gutter + rowCount * cell;
            float left = area.x + Mathf.Max(0f, (area.width - width) * 0.5f) + gutter;
            float top = area.y + (area.height - portCount * cell) * 0.5f;

            for (int port = 0; port < portCount; port++)
            {
                bool isInput = port < table.InputNames.Count;
                int index = isInput ? port : port - table.InputNames.Count;
                string name = isInput ? table.InputNames[port] : table.OutputNames[index];
                GUI.Label(new Rect(left - gutter, top + port * cell, gutter - 6f, cell), name, RightAligned);
                for (int row = 0; row < rowCount; row++)
                {
                    LevelCase values = table.Rows[row];
                    ulong[] signals = isInput ? values.Inputs : values.ExpectedOutputs;
                    // A case missing a value for this port leaves its cell empty.
                    if (signals == null || index >= signals.Length) continue;
                    float inset = 2f * scale;
                    FillRect(new Rect(left + row * cell + inset, top + port * cell + inset, cell - inset * 2f, cell - inset * 2f), signals[index] != 0UL ? BoardTheme.SignalOn : BoardTheme.SignalOff);
                }
            }
            float divider = top + table.InputNames.Count * cell;
            FillRect(new Rect(left - gutter, divider - 1f, width, 1f), BoardTheme.BodyBorder);
        }

        /// <summary>
        /// The switches need both ShowsBitSwitches and the selected component, so they never appear
        /// for a palette card.
        /// </summary>
        private PlacedComponent LeverUnderInspection(ComponentType type)
        {
            if (!ShowsBitSwitches) return null;
            return _selected;
        }

        /// <summary>
        /// Only levels with cases have a table; the sandbox has none.
        /// </summary>
        private LevelDefinition TableLevel
        {
            get
            {
                if (Session == null || Session.Current == null) return null;
                LevelDefinition level = Session.Current;
                return level.Cases != null && level.Cases.Count > 0 ? level : null;
            }
        }

        /// <summary>
        /// With no session there is no band; collapsed, only the title row remains.
        /// </summary>
        private float TopBandHeight
        {
            get
            {
                if (Session == null) return 0f;
                float title = TopTitleRow;
                if (!_topOpen) return title;
                return title + GoalHeight() + 14f;
            }
        }

        private static float TableScale { get { return BoardMetrics.TableScale; } }
        private static float TableRowHeight { get { return BoardMetrics.TableRowHeight; } }
        private static float TableCellWidth(bool wide)
        {
            return BoardMetrics.TableCellWidth(wide);
        }

        private static float TopTitleRow { get { return TopFontSize(17f) + ColumnPadding; } }
        private float TopBandTextWidth { get { return VirtualWidth - 2f * ColumnWidth - 90f; } }

        /// <summary>
        /// The wrapped height of the goal at the text width, so the band grows with longer goals.
        /// </summary>
        private float GoalHeight()
        {
            if (Session == null || Session.Current == null) return 0f;
            var content = new GUIContent(Session.Current.Goal);
            return TopText.CalcHeight(content, TopBandTextWidth);
        }

        /// <summary>
        /// The band spans between the columns. A solved level's name is shown in green, and the
        /// sandbox gets a fixed title.
        /// </summary>
        private void DrawTopBand(float width)
        {
            if (Session == null) return;
            float columnWidth = ColumnWidth;
            float bandHeight = TopBandHeight;
            var band = new Rect(columnWidth, 0f, width - columnWidth * 2f, bandHeight);
            FillRect(band, BoardTheme.InfoBand);
            var toggle = new Rect(band.x + 4f, band.yMax - BandToggleSide - 4f, BandToggleSide, BandToggleSide);
            if (ChevronButton(toggle, _topOpen ? ToolIcon.ChevronUp : ToolIcon.ChevronDown))
            {
                _topOpen = !_topOpen;
            }
            Color savedColor = GUI.contentColor;
            GUI.contentColor = BoardTheme.UiText;
            float left = band.x + BandToggleSide + 10f;
            float availableWidth = TopBandTextWidth;
            LevelDefinition now = Session.Current;
            if (now != null && Session.IsSolved(now))
            {
                Color was = GUI.contentColor;
                GUI.contentColor = new Color(0.55f, 1f, 0.62f);
                GUI.Label(new Rect(left, 4f, availableWidth, TopTitleRow), now.Name + "  —  résolu", TopTitle);
                GUI.contentColor = was;
            }
            else
            {
                GUI.Label(new Rect(left, 4f, availableWidth, TopTitleRow), now != null ? now.Name : "Bac à sable", TopTitle);
            }
            if (_topOpen && now != null)
            {
                GUI.Label(new Rect(left, TopTitleRow, availableWidth, GoalHeight()), now.Goal, TopText);
            }
            GUI.contentColor = savedColor;
        }

        private GUIStyle TopTitle
        {
            get
            {
                if (_topTitle == null)
                {
                    _topTitle = new GUIStyle(GUI.skin.label);
                    _topTitle.fontStyle = FontStyle.Bold;
                    _topTitle.alignment = TextAnchor.MiddleCenter;
                }
                _topTitle.fontSize = TopFontSize(17f);
                return _topTitle;
            }
        }

        private GUIStyle TopText
        {
            get
            {
                if (_topText == null)
                {
                    _topText = new GUIStyle(GUI.skin.label);
                    _topText.wordWrap = true;
                    _topText.alignment = TextAnchor.UpperCenter;
                }
                _topText.fontSize = TopFontSize(15f);
                return _topText;
            }
        }

        private static int TopFontSize(float wanted)
        {
            return BoardMetrics.TopFontSize(wanted);
        }

        /// <summary>
        /// Draws nothing when there is neither a table nor a card. The level table takes at most
        /// half the band when a card is shown, or 92% when none is; a verdict halves that again and
        /// takes the same width as the table. The card fills what is left, after a divider.
        /// </summary>
        private void DrawBottomBand(float width, float height)
        {
            LevelDefinition level = TableLevel;
            bool hasInspection = InspectedTypeId != null;
            LevelReport report = level != null ? VerdictReport : null;
            bool hasVerdict = report != null;
            if (level == null && !hasInspection) return;

            float bandHeight = BandHeight;
            var band = new Rect(0f, height - bandHeight, width, bandHeight);
            if (_bandOpen) FillRect(band, BoardTheme.InfoBand);
            DrawBandToggle(band, height);
            if (!_bandOpen) return;

            float cap = band.width * (hasInspection ? 0.5f : 0.92f);
            if (hasVerdict) cap *= 0.5f;
            float levelWidth = level != null ? LevelTableWidth(level, band) : 0f;
            float tableWidth = level != null ? Mathf.Min(levelWidth, cap) : 0f;
            float verdictWidth = hasVerdict ? Mathf.Min(levelWidth, cap) : 0f;

            if (level != null) DrawLevelTable(new Rect(band.x, band.y, tableWidth, band.height), level);
            if (hasVerdict) DrawVerdictTable(new Rect(band.x + tableWidth, band.y, verdictWidth, band.height), level, report);
            if (!hasInspection) return;
            float groups = tableWidth + verdictWidth;
            if (groups > 0f) FillRect(new Rect(band.x + groups, band.y + 6f, 1f, band.height - 12f), BoardTheme.BodyBorder);
            DrawInfoBand(new Rect(band.x + groups + 1f, band.y, band.width - groups - 1f, band.height));
        }

        /// <summary>
        /// Open, the toggle sits in the band's top-left corner; collapsed, it moves to the screen's
        /// bottom-left corner on its own background.
        /// </summary>
        private void DrawBandToggle(Rect band, float height)
        {
            Rect toggle = _bandOpen
                ? new Rect(band.x + 4f, band.y + 4f, BandToggleSide, BandToggleSide)
                : new Rect(4f, height - BandToggleSide - 4f, BandToggleSide, BandToggleSide);
            if (!_bandOpen) FillRect(toggle, BoardTheme.InfoBand);
            if (ChevronButton(toggle, _bandOpen ? ToolIcon.ChevronDown : ToolIcon.ChevronUp)) _bandOpen = !_bandOpen;
        }

        /// <summary>
        /// A blank button with the icon painted over it on repaint.
        /// </summary>
        private bool ChevronButton(Rect at, ToolIcon icon)
        {
            bool pressed = GUI.Button(at, GUIContent.none);
            if (Event.current.type == EventType.Repaint)
            {
                float side = Mathf.Min(at.width, at.height) * 0.62f;
                var glyph = new Rect(at.center.x - side * 0.5f, at.center.y - side * 0.5f, side, side);
                Color saved = GUI.color;
                GUI.color = BoardTheme.UiText;
                GUI.DrawTexture(glyph, ToolIcons.Of(icon, 64), ScaleMode.ScaleToFit);
                GUI.color = saved;
            }
            return pressed;
        }

        /// <summary>
        /// Sized for at most 8 case columns, plus the gutter and 24 pixels.
        /// </summary>
        private float LevelTableWidth(LevelDefinition level, Rect band)
        {
            int columns = Mathf.Min(level.Cases.Count, 8);
            return TableGutter(band) + columns * TableCellWidth(HasWidePort(level)) + 24f;
        }

        /// <summary>
        /// 6% of the band width, clamped between 46 and 88, then scaled.
        /// </summary>
        private static float TableGutter(Rect band)
        {
            return Mathf.Clamp(band.width * 0.06f, 46f, 88f) * TableScale;
        }

        /// <summary>
        /// TableSample.Of picks which cases fit, from the case count and the number of cells the
        /// width allows (at least 1), and fills _columns with them.
        /// </summary>
        private void DrawLevelTable(Rect band, LevelDefinition level)
        {
            Color saved = GUI.contentColor;
            GUI.contentColor = BoardTheme.UiText;
            GUI.Label(new Rect(band.x + BandToggleSide + 10f, band.y + 6f, band.width - BandToggleSide - 18f, 20f),
                level.Sequential ? "Chronogramme — une colonne par tic" : "Table de vérité");
            float gutter = TableGutter(band);
            float rowHeight = TableRowHeight;
            float heading = 30f * TableScale;
            float rowsHeight = (level.Inputs.Count + level.Outputs.Count) * rowHeight;
            float top = band.y + heading + Mathf.Max(0f, (band.height - heading - rowsHeight) * 0.5f - 6f);
            bool wide = HasWidePort(level);
            float room = band.width - gutter - ColumnPadding;
            float cell = TableCellWidth(wide);
            TableSample.Of(level.Cases.Count, Mathf.Max(1, Mathf.FloorToInt(room / cell)), _columns);
            int row = 0;
            for (int i = 0; i < level.Inputs.Count; i++, row++)
            {
                DrawTableRow(band, gutter, top + row * rowHeight, rowHeight, cell, level.Inputs[i], level, i, true);
            }
            for (int i = 0; i < level.Outputs.Count; i++, row++)
            {
                DrawTableRow(band, gutter, top + row * rowHeight, rowHeight, cell, level.Outputs[i], level, i, false);
            }
            GUI.contentColor = saved;
        }

        private static bool HasWidePort(LevelDefinition level)
        {
            foreach (LevelPort port in level.Inputs) { if (port.Width > 1) return true; }
            foreach (LevelPort port in level.Outputs) { if (port.Width > 1) return true; }
            return false;
        }

        /// <summary>
        /// A -1 column draws an ellipsis. Wide ports show numbers; single-bit ports show a dot that
        /// is lit or dark.
        /// </summary>
        private void DrawTableRow(Rect band, float gutter, float y, float rowHeight, float cell, LevelPort port, LevelDefinition level, int index, bool isInput)
        {
            GUI.Label(new Rect(band.x + 8f, y, gutter - 12f, rowHeight), port.Name, TableLabel);
            for (int i = 0; i < _columns.Count; i++)
            {
                var at = new Rect(band.x + gutter + i * cell, y, cell, rowHeight);
                if (_columns[i] == -1)
                {
                    GUI.Label(at, "…", TableCell);
                    continue;
                }
                LevelCase values = level.Cases[_columns[i]];
                ulong[] signals = isInput ? values.Inputs : values.ExpectedOutputs;
                if (signals == null || index >= signals.Length) continue;
                if (port.Width > 1)
                {
                    GUI.Label(at, signals[index].ToString(), TableCell);
                }
                else
                {
                    float dot = Mathf.Min(rowHeight - 4f, cell - 6f);
                    FillRect(new Rect(at.x + (at.width - dot) * 0.5f, at.y + (at.height - dot) * 0.5f, dot, dot), signals[index] != 0UL ? BoardTheme.SignalOn : BoardTheme.SignalOff);
                }
            }
        }

        private GUIStyle TableLabel
        {
            get
            {
                if (_tableLabel == null)
                {
                    _tableLabel = new GUIStyle(GUI.skin.label);
                    _tableLabel.alignment = TextAnchor.MiddleRight;
                }
                _tableLabel.fontSize = Mathf.RoundToInt(TileNameHeight * TableScale);
                return _tableLabel;
            }
        }

        private GUIStyle TableCell
        {
            get
            {
                if (_tableCell == null)
                {
                    _tableCell = new GUIStyle(GUI.skin.label);
                    _tableCell.alignment = TextAnchor.MiddleCenter;
                }
                _tableCell.fontSize = Mathf.RoundToInt(TileNameHeight * TableScale);
                return _tableCell;
            }
        }

        /// <summary>
        /// Shows each output's actual value per case and frames every cell whose expected value
        /// differs or is missing. Only as many cases as fit are drawn; the first row then notes how
        /// many were left out.
        /// </summary>
        private void DrawVerdictTable(Rect band, LevelDefinition level, LevelReport report)
        {
            Rect inner = Padded(band);
            FillRect(inner, report.Passed ? BoardTheme.InputGreen : Color.Lerp(BoardTheme.InfoBand, BoardTheme.Error, 0.42f));
            Color saved = GUI.contentColor;
            GUI.contentColor = BoardTheme.UiText;

            float closeSide = 24f;
            var dismiss = new Rect(inner.xMax - closeSide - 5f, inner.y + 5f, closeSide, closeSide);
            GUI.Label(new Rect(inner.x + 8f, inner.y + 6f, inner.width - closeSide - 20f, 20f),
                report.Passed ? "Obtenu — tout est juste" : "Obtenu — écart au cas " + report.CasesRun);
            if (ChevronButton(dismiss, ToolIcon.Close)) _dismissedReport = report;

            float gutter = TableGutter(inner);
            float rowHeight = TableRowHeight;
            float top = inner.y + 30f * TableScale;
            float cell = TableCellWidth(HasWidePort(level));
            float room = inner.width - gutter - ColumnPadding;
            int shown = Mathf.Min(report.Trace.Count, Mathf.Max(1, Mathf.FloorToInt(room / cell)));
            for (int pin = 0; pin < level.Outputs.Count; pin++)
            {
                LevelPort port = level.Outputs[pin];
                float y = top + pin * rowHeight;
                GUI.Label(new Rect(inner.x + 8f, y, gutter - 12f, rowHeight), port.Name, TableLabel);
                for (int c = 0; c < shown; c++)
                {
                    CaseTrace trace = report.Trace[c];
                    var at = new Rect(inner.x + gutter + c * cell, y, cell, rowHeight);
                    if (trace.Actual == null || pin >= trace.Actual.Length) continue;
                    ulong actual = trace.Actual[pin];
                    if (port.Width > 1)
                    {
                        GUI.Label(at, actual.ToString(), TableCell);
                    }
                    else
                    {
                        float dot = Mathf.Min(rowHeight - 4f, cell - 6f);
                        FillRect(new Rect(at.x + (at.width - dot) * 0.5f, at.y + (at.height - dot) * 0.5f, dot, dot), actual != 0UL ? BoardTheme.SignalOn : BoardTheme.SignalOff);
                    }
                    if (trace.Expected == null || pin >= trace.Expected.Length || trace.Expected[pin] != actual)
                    {
                        FrameRect(new Rect(at.x + 1f, at.y + 1f, at.width - 2f, at.height - 2f), BoardTheme.UiText, 2f);
                    }
                }
                if (pin == 0 && shown < report.Trace.Count)
                {
                    GUI.Label(new Rect(inner.x + gutter + shown * cell + 6f, y, inner.width - gutter - shown * cell - 12f, rowHeight), "+" + (report.Trace.Count - shown));
                }
            }
            GUI.contentColor = saved;
        }

        /// <summary>
        /// Returns the symbol's rectangle so DrawBitSwitches can start to its right. Rows are at
        /// most 22 × scale pixels and shrink to fit the room the band leaves.
        /// </summary>
        private Rect DrawPinDiagram(Rect band, ComponentType type, PinSpec[] inputs, PinSpec[] outputs, bool roomForSwitches)
        {
            int pins = Mathf.Max(1, Mathf.Max(inputs.Length, outputs.Length));
            if (pins > UprightPinLimit && !roomForSwitches) return DrawWidePinDiagram(band, type, inputs, outputs);

            float scale = TableScale;
            float room = band.height - TouchHeight * scale;
            float rowHeight = Mathf.Min(22f * scale, room / pins);
            float spread = pins * rowHeight;
            float symbolWidth = 64f * scale;
            float symbolX = roomForSwitches
                ? band.x + 24f + (inputs.Length != 0 ? LabelWidth * scale : 0f)
                : band.center.x - symbolWidth * 0.5f;
            float symbolY = band.y + 34f * scale + (room - spread) * 0.5f;
            var body = new Rect(symbolX, symbolY, symbolWidth, spread);
            GUI.DrawTexture(body, SymbolTiles.Of(type, TileTexturePixels), ScaleMode.ScaleToFit);
            DrawPinColumn(inputs, symbolX, symbolY, rowHeight, true);
            DrawPinColumn(outputs, symbolX + symbolWidth, symbolY, rowHeight, false);
            return body;
        }

        /// <summary>
        /// The same picture, lying down: inputs along the top edge, outputs along the bottom.
        /// </summary>
        private Rect DrawWidePinDiagram(Rect band, ComponentType type, PinSpec[] inputs, PinSpec[] outputs)
        {
            // Body height is clamped between 24 and 46 × scale, and each pin column between 22 and
            // 30 × scale.
            float scale = TableScale;
            int pins = Mathf.Max(1, Mathf.Max(inputs.Length, outputs.Length));
            float nameRow = 17f * scale;
            float bodyHeight = Mathf.Clamp(band.height - 2f * nameRow - 24f * scale, 24f * scale, 46f * scale);
            float column = Mathf.Clamp((band.width - 24f) / (pins + 1), 22f * scale, 30f * scale);
            float bodyWidth = column * pins;
            float left = band.x + Mathf.Max(12f, (band.width - bodyWidth) * 0.5f);
            float top = band.y + (band.height - bodyHeight) * 0.5f;
            Rect body = new Rect(left, top, bodyWidth, bodyHeight);
            FillRect(body, BoardTheme.Body);
            FrameRect(body, BoardTheme.BodyBorder, 1f);
            float half = column * 0.5f;
            DrawPinRow(inputs, left + half, top, column, nameRow, true);
            DrawPinRow(outputs, left + half, top + bodyHeight, column, nameRow, false);
            return body;
        }

        /// <summary>
        /// A single pin is centred on the body and its label gets three columns of width.
        /// </summary>
        private void DrawPinRow(PinSpec[] pins, float left, float edge, float column, float nameRow, bool isInput)
        {
            float scale = TableScale;
            float dot = 7f * scale;
            float span = column * pins.Length;
            for (int i = 0; i < pins.Length; i++)
            {
                float x = left + (pins.Length == 1 ? span * 0.5f - column * 0.5f : i * column);
                FillRect(new Rect(x - dot * 0.5f, edge - dot * 0.5f, dot, dot), isInput ? BoardTheme.PinIdleIn : BoardTheme.PinIdleOut);
                float labelWidth = pins.Length == 1 ? column * 3f : column;
                GUI.Label(new Rect(x - labelWidth * 0.5f, isInput ? edge - dot - nameRow : edge + dot, labelWidth, nameRow), Describe(pins[i]), Centered);
            }
        }

        /// <summary>
        /// Switches run from the highest bit on the left, each labelled with its weight. A press
        /// flips one bit. At width 4 the value 5 shows 0 1 0 1 under 8 4 2 1, and tapping 2 gives
        /// 7. Nothing is drawn when less than 160 × scale pixels remain; only the first 8 bits get
        /// switches.
        /// </summary>
        private void DrawBitSwitches(Rect band, Rect body, PlacedComponent lever)
        {
            int contacts = Mathf.Clamp(lever.Width, 1, 8);
            float scale = TableScale;
            float x = body.xMax + 100f * scale;
            float width = band.xMax - ColumnPadding - x;
            if (width < 160f * scale) return;

            // Each switch is between 15 and 39 × scale pixels apart.
            float step = Mathf.Clamp(width / contacts, 20f * scale * 0.75f, 52f * scale * 0.75f);
            float contactHeight = Mathf.Min(TouchHeight * scale * 0.75f, band.height - 70f * scale);
            float digit = 18f * scale;
            float glyphBox = 22f * scale;
            float rowHeight = digit + contactHeight + glyphBox;
            float baselineY = band.y + Mathf.Max(digit, (band.height - rowHeight) * 0.5f + digit);

            for (int i = 0; i < contacts; i++)
            {
                int bit = contacts - 1 - i;
                ulong bitMask = 1UL << bit;
                bool on = (lever.Value & bitMask) != 0UL;
                var contact = new Rect(x + i * step, baselineY, step - 4f, contactHeight);

                Color saved = GUI.color;
                GUI.color = BoardTheme.BitWeight;
                GUI.Label(new Rect(contact.x, contact.y - digit, contact.width, ColumnPadding * scale), (1 << bit).ToString(), Centered);
                GUI.color = saved;

                bool pressed = GUI.Toggle(contact, on, on ? "1" : "0", GUI.skin.button);
                if (pressed != on) View.SetLever(lever, lever.Value ^ bitMask);
            }
            // The sum shown is masked to the port's width.
            GUI.Label(new Rect(x, baselineY + contactHeight + 2f, step * contacts, 20f * scale), "= " + (lever.Value & Signal.Mask(lever.Width)), Centered);
        }

        /// <summary>
        /// Inputs are labelled right-aligned on the left edge, outputs left-aligned on the right
        /// edge.
        /// </summary>
        private void DrawPinColumn(PinSpec[] pins, float edge, float top, float rowHeight, bool isInput)
        {
            float scale = TableScale;
            float dot = 7f * scale;
            float labelWidth = LabelWidth * scale;
            for (int i = 0; i < pins.Length; i++)
            {
                float centre = top + rowHeight * (i + 0.5f);
                FillRect(new Rect(edge - dot * 0.5f, centre - dot * 0.5f, dot, dot), BoardTheme.SignalOff);
                GUI.Label(new Rect(isInput ? edge - dot - labelWidth : edge + dot, centre - rowHeight * 0.5f, labelWidth, rowHeight),
                    Describe(pins[i]), isInput ? RightAligned : LeftAligned);
            }
        }

        /// <summary>
        /// A single-bit pin shows only its name; a wider pin also shows its width in bits.
        /// </summary>
        private static string Describe(PinSpec pin)
        {
            if (pin.Width <= 1) return pin.Name;
            return pin.Name + " (" + pin.Width + " bits)";
        }
        /// <summary>
        /// Draws Unity's white texture tinted with the colour, rounded by BoardMetrics.RadiusFor.
        /// </summary>
        private static void FillRect(Rect rect, Color color)
        {
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, RadiusFor(rect));
        }

        /// <summary>Thickness affects the rounded frame itself, matching wire-width rings on ports.</summary>
        private static void FrameRect(Rect rect, Color color, float thickness)
        {
            // The same call as FillRect, with a border width, so only the rounded frame is
            // painted.
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, thickness, RadiusFor(rect));
        }

        private static float RadiusFor(Rect rect)
        {
            return BoardMetrics.RadiusFor(rect);
        }

        private static Rect Padded(Rect area)
        {
            return BoardMetrics.Padded(area);
        }

        private static int CardFontSize(float wanted)
        {
            return BoardMetrics.CardFontSize(wanted);
        }

        private GUIStyle RightAligned
        {
            get
            {
                if (_rightAligned == null)
                {
                    _rightAligned = new GUIStyle(GUI.skin.label);
                    _rightAligned.alignment = TextAnchor.MiddleRight;
                }
                _rightAligned.fontSize = CardFontSize(TileNameHeight);
                return _rightAligned;
            }
        }

        private GUIStyle LeftAligned
        {
            get
            {
                if (_leftAligned == null)
                {
                    _leftAligned = new GUIStyle(GUI.skin.label);
                    _leftAligned.alignment = TextAnchor.MiddleLeft;
                }
                _leftAligned.fontSize = CardFontSize(TileNameHeight);
                return _leftAligned;
            }
        }

        private GUIStyle Centered
        {
            get
            {
                if (_centered == null)
                {
                    _centered = new GUIStyle(GUI.skin.label);
                    _centered.alignment = TextAnchor.MiddleCenter;
                }
                _centered.fontSize = CardFontSize(TileNameHeight);
                return _centered;
            }
        }

        private GUIStyle Wrapped
        {
            get
            {
                if (_wrapped == null)
                {
                    _wrapped = new GUIStyle(GUI.skin.label);
                    _wrapped.alignment = TextAnchor.UpperLeft;
                    _wrapped.wordWrap = true;
                }
                _wrapped.fontSize = CardFontSize(TileNameHeight);
                return _wrapped;
            }
        }

        private GUIStyle CardTitle
        {
            get
            {
                if (_cardTitle == null)
                {
                    _cardTitle = new GUIStyle(GUI.skin.label);
                    _cardTitle.alignment = TextAnchor.MiddleLeft;
                }
                _cardTitle.fontSize = CardFontSize(15f);
                return _cardTitle;
            }
        }
    }
}

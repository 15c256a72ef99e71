using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Drag-to-pan and inertia for a board. Press and pull, and the board
    /// moves with the hand — no grip, no bar to aim at. Let go over a
    /// moving pull and it goes on coasting against friction, so it feels
    /// like setting a thing spinning rather than stopping it dead.
    ///
    /// Owns the scroll view because inertia has to be driven per frame,
    /// and a view left to its own devices only moves while its bar does.
    /// </summary>
    public class DragScroller
    {
        /// <summary>
        /// Damping is the exponential decay rate per second; StopSpeed is the speed under which
        /// coasting ends; DragThreshold is the pointer travel needed before a press becomes a drag.
        /// </summary>
        private const float Damping = 4f;
        private const float StopSpeed = 8f;
        private const float DragThreshold = 6f;

        public Vector2 Offset;
        private Rect _area;
        private bool _pressed;
        private bool _dragging;
        private Vector2 _last;
        private Vector2 _velocity;
        /// <summary>
        /// Drag movement is piled up between repaints so Coast can turn it into a speed.
        /// </summary>
        private Vector2 _movedThisFrame;

        public void HandleEvents()
        {
            Event current = Event.current;
            switch (current.type)
            {
                case EventType.MouseDown:
                    // Only a press on the board owns this goesture; a press on
                    // the palette above must still reach a button there.
                    if (!_area.Contains(current.mousePosition))
                    {
                        return;
                    }
                    _pressed = true;
                    _dragging = false;
                    _last = current.mousePosition;
                    _velocity = Vector2.zero;
                    break;

                case EventType.MouseDrag:
                    if (!_pressed)
                    {
                        return;
                    }
                    Vector2 step = current.mousePosition - _last;
                    // Moves under the threshold leave a click to the controls beneath; once
                    // dragging, every step counts.
                    if (!_dragging && step.magnitude < DragThreshold)
                    {
                        return;
                    }
                    _dragging = true;
                    // The view moves opposite the hand, so content follows the pointer.
                    Offset -= step;
                    _movedThisFrame -= step;
                    _last = current.mousePosition;
                    // Drops whatever control grabbed the press, so a button under the pointer does
                    // not fire once the board is dragged.
                    GUIUtility.hotControl = 0;
                    current.Use();
                    break;

                case EventType.MouseUp:
                    if (_dragging)
                    {
                        GUIUtility.hotControl = 0;
                        current.Use();
                    }
                    _pressed = false;
                    _dragging = false;
                    break;
            }
        }

        /// <summary>Carry the motion one frame. Call once per repaint.</summary>
        public void Coast(float seconds)
        {
            if (seconds <= 0f)
            {
                return;
            }

            if (_dragging)
            {
                // Track how fast the hand moved, averaged so one hard frame
                // does not decide the whole release.
                Vector2 instant = _movedThisFrame / seconds;
                // Half-and-half blend: a steady 100 per second rising to 300 gives 200 this frame.
                _velocity = Vector2.Lerp(_velocity, instant, 0.5f);
                _movedThisFrame = Vector2.zero;
                return;
            }

            if (_velocity.sqrMagnitude < StopSpeed * StopSpeed)
            {
                _velocity = Vector2.zero;
                return;
            }

            Offset += _velocity * seconds;
            // Exponential decay is independent of frame rate: at 4 per second, speed falls to
            // about 2% after one second.
            _velocity *= Mathf.Exp(-Damping * seconds);
        }

        public void Begin()
        {
            // Input must be read before BeginScrollView so this frame's drag moves the view.
            HandleEvents();
            _askedOffset = Offset;
            Offset = GUILayout.BeginScrollView(Offset, false, false,
                GUIStyle.none, GUIStyle.none, GUI.skin.scrollView);
        }

        public void End()
        {
            GUILayout.EndScrollView();
            // Layout rects are only valid on Repaint; other passes would record a placeholder
            // area.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            _area = GUILayoutUtility.GetLastRect();

            // A limit dropped the view back against the edge: draining the
            // stored speed is what stops it pushing straight through.
            if (Mathf.Abs(Offset.x - _askedOffset.x) > 0.01f) _velocity.x = 0f;
            // Each axis is cleared on its own, so a wall on one side still lets coasting go on
            // along the other.
            if (Mathf.Abs(Offset.y - _askedOffset.y) > 0.01f) _velocity.y = 0f;
        }

        // The offset last asked of the view, so End can tell what it refused.
        private Vector2 _askedOffset;
    }
}

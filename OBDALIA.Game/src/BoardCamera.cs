using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// The board's orthographic camera: conversion from screen to world, panning, framing a region
    /// and zooming about a point.
    ///
    /// Framing sets the camera's size and position directly. Zoom compensates the shift so the
    /// point under the focus doesn't move.
    /// </summary>
    public class BoardCamera : MonoBehaviour
    {
        public Camera Cam;
        public float MinSize = 6f;
        public float MaxSize = 240f;

        void Awake()
        {
            if (Cam == null) Cam = GetComponent<Camera>();
        }

        public Vector2 ScreenToWorld(Vector2 screen)
        {
            // The depth is the camera's distance to the z = 0 plane, so the point lands on the
            // board plane.
            return Cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, -Cam.transform.position.z));
        }

        /// <summary>
        /// Drags the board by a finger's screen-space displacement, converted to world units from
        /// the camera's current size.
        /// </summary>
        public void PanByScreenDelta(Vector2 screenDelta)
        {
            // Orthographic size is half the visible height; e.g. size 48 on a 960-pixel screen
            // gives 0.1 world units per pixel.
            float unitsPerPixel = (Cam.orthographicSize * 2f) / Screen.height;
            // Subtracted so the board follows the finger rather than the camera.
            Cam.transform.position -= new Vector3(screenDelta.x, screenDelta.y, 0) * unitsPerPixel;
        }

        /// <summary>Frames a world rect with a margin around it.
        ///
        /// <paramref name="usableWidthFraction"/> shrinks the width the framing can actually fill,
        /// e.g. when a panel covers part of the screen, so the camera zooms out enough for the
        /// board to fit in the remaining width.</summary>
        public void Frame(Rect bounds, float margin, float usableWidthFraction = 1f)
        {
            // Kept at least 0.1 so the width division below cannot blow up the size.
            float usable = Mathf.Clamp(usableWidthFraction, 0.1f, 1f);
            float needHeight = bounds.height * 0.5f + margin;
            // Half-width divided by aspect gives the matching half-height; e.g. half-width 30 on a
            // 2.0 aspect at 0.5 usable needs size 30.
            float needWidth = (bounds.width * 0.5f + margin) / Mathf.Max(0.0001f, Cam.aspect * usable);
            Cam.orthographicSize = Mathf.Clamp(Mathf.Max(needHeight, needWidth), MinSize, MaxSize);
            Vector2 c = bounds.center;
            Cam.transform.position = new Vector3(c.x, c.y, Cam.transform.position.z);
        }

        /// <summary>Pinch scales about the focus point, so that point stays pinned: the world point
        /// under it is read before and after resizing and the camera is moved by the difference.</summary>
        public void ZoomBy(float factor, Vector2 screenFocus)
        {
            // Zero or negative factors are ignored so the size is never divided by zero or made
            // negative.
            if (factor <= 0f) return;
            Vector2 focusBefore = ScreenToWorld(screenFocus);
            // A factor above 1 shrinks the size and zooms in; the clamp can make the actual change
            // smaller than asked, which the shift below still compensates.
            Cam.orthographicSize = Mathf.Clamp(Cam.orthographicSize / factor, MinSize, MaxSize);
            Vector2 focusAfter = ScreenToWorld(screenFocus);
            Cam.transform.position += (Vector3)(focusBefore - focusAfter);
        }
    }
}

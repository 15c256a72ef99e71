using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Builds the board from nothing: camera, board grid, circuit view, level session and input are all created
    /// in code rather than kept in the scene, and the screen is locked to landscape.
    /// </summary>
    public class BoardBootstrap : MonoBehaviour
    {
        void Awake()
        {
            ForceLandscape();
            Camera cam = SetUpCamera();
            // Made once the tagged camera exists, since its Awake finds it through Camera.main.
            new GameObject("Board Grid").AddComponent<BoardGrid>();

            BoardCamera rig = cam.GetComponent<BoardCamera>();
            // The scene's camera may already carry a rig; adding a second one would give two
            // components driving the same camera.
            if (rig == null) rig = cam.gameObject.AddComponent<BoardCamera>();
            // Set explicitly because AddComponent runs the rig's Awake at once, and Cam must point
            // at this camera either way.
            rig.Cam = cam;

            CircuitView view = new GameObject("Circuit").AddComponent<CircuitView>();
            LevelSession session = new LevelSession(null);
            // Any change to the circuit marks the session dirty, so this must be wired before the
            // level starts and the view begins changing.
            view.Changed += session.MarkDirty;

            BoardInput input = gameObject.AddComponent<BoardInput>();
            input.View = view;
            input.BoardCam = rig;
            input.Session = session;
            // Runs last, once View, BoardCam and Session are all set, since starting a level uses
            // them.
            input.StartLevel(session.FirstPlayable());
        }

        /// <summary>
        /// Allows only the two landscape orientations and lets the sensor choose between them.
        /// Every autorotate flag is stated explicitly before enabling auto-rotation.
        /// </summary>
        static void ForceLandscape()
        {
            Screen.autorotateToPortrait = false;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            // Set after the autorotate flags, so the sensor only ever picks between the two
            // landscape orientations.
            Screen.orientation = ScreenOrientation.AutoRotation;
        }

        /// <summary>Reuses the scene's existing camera when there is one rather than adding a second
        /// one; otherwise creates it.</summary>
        static Camera SetUpCamera()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                GameObject host = new GameObject("Board Camera");
                // Tagged so Camera.main finds it later, e.g. from BoardGrid.
                host.tag = "MainCamera";
                cam = host.AddComponent<Camera>();
            }
            cam.orthographic = true;
            cam.orthographicSize = 48f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = BoardTheme.Background;
            // At z = -10 the camera sits in front of the board at z = 0 and the grid at z = 3.
            cam.transform.position = new Vector3(0, 0, -10f);
            cam.transform.rotation = Quaternion.identity;
            return cam;
        }
    }
}

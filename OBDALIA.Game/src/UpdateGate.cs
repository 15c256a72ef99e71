/*
 * Runs once at launch, before the game scene, to offer a newer build when the server publishes
 * one. Start reads the installed build number and starts Check, which fetches the published
 * version and either loads the game scene or switches to the Asking state. Choosing yes on Android
 * starts Download, which saves the package to the temporary cache and hands it to
 * AndroidInstaller. OnGUI draws every frame from the shared _step, _progress, _downloaded and
 * _trouble fields, which the coroutines write. Every refusal, error or missing answer ends in
 * EnterGame, so the player always gets into the game.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace OBDALIA.Game
{
    /// <summary>
    /// Première scène du jeu (PROTOTYPE).
    ///
    /// Elle interroge le serveur pour savoir s'il y a une version plus récente que celle qui
    /// est installée. S'il y en a une, elle demande au joueur s'il la veut ; sur Android elle la
    /// télécharge puis ouvre l'installeur, ailleurs elle ouvre la page de téléchargement.
    /// Sinon elle laisse passer en silence.
    ///
    /// Pourquoi on demande plutôt que de forcer : Android n'autorise pas un programme à se
    /// remplacer lui-même. La mise à jour passe donc par l'installeur, et le joueur confirme.
    ///
    /// Choix du prototype, à ne pas prévoir sans préciser :
    ///   * on télécharge l'APK ENTIER à chaque mise à jour, et non la différence ;
    ///   * si le joueur refuse, il REVOIT la proposition au lancement suivant ;
    ///   * un téléchargement interrompu ne reprend pas : il repart de zéro.
    ///
    /// Si le serveur est injoignable, on lance le jeu tout de suite : une panne du serveur ne
    /// doit surtout pas empêcher de jouer. En WebGL, on entre directement.
    /// </summary>
    public class UpdateGate : MonoBehaviour
    {
        /// <summary>
        /// Prefix for both the version file and the package path; outside Android the player is
        /// also sent to this address.
        /// </summary>
        public const string BaseUrl = "https://downloads.example/update/";

        // Délai court : un serveur lent ne doit pas transformer le lancement en attente.
        private const int TimeoutSeconds = 3;

        /// <summary>Scène du jeu.</summary>
        public string GameScene = "SampleScene";

        /// <summary>Logo affiché pendant l'attente.</summary>
        public Texture2D Logo;

        /// <summary>
        /// Current state of the screen: the coroutines set it and OnGUI picks what to draw from it.
        /// </summary>
        private Step _step = Step.Checking;
        /// <summary>
        /// Parsed version.json; Download, DrawAsking and Megabytes read it only after Check has set
        /// it.
        /// </summary>
        private PublishedVersion _published;
        /// <summary>
        /// Download progress in 0..1, copied each frame from the request so OnGUI can draw the bar.
        /// </summary>
        private float _progress;
        /// <summary>
        /// Message shown by DrawFailed, set by Fail or by the installer call's out parameter.
        /// </summary>
        private string _trouble;
        /// <summary>
        /// Installed build number; int.MaxValue when it cannot be read, so no published build ever
        /// counts as newer.
        /// </summary>
        private int _installed;
        /// <summary>
        /// Unscaled time at which the check began, used to fill the bar while waiting for the
        /// server.
        /// </summary>
        private float _startedAt;
        /// <summary>
        /// Bytes received so far, shown in megabytes under the bar.
        /// </summary>
        private long _downloaded;

        /// <summary>
        /// Fichier d'identification du build, à la racine du dossier d'application.
        /// </summary>
        public const string BuildStampFile = "build.txt";

        private enum Step
        {
            Checking,   // on interroge le serveur
            Asking,     // on propose la mise à jour
            Downloading,
            Installing,
            Failed,     // on n'a pas pu, on laisse entrer
        }

        // --- Entrée dans le jeu ------------------------------------------------

        private void Start()
        {
            // WebGL : pas de mise à jour à proposer, on entre tout de suite.
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                // The game scene loads at once, and no check coroutine is started on this
                // platform.
                EnterGame();
                return;
            }

            // Both values are read before the request starts: _installed is compared with the
            // published build, and _startedAt times the waiting bar.
            _installed = InstalledBuild();
            _startedAt = Time.unscaledTime;
            StartCoroutine(Check());
        }

        private IEnumerator Check()
        {
            // The using block disposes of the request whether the method enters the game or goes
            // on to compare builds.
            using (var request = UnityWebRequest.Get(BaseUrl + "version.json"))
            {
                request.timeout = TimeoutSeconds;
                yield return request.SendWebRequest();

                // A timeout, a network error or an HTTP error all take this path and skip the
                // update.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    EnterGame(); // pas de réseau, pas de mise à jour : on joue
                    yield break;
                }

                // Malformed JSON leaves _published null, so the check below treats it like having
                // no update.
                try { _published = JsonUtility.FromJson<PublishedVersion>(request.downloadHandler.text); }
                catch (Exception) { _published = null; }
            }

            // Example: installed 41 and published 42 leads to Asking. Installed 42 and published
            // 42, or an unreadable installed number (int.MaxValue), loads the game.
            if (_published == null || _published.build <= _installed)
            {
                EnterGame(); // déjà à jour
                yield break;
            }

            // Nothing else happens here; the next OnGUI draws the question and the buttons.
            _step = Step.Asking;
        }

        private IEnumerator Download()
        {
            _step = Step.Downloading;
            // The published path is appended to BaseUrl as it is, but only its last segment names
            // the local file.
            string file = string.IsNullOrEmpty(_published.apk) ? "TheFirstGate.apk" : _published.apk;
            // Seul le nom du fichier compte sur le disque : il reste dans le dossier temporaire.
            string local = Path.GetFileName(file);
            // A path that ends in a separator, or is just "." or "..", has no usable file name and
            // would point at the cache folder itself, so the default name is used.
            if (string.IsNullOrEmpty(local) || local == "." || local == "..")
                local = "TheFirstGate.apk";
            // Download is only reachable through the Android branch of DrawAsking, so the
            // temporary cache is the folder the installer is given.
            string target = Path.Combine(Application.temporaryCachePath, local);

            using (var request = UnityWebRequest.Get(BaseUrl + file))
            {
                // Writing straight to disk avoids holding the whole package in memory; an aborted
                // request removes the partial file.
                request.downloadHandler = new DownloadHandlerFile(target) { removeFileOnAbort = true };
                var sent = request.SendWebRequest();

                // Polling once per frame lets OnGUI show progress. downloadedBytes is an unsigned
                // count, cast to long for the field.
                while (!sent.isDone)
                {
                    _progress = request.downloadProgress;
                    _downloaded = (long)request.downloadedBytes;
                    yield return null;
                }

                if (request.result != UnityWebRequest.Result.Success)
                {
                    // On ne relance pas en arrière-plan : on laisse jouer. La proposition revient
                    // au lancement suivant (le numéro installé est toujours l'ancien).
                    Fail("Le téléchargement n'a pas abouti.");
                    yield break;
                }
            }

            // State changes before the installer call, so the player sees the installing message.
            _step = Step.Installing;
            yield return null; // laisse l'écran passer à l'état "Installing"
            // A false return keeps the reason the installer gave in _trouble and shows the failure
            // box.
            if (!AndroidInstaller.Open(target, out _trouble))
                _step = Step.Failed;
        }

        private void Fail(string reason)
        {
            _trouble = reason;
            _step = Step.Failed;
        }

        private void EnterGame()
        {
            SceneManager.LoadScene(GameScene);
        }

        // --- Numéro de l'installation ------------------------------------------

        private static bool CanInstall => Application.platform == RuntimePlatform.Android;

        /// <summary>
        /// Returns the number compared with the published build: the build stamp file outside
        /// Android, or the package versionCode from the Java PackageManager on Android.
        /// </summary>
        private static int InstalledBuild()
        {
            try
            {
                // Hors Android, pas de pont Java : le numéro est celui du fichier d'identification.
                if (!CanInstall)
                    return int.Parse(File.ReadAllText(Path.Combine(Application.dataPath, BuildStampFile)).Trim());
                // Reaches the current Android activity through the Unity player class to ask for
                // this package's information; each Java object is disposed of by its using.
                using (var unity = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (var activity = unity.GetStatic<AndroidJavaObject>("currentActivity"))
                using (var manager = activity.Call<AndroidJavaObject>("getPackageManager"))
                {
                    string package = activity.Call<string>("getPackageName");
                    using (var info = manager.Call<AndroidJavaObject>("getPackageInfo", package, 0))
                        return info.Get<int>("versionCode");
                }
            }
            catch (Exception)
            {
                // Any failure (missing file, unparsable text, Java error) returns the largest int
                // so that Check never offers an update.
                return int.MaxValue; // impossible de savoir : on ne propose rien
            }
        }

        // --- Écran d'attente ---------------------------------------------------

        private GUIStyle _centered;
        private GUIStyle _title;

        private void OnGUI()
        {
            // All drawing uses logical units: the matrix scales them by UiScale, so width and
            // height are the screen size divided by that factor.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                                       Vector3.one * ScreenMetrics.UiScale);
            float width = Screen.width / ScreenMetrics.UiScale;
            float height = Screen.height / ScreenMetrics.UiScale;

            FillScreen(new Rect(0, 0, width, height), BoardTheme.Background);
            float top = DrawIdentity(width, height);

            // The box is taller outside Android because DrawAsking adds an explanation about the
            // browser there.
            float gap = CanInstall ? 180f : 215f;
            float panelWidth = Mathf.Min(420f, width - 48f);
            // The panel is centred and at most 420 wide. Its top sits 20 below the title, raised
            // so the box stays 12 above the bottom, but never closer than 8 to the title. Example:
            // title ends at 200, height 600, gap 180 gives min(220, 408) = 220. With height 350,
            // min(220, 158) = 158 is raised to 208.
            float left = (width - panelWidth) * 0.5f;
            // Entre le titre et le bas, et jamais assez haut pour être rogné par le titre.
            float topPanel = Mathf.Max(top + 8f, Mathf.Min(top + 20f, height - gap - 12f));

            // While checking, the bar fills over the 3-second timeout; DrawWorking clamps it, so
            // it stays full if the server answers late.
            if (_step == Step.Checking)
            {
                DrawWorking(left, topPanel, panelWidth, "Recherche d'une mise à jour…",
                            (Time.unscaledTime - _startedAt) / TimeoutSeconds);
                return;
            }
            if (_step == Step.Downloading)
            {
                DrawWorking(left, topPanel, panelWidth, "Téléchargement de la mise à jour…",
                            _progress, Megabytes());
                return;
            }
            if (_step == Step.Installing)
            {
                DrawWorking(left, topPanel, panelWidth, "Ouverture de l'installeur…", 1f);
                return;
            }

            // Demande ou revers : une boîte générique.
            var box = new Rect(left, topPanel, panelWidth, gap);
            // Asking and Failed share this box; its height is the same gap used to place it above.
            FillScreen(box, BoardTheme.Panel);
            GUI.contentColor = BoardTheme.UiText;

            // The layout area is inset 16 on each side and 14 top and bottom, so GUILayout flows
            // inside the panel.
            GUILayout.BeginArea(new Rect(box.x + 16f, box.y + 14f, box.width - 32f, box.height - 28f));
            if (_step == Step.Asking) DrawAsking(); else DrawFailed();
            GUILayout.EndArea();
        }

        /// <summary>Une icône qui tourne, une barre de progression et un libellé.</summary>
        private void DrawWorking(float left, float top, float width, string what, float progress,
                                 string detail = null)
        {
            // Stacks, from top to bottom: the spinning icon, an 8-high bar 20 below it, the label,
            // then an optional detail line.
            const float size = 34f;                         // la roue
            var icon = new Rect(left + (width - size) * 0.5f, top, size, size);

            // Giratoire autour de son centre, en espace écran : c'est la matrice d'interface qui
            // ramène tout en repère logique, d'où le facteur.
            Matrix4x4 before = GUI.matrix;
            // The pivot is multiplied by UiScale because RotateAroundPivot works in screen space
            // under the scaling matrix; it turns 200 degrees per second of unscaled time.
            GUIUtility.RotateAroundPivot(Time.unscaledTime * 200f, icon.center * ScreenMetrics.UiScale);
            Color reset = GUI.color;
            GUI.color = BoardTheme.UiText;
            GUI.DrawTexture(icon, ToolIcons.Of(ToolIcon.Rotate, 96), ScaleMode.ScaleToFit);
            GUI.color = reset;
            // Restoring the saved matrix keeps the bar and labels from being rotated.
            GUI.matrix = before;

            var bar = new Rect(left, top + size + 20f, width, 8f);
            FillScreen(bar, BoardTheme.SignalOff);
            // The lit part is the bar width times the clamped progress; for example, 0.25 on a
            // 420-wide bar fills 105.
            FillScreen(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(progress), bar.height),
                       BoardTheme.SignalOn);

            var saved = GUI.contentColor;
            GUI.contentColor = BoardTheme.UiText;
            GUI.Label(new Rect(left, bar.yMax + 8f, width, 22f), what, Centered);
            if (detail != null)
                GUI.Label(new Rect(left, bar.yMax + 30f, width, 22f), detail, Centered);
            GUI.contentColor = saved;
        }

        private string Megabytes()
        {
            float mb = _downloaded / 1048576f;
            // Example: 5242880 bytes received gives "5.0 Mo". With a published size of 20971520 it
            // gives "5.0 Mo sur 20.0 Mo". A missing or non-positive size shows only the received
            // amount.
            return _published == null || _published.size <= 0
                ? mb.ToString("0.0") + " Mo"
                : mb.ToString("0.0") + " Mo sur " +
                  (_published.size / 1048576f).ToString("0.0") + " Mo";
        }

        /// <summary>
        /// Built lazily on first use, which happens inside OnGUI where GUI.skin is read, then
        /// reused every frame.
        /// </summary>
        private GUIStyle Centered => _centered ?? (_centered = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 13,
        });

        private void DrawAsking()
        {
            GUILayout.Label("Nouvelle version disponible");
            GUILayout.Space(6f);
            // Shows the published version and build next to the installed build read at Start.
            GUILayout.Label("Version " + _published.version + " (build " + _published.build +
                            ").\nVous avez le build " + _installed + ".");
            GUILayout.FlexibleSpace();

            if (!CanInstall)
            {
                // Hors Android, pas d'installeur : on renvoie vers la page de téléchargement.
                GUILayout.Label("Le jeu ne peut pas se remplacer lui-même : la page de " +
                                "téléchargement s'ouvrira dans le navigateur.");

                GUILayout.Space(8f);
                GUILayout.BeginHorizontal();
                // Opening the page also loads the game, so the player is not left on this screen
                // after leaving for the browser.
                if (GUILayout.Button("Ouvrir la page", GUILayout.Height(44f)))
                {
                    Application.OpenURL(BaseUrl);
                    EnterGame();
                }
                if (GUILayout.Button("Plus tard", GUILayout.Height(44f))) EnterGame();
                GUILayout.EndHorizontal();
                return;
            }

            GUILayout.Label("Télécharger la mise à jour ?");

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            // After the first click, _step becomes Downloading, so this box is no longer drawn and
            // the button cannot start a second download.
            if (GUILayout.Button("Oui", GUILayout.Height(44f))) StartCoroutine(Download());
            if (GUILayout.Button("Non", GUILayout.Height(44f))) EnterGame();
            GUILayout.EndHorizontal();
        }

        private void DrawFailed()
        {
            // Échec du téléchargement ou de l'installeur : on ne bloque pas le jeu.
            GUILayout.Label("La mise à jour n'a pas pu se faire");
            GUILayout.Space(6f);
            // _trouble can be null if the installer call returned false without a message, so an
            // empty label is drawn then.
            GUILayout.Label(_trouble ?? "");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Continuer sans mettre à jour", GUILayout.Height(44f))) EnterGame();
        }

        // --- Identité : logo et nom ---------------------------------------------

        /// <summary>Dessine logo et nom ; rend la position de départ du panneau.</summary>
        private float DrawIdentity(float width, float height)
        {
            // Logo side is the smallest of 120, 22% of the width and 24% of the height. Example:
            // 400 by 600 gives min(120, 88, 144) = 88, a top pad of max(20, 60) = 60, a title at
            // 156, and a returned 188.
            float logo = Mathf.Min(120f, width * 0.22f, height * 0.24f);
            float pad = Mathf.Max(20f, height * 0.1f);

            if (Logo != null)
                GUI.DrawTexture(new Rect((width - logo) * 0.5f, pad, logo, logo), Logo, ScaleMode.ScaleToFit);

            var saved = GUI.contentColor;
            GUI.contentColor = BoardTheme.UiText;
            float top = pad + logo + 8f;
            // Centred across the full width, in the 24-point Title style.
            GUI.Label(new Rect(0, top, width, 32f), "The First Gate", Title);
            GUI.contentColor = saved;

            return top + 32f;
        }

        private GUIStyle Title => _title ?? (_title = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 24,
        });

        /// <summary>
        /// Paints a plain rectangle by tinting the built-in white texture, then restores the
        /// previous GUI colour for the next drawing.
        /// </summary>
        private static void FillScreen(Rect rect, Color color)
        {
            var saved = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = saved;
        }
    }
}

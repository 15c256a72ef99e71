using System;
using UnityEngine;

namespace OBDALIA.Game
{
    /// <summary>
    /// Passes a downloaded APK to the system installer.
    ///
    /// The file is shared through the app's FileProvider, and the intent is built with the stock
    /// Android classes through JNI.
    ///
    /// Returns <c>false</c> when Android insists on asking permission first: "install unknown apps"
    /// is a per-app switch that the installer cannot grant itself, so the settings screen for it is
    /// opened instead.
    /// </summary>
    public static class AndroidInstaller
    {
        // Suffix appended to the package name to form the FileProvider authority the manifest declares.
        const string AuthoritySuffix = "fileprovider";

        /// <param name="trouble">Set when installation did not start; null when it did.</param>
        /// <returns>False when installation did not start, including when Android wants the user
        /// to grant the install permission first.</returns>
        public static bool Open(string apkPath, out string trouble)
        {
            trouble = null;
            try
            {
                using (var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (var activity = player.GetStatic<AndroidJavaObject>("currentActivity"))
                {
                    // Checked before building the intent, so on API 26+ without the switch the
                    // installer is never started and the player is sent to settings instead.
                    if (!MayInstall(activity))
                    {
                        OpenPermissionSettings(activity);
                        // This message is shown to the player, so it stays in the game's language;
                        // the settings screen is already open when it appears.
                        trouble = "Android demande votre accord pour que le jeu puisse installer des mises à jour. Autorisez-le dans l'écran qui vient de s'ouvrir, puis relancez le jeu.";
                        return false;
                    }
                    Launch(activity, apkPath);
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any JNI failure, including a missing FileProvider class or an unmatched
                // authority, ends here, so Open itself does not throw.
                trouble = "Android a refusé d'ouvrir l'installeur : " + e.Message;
                return false;
            }
        }

        /// <summary>Below API 26 there is no per-app install switch, so installing is allowed.</summary>
        static bool MayInstall(AndroidJavaObject activity)
        {
            using (var version = new AndroidJavaClass("android.os.Build$VERSION"))
            {
                // API 26 is where canRequestPackageInstalls and the per-app switch first exist;
                // calling it below would fail.
                if (version.GetStatic<int>("SDK_INT") < 26) return true;
            }
            using (var packages = activity.Call<AndroidJavaObject>("getPackageManager"))
            {
                // Answers for this app's own switch, not for the device as a whole.
                return packages.Call<bool>("canRequestPackageInstalls");
            }
        }

        /// <summary>Opens the screen where this app is allowed to install updates. Whether the
        /// player granted it is not reported back, so the UI tells them to relaunch afterwards.</summary>
        static void OpenPermissionSettings(AndroidJavaObject activity)
        {
            string package = activity.Call<string>("getPackageName");
            using (var uri = new AndroidJavaClass("android.net.Uri"))
            using (var data = uri.CallStatic<AndroidJavaObject>("parse", "package:" + package))
            using (var intent = new AndroidJavaObject("android.content.Intent",
                "android.settings.MANAGE_UNKNOWN_APP_SOURCES", data))
            {
                activity.Call("startActivity", intent);
            }
        }

        static void Launch(AndroidJavaObject activity, string apkPath)
        {
            // Must match the authority the manifest declares for the FileProvider, or
            // getUriForFile throws and Open reports the exception message.
            string provider = activity.Call<string>("getPackageName") + "." + AuthoritySuffix;
            using (var file = new AndroidJavaObject("java.io.File", apkPath))
            using (var contract = new AndroidJavaClass("androidx.core.content.FileProvider"))
            using (var uri = contract.CallStatic<AndroidJavaObject>(
                "getUriForFile", activity, provider, file))
            using (var intent = new AndroidJavaObject("android.content.Intent",
                "android.intent.action.VIEW"))
            {
                // setDataAndType and addFlags return the Intent itself, so they are called with an
                // object return type to match the Java signature; the returned wrappers are left
                // for the collector.
                intent.Call<AndroidJavaObject>(
                    "setDataAndType", uri, "application/vnd.android.package-archive");
                // READ so the installer can open the URI; NEW_TASK so it starts in its own task.
                intent.Call<AndroidJavaObject>("addFlags", GrantReadUri);
                intent.Call<AndroidJavaObject>("addFlags", NewTask);
                activity.Call("startActivity", intent);
            }
        }

        /// <summary>
        /// Android's FLAG_GRANT_READ_URI_PERMISSION and FLAG_ACTIVITY_NEW_TASK; both are added
        /// through separate addFlags calls, which OR into the intent's flags.
        /// </summary>
        const int GrantReadUri = 1;
        const int NewTask = 0x10000000;
    }
}

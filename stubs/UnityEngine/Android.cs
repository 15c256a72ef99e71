// Stand-in for the Unity engine's Java bridge, and for the Android device behind it. It answers
// exactly the calls the game makes; the device's answers come from settings:
//   OBDALIA_PLATFORM=Android             without it every call throws, as off a phone
//   OBDALIA_ANDROID_VERSION_CODE         the installed build (default 1)
//   OBDALIA_ANDROID_SDK                  the SDK level (default 33)
//   OBDALIA_ANDROID_INSTALL_ALLOWED      0 when the app may not install packages (default 1)
// startActivity prints the intent it was given and changes nothing else.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class AndroidJavaObject : IDisposable
    {
        internal const string PackageName = "fr.obdalia.game";

        internal readonly string ClassName;
        internal readonly Dictionary<string, object> Fields = new Dictionary<string, object>();

        internal AndroidJavaObject(string className, bool isClass)
        {
            if (Application.platform != RuntimePlatform.Android)
                throw new Exception("Java n'est disponible que sur Android : " + className);
            ClassName = className;
        }

        /// <summary>
        /// Only java.io.File and android.content.Intent can be built here, and any other class
        /// throws NoSuchMethodError. Their arguments are kept as fields with no Java object behind
        /// them, whereas Unity calls the Java constructor of any class.
        /// </summary>
        public AndroidJavaObject(string className, params object[] args) : this(className, false)
        {
            switch (className)
            {
                case "java.io.File":
                    Fields["path"] = (string)args[0];
                    break;
                case "android.content.Intent":
                    Fields["action"] = (string)args[0];
                    Fields["data"] = args.Length > 1 ? args[1] : null;
                    Fields["flags"] = 0;
                    break;
                default:
                    throw Unknown("new " + className);
            }
        }

        Exception Unknown(string call) => new Exception("java.lang.NoSuchMethodError: " + call);

        /// <summary>
        /// This reads only PackageInfo.versionCode, taken from the settings, while Unity reads any
        /// Java field through JNI.
        /// </summary>
        public FieldType Get<FieldType>(string fieldName)
        {
            if (ClassName == "android.content.pm.PackageInfo" && fieldName == "versionCode")
                return (FieldType)(object)Settings.GetInt("OBDALIA_ANDROID_VERSION_CODE", 1);
            throw Unknown(ClassName + "." + fieldName);
        }

        public FieldType GetStatic<FieldType>(string fieldName)
        {
            if (ClassName == "com.unity3d.player.UnityPlayer" && fieldName == "currentActivity")
                return (FieldType)(object)new AndroidJavaObject("android.app.Activity", true);
            if (ClassName == "android.os.Build$VERSION" && fieldName == "SDK_INT")
                return (FieldType)(object)Settings.GetInt("OBDALIA_ANDROID_SDK", 33);
            throw Unknown(ClassName + "." + fieldName);
        }

        public ReturnType Call<ReturnType>(string methodName, params object[] args)
        {
            return (ReturnType)Invoke(methodName, args);
        }

        public void Call(string methodName, params object[] args)
        {
            Invoke(methodName, args);
        }

        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args)
        {
            if (ClassName == "android.net.Uri" && methodName == "parse")
                return (ReturnType)(object)Uri((string)args[0]);
            if (ClassName == "androidx.core.content.FileProvider" && methodName == "getUriForFile")
            {
                string authority = (string)args[1];
                if (authority != PackageName + ".fileprovider")
                    throw new Exception("java.lang.IllegalArgumentException: Couldn't find meta-data for provider with authority " + authority);
                string file = (string)((AndroidJavaObject)args[2]).Fields["path"];
                // The URI always places the file under /cache/, whatever its directory, while
                // Android's FileProvider maps the path through the provider's configured paths.
                return (ReturnType)(object)Uri("content://" + authority + "/cache/" + Path.GetFileName(file));
            }
            throw Unknown(ClassName + "." + methodName);
        }

        static AndroidJavaObject Uri(string text)
        {
            var uri = new AndroidJavaObject("android.net.Uri", true);
            uri.Fields["text"] = text;
            return uri;
        }

        object Invoke(string method, object[] args)
        {
            switch (ClassName + "." + method)
            {
                case "android.app.Activity.getPackageName":
                    return PackageName;
                case "android.app.Activity.getPackageManager":
                    return new AndroidJavaObject("android.content.pm.PackageManager", true);
                case "android.content.pm.PackageManager.getPackageInfo":
                    if ((string)args[0] != PackageName) throw new Exception("NameNotFoundException: " + args[0]);
                    return new AndroidJavaObject("android.content.pm.PackageInfo", true);
                case "android.content.pm.PackageManager.canRequestPackageInstalls":
                    return Settings.GetInt("OBDALIA_ANDROID_INSTALL_ALLOWED", 1) != 0;
                case "android.content.Intent.setDataAndType":
                    Fields["data"] = args[0];
                    Fields["type"] = (string)args[1];
                    return this;
                case "android.content.Intent.addFlags":
                    Fields["flags"] = (int)Fields["flags"] | (int)args[0];
                    return this;
                case "android.app.Activity.startActivity":
                    var intent = (AndroidJavaObject)args[0];
                    var data = intent.Fields["data"] as AndroidJavaObject;
                    intent.Fields.TryGetValue("type", out object type);
                    Console.WriteLine("startActivity action=" + intent.Fields["action"]
                        + " data=" + (data == null ? "" : data.Fields["text"])
                        + " type=" + (type ?? "")
                        + " flags=0x" + ((int)intent.Fields["flags"]).ToString("x8"));
                    return null;
                default:
                    throw Unknown(ClassName + "." + method);
            }
        }

        /// <summary>
        /// This releases nothing, while Unity's Dispose frees the reference to the Java object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className, true)
        {
        }
    }
}

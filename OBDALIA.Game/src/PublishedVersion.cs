using System;

namespace OBDALIA.Game
{
    /// <summary>
    /// The update server's <c>version.json</c>: the build it publishes and the package to fetch.
    /// </summary>
    [Serializable]
    public class PublishedVersion
    {
        /// <summary>Compared with the installed versionCode; higher means newer.</summary>
        public int build;
        /// <summary>The version name shown to the player.</summary>
        public string version;
        /// <summary>The package's path under <see cref="UpdateGate.BaseUrl"/>.</summary>
        public string apk;
        /// <summary>The package's size in bytes, or 0 when unknown.</summary>
        public long size;
    }
}

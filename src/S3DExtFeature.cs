using System;

namespace Norviren.net.Installer
{
    /// <summary>
    /// Feature offered by the download server
    /// </summary>
    public class S3DExtFeature
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Package on the server, F&lt;id&gt;.&lt;version&gt;.zip
        /// </summary>
        public string FileName => $"F{Id}.{Version}.zip";

        /// <summary>
        /// True when version is greater than the other, comparing each dotted part as a number
        /// </summary>
        public static bool IsGreater(string version, string than)
        {
            return new Version(version) > new Version(than);
        }

        public override string ToString()
        {
            return $"{Name} {Version}";
        }
    }
}

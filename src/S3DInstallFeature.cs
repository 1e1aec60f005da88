using System.Collections.ObjectModel;
using System.Linq;

namespace Norviren.net.Installer
{
    /// <summary>
    /// Feature read from the key
    /// </summary>
    public class S3DInstallFeature
    {
        public string Description { get; set; }
        public string Feature { get; set; }
    }

    public class S3DInstallFeatureCollection : Collection<S3DInstallFeature>
    {
        /// <summary>
        /// Check the key holds a feature, F&lt;id&gt;
        /// </summary>
        public bool Contains(string Feature)
        {
            return this.Any(f => f.Feature == Feature);
        }
    }
}

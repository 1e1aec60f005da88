/*
 * Feature type bound to number 0 through the S3DFeature base constructor.
 */
using Norviren.net.HASP;

namespace Norviren.net.Installer.Helpers
{
    internal class Hasp0 : S3DFeature
    {
        public Hasp0() : base(0)
        {
        }
    }
}

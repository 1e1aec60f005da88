// Stand-in for Norviren.net.HASP, the vendor's HASP key library, which needs the Sentinel runtime
// and a hardware key. It is a licence check: this stand-in always answers as with no key attached.
namespace Norviren.net.HASP
{
    public class S3DFeature
    {
        public enum HASP_STATUS_CODE
        {
            HASP_STATUS_OK = 0,
            HASP_KEY_NOT_FOUND
        }

        public S3DFeature() : this(0)
        {
        }

        public S3DFeature(int featureId)
        {
            Status = HASP_STATUS_CODE.HASP_KEY_NOT_FOUND;
        }

        public string Name { get; set; }
        public string ReadingError { get; set; }
        public HASP_STATUS_CODE Status { get; private set; }

        /// <summary>
        /// Logs in to the key for this feature: no key is ever found.
        /// </summary>
        public HASP_STATUS_CODE FlushLicense()
        {
            Status = HASP_STATUS_CODE.HASP_KEY_NOT_FOUND;
            return Status;
        }

        /// <summary>
        /// Reads the features of the attached key: with no key, none.
        /// </summary>
        public static int[] GetActiveFeatures(out string[] FeatureNames, out string[] ids)
        {
            FeatureNames = ids = new string[0];
            return new int[0];
        }
    }
}

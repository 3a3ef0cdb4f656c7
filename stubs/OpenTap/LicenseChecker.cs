// Stand-in for the maker's licence service. It has no licences to give: every check is refused.
using System.ComponentModel;

namespace OpenTap
{
    public class LicenseChecker
    {
        /// <summary> Always throws: no licence is available from this stand-in. </summary>
        public void Check()
        {
            throw new LicenseException(typeof(LicenseChecker), this, "No valid license found for the REST-API plugin.");
        }
    }
}

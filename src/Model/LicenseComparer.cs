using System.Collections.Generic;

namespace Tekla.Technology.Licenses.Model
{
    /// <summary>
    /// Compares licences as License.Equals does, by their three ids.
    /// </summary>
    public class LicenseComparer : IEqualityComparer<License>
    {
        public bool Equals(License x, License y)
        {
            if (x == null)
                return y == null;
            return x.Equals(y);
        }

        public int GetHashCode(License license)
        {
            return (license.ActivationId + "|" + license.FulfillmentId + "|" + license.ProductId).GetHashCode();
        }
    }
}

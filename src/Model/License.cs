/*
 * Holds one license record, built either empty or from a LicenseStruct whose strings are trimmed
 * and parsed into typed values. The struct constructor takes Version and Configuration from
 * ProductId, sets an unparseable expiration to DateTime.MaxValue, and reads StartDate from a
 * START= token in FeatureLines when one is present. IsBroken is computed from three TrustFlags
 * bits, and equality compares only the three identifier strings.
 */
using System;
using System.Linq;
using Tekla.Technology.Licenses.Service;

namespace Tekla.Technology.Licenses.Model
{
    public class License : IEquatable<License>
    {
        public DateTime Expiration { get; set; }
        public bool IsDisabled { get; set; }
        public int TrustFlags { get; set; }
        public int Id { get; set; }
        public string ActivationId { get; set; }
        public string FulfillmentId { get; set; }
        public string ProductId { get; set; }
        public string DeductionInfo { get; set; }
        public string Server { get; set; }
        public string Type { get; set; }
        public string OrderId { get; set; }
        public string FeatureLines { get; set; }
        public int DeductionCount { get; set; }
        public int Hybrid { get; set; }
        public int ValidDeductionCount { get; set; }
        public string Description { get; set; }
        public int Quantity { get; set; }
        public int FulfillmentType { get; set; }
        public string Configuration { get; set; }
        public string Version { get; set; }
        ///<summary>
        /// Starting date of floating day license
        ///</summary>
        public DateTime StartDate { get; set; }
        ///<summary>
        /// Checks the trust flags, which tell if license is broken.
        ///</summary>
        public bool IsBroken
        {
            get
            {
                // Each of bits 1, 2 and 4 must be set, and any clear bit marks the license broken:
                // TrustFlags 7 is not broken, while 5 has bit 2 clear and is broken.
                bool isClockWrongTimeBroken = (this.TrustFlags & 1) == 0;
                bool isClockBroken         = (this.TrustFlags & 2) == 0;
                bool isLicenseBroken       = (this.TrustFlags & 4) == 0;
                return isClockWrongTimeBroken || isClockBroken || isLicenseBroken;
            }
        }
        public License()
        {
            // Non-null defaults let Equals call Equals on these identifiers without a null check.
            ActivationId = string.Empty;
            FulfillmentId = string.Empty;
            ProductId = string.Empty;
            Expiration = DateTime.MinValue;
        }
        ///<summary>
        /// Used for converting LicenseStruct to License object
        ///</summary>
        public License(LicenseStruct ls)
        {
            IsDisabled = ls.IsDisabled;
            TrustFlags = ls.TrustFlags;
            ActivationId = ls.ActivationId;
            FulfillmentId = ls.FulfillmentId;
            ProductId = ls.ProductId;
            Hybrid = ls.Hybrid;
            DeductionCount = ls.DeductionCount;
            DeductionInfo = ls.DeductionInfo.Trim();
            FeatureLines = ls.FeatureLines.Trim().Replace('\t', ' ');
            OrderId = ls.OrderId;
            Server = ls.Server;
            Type = ls.Type;
            ValidDeductionCount = ls.ValidDeductionCount;

            try
            {
                // Version is all text after the nine-character ";VERSION=" marker; for example,
                // "ABCDEXYZ;VERSION=21" gives "21". Version is still unset here, so the empty
                // check passes.
                if (ProductId.IndexOf(";VERSION=") > 0 && string.IsNullOrEmpty(this.Version))
                    this.Version = ProductId.Substring(ProductId.IndexOf(";VERSION=") + 9);
            }
            catch { }
            try
            {
                // Configuration is the text from index 5 up to the marker, which gives "XYZ" for
                // the example above; a marker before index 5 makes Substring throw, and the empty
                // catch leaves Configuration unset.
                if (ProductId.IndexOf(";VERSION=") > 0 && ProductId.Length > 5 && string.IsNullOrEmpty(this.Configuration))
                    Configuration = ProductId.Substring(5, ProductId.IndexOf(";VERSION=") - 5);
            }
            catch { }

            DateTime dt;
            // An expiration that does not parse is treated as never expiring.
            if (!DateTime.TryParse(ls.ExpirationDate, out dt))
            {
                dt = DateTime.MaxValue;
            }

            Expiration = dt;
            //From SIL file retrieve the starting date (not in all situations in the string)
            if (FeatureLines.Contains(" START="))
            {
                // Skips the seven characters of " START=" and passes the rest of the feature line
                // on, so ParseDate must cut off what follows the date.
                string startDateString = FeatureLines.Substring(FeatureLines.IndexOf(" START=") + 7);
                StartDate = ParseDate(startDateString);
            }
        }

        private DateTime ParseDate(string dateString)
        {
            // Only text before the first space is parsed, so a date with nothing after it, or a
            // string starting with a space, yields DateTime.MinValue.
            int posSpace = dateString.IndexOf(" ");
            if (posSpace > 0)
            {
                dateString = dateString.Substring(0, posSpace);
                DateTime outDate;
                if (DateTime.TryParse(dateString, out outDate))
                {
                    return outDate;
                }
            }
            return DateTime.MinValue;
        }
        #region IEquatable<License> Members

        /// <summary>
        /// Checks is the license same, not it's information.
        /// </summary>
        /// <param name="other">Owner.</param>
        public bool Equals(License other)
        {
            if(other == null)
                return false;
            // Identity only: two records with the same three identifiers are equal even if their
            // other fields differ. The comparison is ordinal and case-sensitive.
            return ActivationId.Equals(other.ActivationId) && 
                   FulfillmentId.Equals(other.FulfillmentId) && 
                   ProductId.Equals(other.ProductId);
        }

        #endregion    
    }
}

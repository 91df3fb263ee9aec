using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Tekla.Technology.Licenses.Model
{
    /// <summary>
    /// Reads the licences granted in a product identification file: plain XML whose root holds
    /// one License element a licence, its attributes named as LicenseStruct's fields, plus
    /// Description, Quantity and FulfillmentType.
    /// </summary>
    public static class LicenseStorage
    {
        public enum FileReadStatus
        {
            OK,
            Locked,
            Failed,
            DecryptingAid
        }

        /// <summary>
        /// A file that is not such XML gives Failed and no licences. An element without a
        /// ProductId, or with a number that does not parse, is left out and the read gives
        /// DecryptingAid. An IOException is passed on to the caller.
        /// </summary>
        public static FileReadStatus DoFileRead(string filename, out List<License> licenses)
        {
            licenses = new List<License>();
            XDocument document;
            try
            {
                document = XDocument.Load(filename);
            }
            catch (XmlException)
            {
                return FileReadStatus.Failed;
            }

            FileReadStatus status = FileReadStatus.OK;
            foreach (XElement element in document.Root.Elements("License"))
            {
                License license = ReadLicense(element);
                if (license == null)
                {
                    status = FileReadStatus.DecryptingAid;
                }
                else
                {
                    licenses.Add(license);
                }
            }
            return status;
        }

        /// <summary>
        /// Returns null when the element cannot be read.
        /// </summary>
        private static License ReadLicense(XElement element)
        {
            LicenseStruct ls = new LicenseStruct();
            ls.ProductId = (string)element.Attribute("ProductId");
            if (string.IsNullOrEmpty(ls.ProductId))
                return null;
            ls.ActivationId = Text(element, "ActivationId");
            ls.FulfillmentId = Text(element, "FulfillmentId");
            ls.ExpirationDate = Text(element, "ExpirationDate");
            ls.Server = Text(element, "Server");
            ls.DeductionInfo = Text(element, "DeductionInfo");
            ls.OrderId = Text(element, "OrderId");
            ls.FeatureLines = Text(element, "FeatureLines");
            ls.Type = Text(element, "Type");

            int quantity, fulfillmentType;
            if (!Number(element, "Hybrid", out ls.Hybrid) ||
                !Number(element, "DeductionCount", out ls.DeductionCount) ||
                !Number(element, "ValidDeductionCount", out ls.ValidDeductionCount) ||
                !Number(element, "TrustFlags", out ls.TrustFlags) ||
                !Number(element, "Quantity", out quantity) ||
                !Number(element, "FulfillmentType", out fulfillmentType))
                return null;

            string isDisabled = (string)element.Attribute("IsDisabled");
            if (isDisabled != null && !bool.TryParse(isDisabled, out ls.IsDisabled))
                return null;

            License license = new License(ls);
            license.Description = Text(element, "Description");
            license.Quantity = quantity;
            license.FulfillmentType = fulfillmentType;
            return license;
        }

        private static string Text(XElement element, string name)
        {
            return (string)element.Attribute(name) ?? string.Empty;
        }

        /// <summary>
        /// An absent attribute is 0; false when the attribute is not a whole number.
        /// </summary>
        private static bool Number(XElement element, string name, out int value)
        {
            string text = (string)element.Attribute(name);
            if (text == null)
            {
                value = 0;
                return true;
            }
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}

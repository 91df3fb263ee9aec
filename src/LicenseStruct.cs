/*
 * A plain value type holding the fields of one license record, with no behavior; as a struct it is
 * copied on assignment.
 */
using System;

namespace Tekla.Technology.Licenses
{
    public struct LicenseStruct
    {
        public int Hybrid;
        public int DeductionCount;
        public bool IsDisabled;
        public string ActivationId;
        public string ProductId;
        public string FulfillmentId;
        public string ExpirationDate;
        public int ValidDeductionCount;
        public int TrustFlags;
        public string Server;
        public string DeductionInfo;
        public string OrderId;
        public string FeatureLines;
        public string Type;
    };
}

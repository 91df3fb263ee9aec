/*
 * Checks how License derives its values from a LicenseStruct, and how LicenseStorage turns a
 * ProductIdentification XML file into License objects. Each license is built through Make, which
 * sets every other struct field to an empty string, so a test changes only the field it checks.
 * The storage tests write XML to a temporary file and read it back through DoFileRead, which
 * returns a status along with the licenses it could read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Tekla.Technology.Licenses.Model;
using Xunit;

namespace Tekla.Technology.Licenses.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// TrustFlags defaults to 7, which has all three low bits set, so a license made here is
        /// not broken unless a test passes other flags.
        /// </summary>
        private static License Make(string productId, string expiration = "", string featureLines = "", int trustFlags = 7)
        {
            LicenseStruct ls = new LicenseStruct
            {
                ActivationId = "", ProductId = productId, FulfillmentId = "", ExpirationDate = expiration,
                TrustFlags = trustFlags, Server = "", DeductionInfo = "", OrderId = "", FeatureLines = featureLines, Type = ""
            };
            return new License(ls);
        }

        [Fact]
        public void VersionAndConfigurationComeFromTheProductId()
        {
            // For this id, Configuration is XYZ, the text after the first five characters up to
            // the semicolon, and Version is 2, the text after VERSION=. When the marker is
            // missing, both are null.
            License license = Make("ABCDEXYZ;VERSION=2");
            Assert.Equal("XYZ", license.Configuration);
            Assert.Equal("2", license.Version);

            License noMarker = Make("ABCDEXYZ");
            Assert.Null(noMarker.Version);
            Assert.Null(noMarker.Configuration);
        }

        [Fact]
        public void StartDateIsReadFromTheFeatureLinesOnlyBeforeASpace()
        {
            // START is read when a space follows its value, as here before SIGN. When the value
            // ends the text it is not read and gives DateTime.MinValue, and a missing START leaves
            // the default date.
            Assert.Equal(new DateTime(2026, 3, 1), Make("P", featureLines: "INCREMENT x\tSTART=2026-03-01 SIGN=1").StartDate);
            Assert.Equal(DateTime.MinValue, Make("P", featureLines: "INCREMENT x START=2026-03-01").StartDate);
            Assert.Equal(default(DateTime), Make("P", featureLines: "INCREMENT x").StartDate);
        }

        [Fact]
        public void AnUnreadableExpirationNeverExpires()
        {
            // Text that is not a date gives DateTime.MaxValue, so such a license never expires.
            Assert.Equal(DateTime.MaxValue, Make("P", expiration: "permanent").Expiration);
            Assert.Equal(new DateTime(2027, 1, 31), Make("P", expiration: "2027-01-31").Expiration);
        }

        [Fact]
        public void AnyClearTrustBitMarksTheLicenseBroken()
        {
            // 7 sets bits 1, 2 and 4. 3 lacks bit 4 and 6 lacks bit 1, and either missing bit
            // marks the license broken.
            Assert.False(Make("P", trustFlags: 7).IsBroken);
            Assert.True(Make("P", trustFlags: 3).IsBroken);
            Assert.True(Make("P", trustFlags: 6).IsBroken);
        }
    }

    public class LicenseStorageTests : IDisposable
    {
        private readonly string _file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_file);
        }

        [Fact]
        public void AProductIdentificationFileGivesItsLicenses()
        {
            File.WriteAllText(_file,
                "<ProductIdentification>" +
                "<License ProductId=\"ABCDEFULL;VERSION=2026\" ActivationId=\"A1\" ExpirationDate=\"2027-06-30\" Description=\"Full\" Quantity=\"3\" FulfillmentType=\"1\" TrustFlags=\"7\" />" +
                "<License ProductId=\"ABCDEVIEW;VERSION=2026\" IsDisabled=\"true\" />" +
                "</ProductIdentification>");
            List<License> licenses;
            Assert.Equal(LicenseStorage.FileReadStatus.OK, LicenseStorage.DoFileRead(_file, out licenses));
            Assert.Equal(2, licenses.Count);
            Assert.Equal("FULL", licenses[0].Configuration);
            Assert.Equal("A1", licenses[0].ActivationId);
            Assert.Equal(new DateTime(2027, 6, 30), licenses[0].Expiration);
            Assert.Equal("Full", licenses[0].Description);
            Assert.Equal(3, licenses[0].Quantity);
            Assert.Equal(1, licenses[0].FulfillmentType);
            Assert.True(licenses[1].IsDisabled);
            Assert.Equal(string.Empty, licenses[1].FeatureLines);
        }

        [Fact]
        public void AFileThatIsNotXmlFails()
        {
            File.WriteAllText(_file, "not a product identification file");
            List<License> licenses;
            // Text that is not XML gives Failed together with an empty list, not null.
            Assert.Equal(LicenseStorage.FileReadStatus.Failed, LicenseStorage.DoFileRead(_file, out licenses));
            Assert.Empty(licenses);
        }

        [Fact]
        public void UnreadableElementsAreLeftOut()
        {
            File.WriteAllText(_file,
                "<ProductIdentification>" +
                "<License Description=\"no product id\" />" +
                "<License ProductId=\"P1\" Quantity=\"many\" />" +
                "<License ProductId=\"P2\" Quantity=\"1\" />" +
                "</ProductIdentification>");
            List<License> licenses;
            // Elements with no ProductId, or with a Quantity that is not a number, are left out,
            // and the status is then DecryptingAid instead of OK.
            Assert.Equal(LicenseStorage.FileReadStatus.DecryptingAid, LicenseStorage.DoFileRead(_file, out licenses));
            Assert.Equal("P2", Assert.Single(licenses).ProductId);
        }
    }
}

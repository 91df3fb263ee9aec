/*
 * Tests Launcher and LicenseRepository against a licensing library whose trusted storage is a temp
 * file of tab-separated licence lines, named to the library through the LBT_TRUSTED_STORAGE
 * environment variable. Each test writes its lines, calls LibraryInit, then reads, borrows or
 * returns and checks the result codes and GetLastErrorString's text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Tekla.Technology.Licenses.Model;
using Xunit;

namespace Tekla.Technology.Licenses.Tests
{
    /// <summary>
    /// Runs Launcher, and LicenseRepository through it, on the licensing stand-in in stubs/.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Binds libc's setenv, which changes the process's own environment; overwrite 1 replaces
        /// any earlier value.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets its own temp
        /// file and Launcher.
        /// </summary>
        private readonly string _storage = Path.GetTempFileName();
        private readonly Launcher _launcher = new Launcher();

        /// <summary>
        /// Always writes the lines into _storage but points the variable at path, so a test can
        /// name a file that does not exist.
        /// </summary>
        private void UseStorage(string path, params string[] lines)
        {
            File.WriteAllLines(_storage, lines);
            setenv("LBT_TRUSTED_STORAGE", path, 1);
        }

        /// <summary>
        /// Clears the variable and deletes the temp file after each test, so the next test starts
        /// with no storage set.
        /// </summary>
        public void Dispose()
        {
            setenv("LBT_TRUSTED_STORAGE", "", 1);
            File.Delete(_storage);
        }

        [Fact]
        public void BorrowedLicensesAreReadUntil106()
        {
            // The asserts below expect the product id, its VERSION part, the fulfillment id, the
            // expiry date and the feature line's START date to be read from the first line. The
            // second line is expected to come back disabled and broken, with its permanent expiry
            // read as DateTime.MaxValue.
            UseStorage(_storage,
                "0\t1\t0\tACT-1\tABCDEFULL;VERSION=2026\tFUL-1\t2027-01-31\t1\t7\t27001@here\t\tORD-1\tINCREMENT full START=2026-01-01 SIGN=0\tfloating",
                "0\t1\t1\tACT-2\tABCDEVIEW;VERSION=2025\tFUL-2\tpermanent\t1\t3\t27001@here\t\tORD-2\t\tfloating");
            Assert.Equal(0, _launcher.LibraryInit());

            License first, second, past;
            Assert.Equal(0, _launcher.ReadNextBorrowedFromMemory(out first, 0));
            Assert.Equal(0, _launcher.ReadNextBorrowedFromMemory(out second, 1));
            // Index 2 is one past the two lines, so the read gives 106 and a null licence.
            Assert.Equal(106, _launcher.ReadNextBorrowedFromMemory(out past, 2));

            Assert.Equal("ABCDEFULL;VERSION=2026", first.ProductId);
            Assert.Equal("2026", first.Version);
            Assert.Equal("FUL-1", first.FulfillmentId);
            Assert.Equal(new DateTime(2027, 1, 31), first.Expiration);
            Assert.Equal(new DateTime(2026, 1, 1), first.StartDate);
            Assert.True(second.IsDisabled);
            Assert.True(second.IsBroken);
            Assert.Equal(DateTime.MaxValue, second.Expiration);
            Assert.Null(past);
            // Null asks for the status text without a licence file; the text is expected to
            // mention the second licence's fulfillment id.
            Assert.Contains("FUL-2", _launcher.GetLicenseStatuses(null));
        }

        [Fact]
        public void ALicenceStoredTwiceIsListedOnce()
        {
            string line = "0\t1\t0\tACT-1\tABCDEFULL;VERSION=2026\tFUL-1\t2027-01-31\t1\t7\t27001@here\t\tORD-1\t\tfloating";
            // Of the three lines, two are identical; each licence is expected to be listed once,
            // in stored order, FUL-1 then FUL-2.
            UseStorage(_storage, line, line, line.Replace("FUL-1", "FUL-2"));
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            List<License> listed = null;
            using (LicenseRepository repository = new LicenseRepository())
            {
                Assert.Equal(0, repository.Launcher.LibraryInit());
                // A null event argument is skipped, so listed keeps the last non-null list.
                repository.BorrowedLicensesLoaded += (sender, e) => { if (e != null) listed = e.NewLicenses; };
                repository.ViewBorrowed();
            }

            Assert.Equal(new[] { "FUL-1", "FUL-2" }, listed.Select(l => l.FulfillmentId));
        }

        [Fact]
        public void AnUnreadableLineGivesAnError()
        {
            // The second field holds the word one where the other tests have a digit, so the first
            // line cannot be read; the error is expected to call it entry 1.
            UseStorage(_storage, "0\tone\t0\tACT-1\tP\tFUL-1\t2027-01-31\t1\t7\ts\t\t\t\tt");
            Assert.Equal(0, _launcher.LibraryInit());
            License license;
            int result = _launcher.ReadNextBorrowedFromMemory(out license, 0);
            Assert.NotEqual(0, result);
            Assert.NotEqual(106, result);
            Assert.Contains("entry 1", _launcher.GetLastErrorString());
        }

        [Fact]
        public void AStorageThatCannotBeReadFailsInitialization()
        {
            string missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The variable points at a random path that does not exist, while the lines still go
            // to _storage; LibraryInit must fail and name that path.
            UseStorage(missing);
            Assert.NotEqual(0, _launcher.LibraryInit());
            Assert.Contains(missing, _launcher.GetLastErrorString());
        }

        [Fact]
        public void TheServerRefusesBorrowAndReturn()
        {
            UseStorage(_storage);
            Assert.Equal(0, _launcher.LibraryInit());
            License license = new License { ProductId = "ABCDEFULL;VERSION=2026", FulfillmentId = "FUL-9" };

            // With an empty storage the server is expected to refuse rather than time out: the
            // library answers within CallServer's limit, so Timeout stays false, and the error
            // text names the server and the ids.
            Assert.NotEqual(0, _launcher.ServerBorrow("27001@here", license, DateTime.Today.AddDays(7)));
            Assert.Contains("27001@here", _launcher.GetLastErrorString());
            Assert.Contains("ABCDEFULL", _launcher.GetLastErrorString());
            Assert.False(_launcher.Timeout);

            Assert.NotEqual(0, _launcher.ServerReturn(license, "27001@here", license.FulfillmentId));
            Assert.Contains("27001@here", _launcher.GetLastErrorString());
            Assert.Contains("FUL-9", _launcher.GetLastErrorString());
            Assert.False(_launcher.Timeout);
        }
    }
}

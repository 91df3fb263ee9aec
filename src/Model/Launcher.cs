using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Tekla.Technology.Licenses.Model
{
    /// <summary>
    /// The program's bridge to the native licensing client library, which keeps the borrowed
    /// licences in its trusted storage and talks to the licence server.
    /// </summary>
    public class Launcher
    {
        /// <summary>
        /// The native library: lbtlicensing.dll on Windows, liblbtlicensing.so on Linux.
        /// </summary>
        public const string LibraryName = "lbtlicensing";

        /// <summary>
        /// A borrow or return that takes longer than this returns -1 with Timeout set.
        /// </summary>
        private const int ServerTimeLimitSeconds = 120;

        /// <summary>
        /// IsLongProcess is true once a run has taken longer than this.
        /// </summary>
        private const int LongProcessSeconds = 10;

        private readonly Stopwatch _processTimer = Stopwatch.StartNew();

        #region Native functions

        [DllImport(LibraryName, EntryPoint = "LibraryInit", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeLibraryInit();

        [DllImport(LibraryName, EntryPoint = "LibraryCleanup", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NativeLibraryCleanup();

        [DllImport(LibraryName, EntryPoint = "GetLastErrorText", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr NativeGetLastErrorText();

        [DllImport(LibraryName, EntryPoint = "ReadBorrowedLicense", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeReadBorrowedLicense(int index, out LicenseStruct license);

        [DllImport(LibraryName, EntryPoint = "BorrowLicense", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeBorrowLicense(string server, string productId, string activationId, string borrowUntil);

        [DllImport(LibraryName, EntryPoint = "ReturnLicense", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeReturnLicense(string server, string productId, string fulfillmentId);

        [DllImport(LibraryName, EntryPoint = "GetLicenseStatuses", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr NativeGetLicenseStatuses(string licFile);

        #endregion

        /// <summary>
        /// Set when the last borrow or return ran past the time limit.
        /// </summary>
        public bool Timeout { get; private set; }

        public int LibraryInit()
        {
            return NativeLibraryInit();
        }

        public void LibraryCleanup()
        {
            NativeLibraryCleanup();
        }

        public string GetLastErrorString()
        {
            return Marshal.PtrToStringAnsi(NativeGetLastErrorText());
        }

        /// <summary>
        /// Reads entry index of the borrowed licences. Returns 0 when read, 106 past the end of
        /// the list and any other code on an error; license is null unless read.
        /// </summary>
        public int ReadNextBorrowedFromMemory(out License license, int index)
        {
            LicenseStruct ls;
            int result = NativeReadBorrowedLicense(index, out ls);
            license = result == 0 ? new License(ls) : null;
            return result;
        }

        public int ServerBorrow(string server, License license, DateTime borrowUntil)
        {
            string until = borrowUntil.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return CallServer(() => NativeBorrowLicense(server, license.ProductId, license.ActivationId, until));
        }

        public int ServerReturn(License license, string server, string fulfillmentId)
        {
            return CallServer(() => NativeReturnLicense(server, license.ProductId, fulfillmentId));
        }

        /// <summary>
        /// Returns the library's code, or -1 with Timeout set when the call runs past the time
        /// limit.
        /// </summary>
        private int CallServer(Func<int> call)
        {
            Timeout = false;
            Task<int> task = Task.Factory.StartNew(call);
            if (!task.Wait(TimeSpan.FromSeconds(ServerTimeLimitSeconds)))
            {
                Timeout = true;
                return -1;
            }
            return task.Result;
        }

        public void ResetProcessTimer()
        {
            _processTimer.Reset();
            _processTimer.Start();
        }

        public bool IsLongProcess()
        {
            return _processTimer.Elapsed.TotalSeconds > LongProcessSeconds;
        }

        /// <summary>
        /// The library's status text for the licence file; licFile may be null.
        /// </summary>
        public string GetLicenseStatuses(string licFile)
        {
            return Marshal.PtrToStringAnsi(NativeGetLicenseStatuses(licFile));
        }
    }
}

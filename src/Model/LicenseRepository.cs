// File: LicenseRepository.cs
// Project: LicenseBorrowTool

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Tekla.Technology.Licenses.LicenseBorrowTool;
using Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel;

namespace Tekla.Technology.Licenses.Model
{
    /// <summary>
    /// Wraps the native license library behind Launcher and reports all progress through events;
    /// most events are raised with SynchronizationContext.Send on the context captured at
    /// construction, so a worker thread blocks until each handler returns.
    /// </summary>
    public class LicenseRepository : IDisposable
    {
        private Launcher _launcher;
        private List<License> _borrowedLicenses;
        private List<License> _grantedLicenses;
        private LicenseComparer _licenseComparer;
        private string _teklaLicFile;
        /// <summary>
        /// Captured from SynchronizationContext.Current in the constructor, so the repository must
        /// be created on the thread whose handlers should receive the events.
        /// </summary>
        private SynchronizationContext _uiThread;
        private bool _disposed;

        public event EventHandler<LicensesLoadedEventArgs> GrantedLicensesLoaded;
        public event EventHandler<LicensesLoadedEventArgs> BorrowedLicensesLoaded;
        public event EventHandler<LicenseBorrowEventArgs> LicenseBorrowed;
        public event EventHandler<LicenseBorrowEventArgs> LicenseReturned;
        public event EventHandler<LicenseBorrowEventArgs> Initialized;
        public event EventHandler<LicenseBorrowEventArgs> OperationStarted;
        public event EventHandler<LicenseBorrowEventArgs> OperationEnded;
        public event EventHandler<LicenseBorrowEventArgs> OperationError;
        public event EventHandler<LicenseBorrowEventArgs> OperationTimeout;

        /// <summary>
        /// Polled only between licenses in Borrow and Return, so the license in progress always
        /// finishes; LicenseOperationBegin and LicenseOperationDone both reset it to false.
        /// </summary>
        public bool IsCancelRequested { get; set; }

        public string TeklaLicFile
        {
            get { return _teklaLicFile; }
        }

        public Launcher Launcher
        {
            get { return _launcher; }
        }

        public string Server { get; set; }

        /// <summary>
        /// Stays DateTime.MinValue until the first borrowed-list refresh; after that it holds the
        /// time of the latest refresh, including one that ended in an error.
        /// </summary>
        public DateTime LicensesTimestamp { get; set; }

        public LicenseRepository()
        {
            _uiThread = SynchronizationContext.Current;
            _borrowedLicenses = new List<License>();
            _grantedLicenses = new List<License>();
            LicensesTimestamp = DateTime.MinValue;
            Server = Tekla.Technology.Licenses.LicenseBorrowTool.Properties.Settings.Default.Server;
            _licenseComparer = new LicenseComparer();
            _launcher = new Launcher();
        }

        /// <summary>
        /// The registry lookup runs before LibraryInit, so TeklaLicFile is set whichever way
        /// initialization ends.
        /// </summary>
        public void Initialize()
        {
            SetTeklaLicFile();
            int result = _launcher.LibraryInit();
            // Any nonzero code from LibraryInit is reported as InitializationError carrying that
            // code; only zero yields InitializationOk.
            if (result != 0)
            {
                _uiThread.Send(RaiseInitializedEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.InitializationError, result, null));
                return;
            }
            _uiThread.Send(RaiseInitializedEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.InitializationOk, result, null));
        }

        private void RaiseInitializedEvent(object state)
        {
            if (Initialized != null)
            {
                Initialized(this, state as LicenseBorrowEventArgs);
            }
        }

        private void RaiseBorrowedLoadedEvent(object item)
        {
            if (BorrowedLicensesLoaded != null)
            {
                BorrowedLicensesLoaded(this, item as LicensesLoadedEventArgs);
            }
        }

        /// <summary>
        /// Reads borrowed licenses by increasing index until the library returns a nonzero code;
        /// 106 is treated as a normal end of list and turned into 0, and any other code is returned
        /// after an OperationError.
        /// </summary>
        private int RefreshBorrowedLicensesFromTrustedStorage()
        {
            int index = 0;
            int result = 0;
            var readLicenses = new List<License>();
            while (result == 0)
            {
                License license;
                // Example: indices 0, 1 and 2 return 0 and index 3 returns 106, so three licenses
                // are read and the method returns 0.
                result = Launcher.ReadNextBorrowedFromMemory(out license, index++);
                if (result == 0)
                {
                    if (!string.IsNullOrEmpty(license.FulfillmentId))
                    {
                        readLicenses.Add(license);
                        // This per-license notification carries null event args; only the final
                        // raise below passes the collected list.
                        _uiThread.Send(RaiseBorrowedLoadedEvent, null);
                    }
                }
                else if (result != 106)
                {
                    string error = _launcher.GetLastErrorString();
                    _uiThread.Send(RaiseOperationErrorEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.Error, result, error));
                }
            }

            // 106 marks the end of the borrowed list
            if (result == 106)
            {
                result = 0;
            }

            // The list is rebuilt from scratch on each refresh, so licenses no longer reported by
            // the library disappear from it.
            _borrowedLicenses.Clear();
            foreach (License license in readLicenses)
            {
                // When the comparer reports a match, the entry at IndexOf's position is removed
                // and the newer license is appended, which moves it to the end of the list.
                if (_borrowedLicenses.Contains(license, _licenseComparer))
                {
                    int position = _borrowedLicenses.IndexOf(license);
                    _borrowedLicenses.RemoveAt(position);
                    _borrowedLicenses.Add(license);
                }
                else if (!string.IsNullOrEmpty(license.FulfillmentId))
                {
                    _borrowedLicenses.Add(license);
                }
            }

            LicensesTimestamp = DateTime.Now;
            _uiThread.Send(RaiseBorrowedLoadedEvent, new LicensesLoadedEventArgs(_borrowedLicenses));
            return result;
        }

        /// <summary>
        /// The result of the refresh is discarded; OperationEnded with ReadDone is raised whether
        /// or not the read succeeded, and no OperationStarted is raised.
        /// </summary>
        public void ViewBorrowed()
        {
            RefreshBorrowedLicensesFromTrustedStorage();
            LicenseOperationDone(LicenseBorrowEventArgs.ActionType.ReadDone);
        }

        private void RaiseLicenseBorrowedEvent(object item)
        {
            if (LicenseBorrowed != null)
            {
                LicenseBorrowed(this, item as LicenseBorrowEventArgs);
            }
        }

        /// <summary>
        /// Borrows each license in turn; the return value is the code of the last license
        /// attempted, so an error on an earlier license is reported only through OperationError.
        /// Example: A fails with 5, B succeeds, the method returns 0.
        /// </summary>
        public int Borrow(IEnumerable<LicenseViewModel> licenses)
        {
            int result = 0;
            LicenseOperationBegin(LicenseBorrowEventArgs.ActionType.Borrowing);
            foreach (LicenseViewModel license in licenses)
            {
                // The Borrowing notice carries the previous license's result code, which is 0 for
                // the first license.
                _uiThread.Send(RaiseLicenseBorrowedEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.Borrowing, result, null, new List<LicenseViewModel> { license }));
                result = Launcher.ServerBorrow(Server, license.License, license.BorrowUntil);
                if (result == 0)
                {
                    _uiThread.Send(RaiseLicenseBorrowedEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.Borrowed, result, null, new List<LicenseViewModel> { license }));
                }
                else
                {
                    // A timeout stops the whole batch at once and returns -1 without calling
                    // LicenseOperationDone, so OperationEnded is not raised and the cancel flag is
                    // not reset.
                    if (result == -1 || _launcher.Timeout)
                    {
                        _uiThread.Send(RaiseOperationTimeoutEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.Timeout, result, null, new List<LicenseViewModel> { license }));
                        return -1;
                    }
                    // Non-timeout errors are reported and the loop moves on to the next license.
                    string error = _launcher.GetLastErrorString();
                    _uiThread.Send(RaiseOperationErrorEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.Error, result, error, new List<LicenseViewModel> { license }));
                }
                if (IsCancelRequested)
                {
                    break;
                }
            }
            LicenseOperationDone(LicenseBorrowEventArgs.ActionType.Borrowed);
            return result;
        }

        private void RaiseLicenseReturnedEvent(object item)
        {
            if (LicenseReturned != null)
            {
                LicenseReturned(this, item as LicenseBorrowEventArgs);
            }
        }

        /// <summary>
        /// Mirrors Borrow with ServerReturn, passing the license's FulfillmentId to identify the
        /// borrow being returned.
        /// </summary>
        public int Return(IEnumerable<LicenseViewModel> licenses)
        {
            int result = 0;
            LicenseOperationBegin(LicenseBorrowEventArgs.ActionType.Returning);
            foreach (LicenseViewModel license in licenses)
            {
                // Unlike Borrow, these args are built with the single LicenseViewModel rather than
                // a one-item list, so handlers must read them through that constructor's member.
                _uiThread.Send(RaiseLicenseReturnedEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.Returning, result, null, license));
                result = Launcher.ServerReturn(license.License, Server, license.License.FulfillmentId);
                if (result == 0)
                {
                    // Keeps the borrowed list in step with the server after a successful return.
                    _borrowedLicenses.Remove(license.License);
                    _uiThread.Send(RaiseLicenseReturnedEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.Returned, result, null, license));
                }
                else
                {
                    // Same timeout rule as Borrow: -1 is returned straight away and OperationEnded
                    // is skipped.
                    if (result == -1 || _launcher.Timeout)
                    {
                        _uiThread.Send(RaiseOperationTimeoutEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.Timeout, result, null, new List<LicenseViewModel> { license }));
                        return -1;
                    }
                    string error = _launcher.GetLastErrorString();
                    _uiThread.Send(RaiseOperationErrorEvent, new LicenseBorrowEventArgs(LicenseBorrowEventArgs.ActionType.Error, result, error, license));
                }
                if (IsCancelRequested)
                {
                    break;
                }
            }
            LicenseOperationDone(LicenseBorrowEventArgs.ActionType.Returned);
            return result;
        }

        private void RaiseOperationStartedEvent(object state)
        {
            if (OperationStarted != null)
            {
                OperationStarted(this, state as LicenseBorrowEventArgs);
            }
        }

        private void RaiseOperationEndedEvent(object state)
        {
            if (OperationEnded != null)
            {
                OperationEnded(this, state as LicenseBorrowEventArgs);
            }
        }

        private void RaiseOperationErrorEvent(object state)
        {
            if (OperationError != null)
            {
                OperationError(this, state as LicenseBorrowEventArgs);
            }
        }

        private void RaiseOperationTimeoutEvent(object state)
        {
            if (OperationTimeout != null)
            {
                OperationTimeout(this, state as LicenseBorrowEventArgs);
            }
        }

        /// <summary>
        /// The started event is sent only when there are subscribers; the cancel flag is cleared
        /// either way, so a cancel set before the operation begins has no effect.
        /// </summary>
        private void LicenseOperationBegin(LicenseBorrowEventArgs.ActionType type)
        {
            if (OperationStarted != null)
            {
                _uiThread.Send(RaiseOperationStartedEvent, new LicenseBorrowEventArgs(type, 0, null));
            }
            IsCancelRequested = false;
        }

        /// <summary>
        /// Sends OperationEnded with a result code of 0 regardless of how the individual licenses
        /// ended.
        /// </summary>
        private void LicenseOperationDone(LicenseBorrowEventArgs.ActionType type)
        {
            if (OperationEnded != null)
            {
                _uiThread.Send(RaiseOperationEndedEvent, new LicenseBorrowEventArgs(type, 0, null));
            }
            IsCancelRequested = false;
        }

        /// <summary>
        /// Reads the License value from the licensing service key under HKLM; the field stays null
        /// when the key or value is missing or the value is not a string.
        /// </summary>
        private void SetTeklaLicFile()
        {
            _teklaLicFile = null;
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\FLEXlm License Manager\\Tekla Structures Licensing Service");
            if (key != null)
            {
                object value = key.GetValue("License");
                key.Close();
                if (value != null)
                {
                    _teklaLicFile = value as string;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes LibraryCleanup run at most once, whether reached through
        /// Dispose or the finalizer; the disposing argument is not consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                Launcher.LibraryCleanup();
                _disposed = true;
            }
        }

        /// <summary>
        /// Finalizer path: lets LibraryCleanup run even if Dispose was never called.
        /// </summary>
        ~LicenseRepository()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns null when every file read succeeded, otherwise the list of paths that failed.
        /// </summary>
        public List<string> ReadProductIdentification(string path = "")
        {
            List<string> failedFiles = null;
            LicenseStorage.FileReadStatus status;
            // When App.ProductFiles has entries, path is ignored; each successful read replaces
            // the granted list, so the last file read successfully wins.
            if (App.ProductFiles != null && App.ProductFiles.Count > 0)
            {
                foreach (string file in App.ProductFiles)
                {
                    if (!ReadFromFile(file, out status))
                    {
                        if (failedFiles == null)
                        {
                            failedFiles = new List<string>();
                        }
                        failedFiles.Add(file);
                    }
                }
            }
            else if (!ReadFromFile(path + "\\standard.tpi", out status))
            {
                if (failedFiles == null)
                {
                    failedFiles = new List<string>();
                }
                failedFiles.Add(path + "\\standard.tpi");
            }
            return failedFiles;
        }

        /// <summary>
        /// A file that does not exist counts as success with status OK; only an existing file that
        /// cannot be read yields false.
        /// </summary>
        public bool ReadFromFile(string filename, out LicenseStorage.FileReadStatus frs)
        {
            bool success = true;
            frs = LicenseStorage.FileReadStatus.OK;
            if (File.Exists(filename))
            {
                // From here success stays false unless the read returns OK.
                success = false;
                try
                {
                    List<License> licenses;
                    // DoFileRead reports its outcome through the returned status; a status other
                    // than OK leaves _grantedLicenses unchanged.
                    frs = LicenseStorage.DoFileRead(filename, out licenses);
                    if (frs == LicenseStorage.FileReadStatus.OK)
                    {
                        _grantedLicenses = licenses;
                        // Raised directly on the calling thread, not through the captured
                        // synchronization context.
                        if (GrantedLicensesLoaded != null)
                        {
                            GrantedLicensesLoaded(this, new LicensesLoadedEventArgs(_grantedLicenses));
                        }
                        success = true;
                    }
                }
                catch (IOException)
                {
                    // An IOException is reported as Locked; any other exception becomes Failed.
                    frs = LicenseStorage.FileReadStatus.Locked;
                }
                catch
                {
                    frs = LicenseStorage.FileReadStatus.Failed;
                }
            }
            return success;
        }
    }
}

/*
 * Runs a batch of license borrow or return operations on a background task and turns the
 * repository's events into per-license result rows and progress steps for the operation window.
 * Assigning LicenseRepository subscribes the event handlers and starts a task that polls for a
 * slow server. Borrow or ReturnBorrowed then calls the repository and finally CheckOperationState,
 * which ends the progress, sets the final status and, if any error was recorded, writes a zipped
 * report package. Errors and timeouts set _hasErrors, which, once progress has stopped, enables
 * the commands that open the Reports folder or show a text error report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;

using Tekla.Technology.Licenses.Model;
using Tekla.Technology.Licenses.Service;

using Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel;

namespace Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel
{
    public class LicenseOperationViewModel : ViewModelBase, IDisposable
    {
        #region Member variables

        private readonly Service.IDialogService _dialogService;
        private ProgressViewModel _progressViewModel;
        private ObservableCollection<LicenseOperationData> _operationResults = new ObservableCollection<LicenseOperationData>();
        private LicenseRepository _licenseRepository;
        /// <summary>
        /// A new source is created on each Borrow or ReturnBorrowed call, and the previous one is
        /// replaced without being cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private CommandViewModel _browseReportPackagesCommand;
        private CommandViewModel _viewReportCommand;
        private CommandViewModel _cancelOperationCommand;
        /// <summary>
        /// Only the error and timeout handlers write this, and they only set it to true; combined
        /// with stopped progress, it gates both report commands.
        /// </summary>
        private bool _hasErrors = false;
        private bool _isCancelRequested = false;
        private bool _isServerResponseSlow = false;
        /// <summary>
        /// True while BrowseReportPackages or ViewReport is running, so neither report command can
        /// start again during that time.
        /// </summary>
        private bool _isBrowsing = false;

        #endregion

        #region Properties

        public bool IsBrowsing
        {
            get
            {
                return this._isBrowsing;
            }
            set
            {
                // Both report commands read IsBrowsing in their CanExecute, so each of them is
                // told to re-query whenever it flips.
                if (this._isBrowsing != value)
                {
                    this._isBrowsing = value;
                    this.BrowseReportPackagesCommand.OnCanExecuteChanged();
                    this.ViewReportCommand.OnCanExecuteChanged();
                    OnPropertyChanged("IsBrowsing");
                }
            }
        }

        public bool IsCancelRequested
        {
            get
            {
                return this._isCancelRequested;
            }
            private set
            {
                if (this._isCancelRequested != value)
                {
                    this._isCancelRequested = value;

                    // The flag is mirrored into the repository so that a running operation there
                    // can see the cancel request; with no repository set, only this object holds
                    // it.
                    if (this._licenseRepository != null)
                    {
                        this._licenseRepository.IsCancelRequested = value;
                    }

                    this.CancelOperationCommand.OnCanExecuteChanged();
                    OnPropertyChanged("IsCancelRequested");
                }
            }
        }

        public bool IsServerResponseSlow
        {
            get
            {
                return this._isServerResponseSlow;
            }
            // Written from the polling task started in the LicenseRepository setter, not from the
            // UI thread.
            private set 
            {
                if (this._isServerResponseSlow != value)
                {
                    this._isServerResponseSlow = value;
                    OnPropertyChanged("IsServerResponseSlow");
                }
            }
        }

        public string Title { get; set; }

        public ResourceStrings UIStrings
        {
            get { return ResourceStrings.CurrentUIStrings; }
        }

        public LicenseRepository LicenseRepository
        {
            get
            {
                return this._licenseRepository;
            }
            set
            {
                // The value must be non-null and have a Launcher, because the next line uses it at
                // once. The timer is reset before the polling task starts, so IsLongProcess
                // measures from this assignment.
                this._licenseRepository = value;
                this._licenseRepository.Launcher.ResetProcessTimer();
                this.IsCancelRequested = false;

                // The handlers are attached on every assignment; Dispose removes them from
                // whichever repository is current at that time.
                _licenseRepository.LicenseBorrowed += OnLicenseBorrowed;
                _licenseRepository.LicenseReturned += OnLicenseReturned;
                _licenseRepository.OperationStarted += OnOperationStarted;
                _licenseRepository.OperationEnded += OnOperationEnded;
                _licenseRepository.OperationError += OnOperationError;
                _licenseRepository.OperationTimeout += OnOperationTimeout;

                // Cannot do additional operations in design mode, so return.
                if ((bool)DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(DependencyObject)).Metadata.DefaultValue)
                {
                    return;
                }

                // Polls every 5 seconds for as long as progress runs and no cancel is requested.
                // For example, if IsLongProcess turns true on the third poll, about 10 seconds in,
                // the flag stays true until the loop exits, and then it is cleared.
                Task.Factory.StartNew(() =>
                {
                    while (this.Progress.IsInProgress && !this.IsCancelRequested)
                    {
                        this.IsServerResponseSlow = this._licenseRepository.Launcher.IsLongProcess();
                        Thread.Sleep(5000);
                    }
                    this.IsServerResponseSlow = false;
                });
            }
        }

        public ProgressViewModel Progress 
        { 
            get 
            {
                return this._progressViewModel;
            }
            private set
            {
                this._progressViewModel = value;
                OnPropertyChanged("Progress");
            }
        }

        public ObservableCollection<LicenseOperationData> OperationResults 
        { 
            get
            {
                return this._operationResults;
            }
            private set
            {
                this._operationResults = value;
                OnPropertyChanged("OperationResults");
            }
        }
            
        /// <summary>
        /// Computed, with no change notification of its own; OnOperationTimeout and
        /// CheckOperationState raise it explicitly when progress stops.
        /// </summary>
        public bool HasErrorsAndIsNotProcessing
        {
            get
            {
                return this._hasErrors && Progress.IsNotInProgress;
            }
        }

        #endregion
       
        #region Constructors

        /// <summary>
        /// Resolves the dialog service through ServiceLocator, for XAML or other callers that can
        /// only use a parameterless constructor.
        /// </summary>
        public LicenseOperationViewModel() : this(ServiceLocator.Resolve<IDialogService>())
        { }

        public LicenseOperationViewModel(IDialogService dialogService)
        {
            this._dialogService = dialogService;
            this.Progress = new ProgressViewModel();
            // Progress starts as running, so the slow-server polling begins as soon as a
            // repository is assigned, and CanExecuteClosing refuses closing until the operation
            // ends.
            this.Progress.IsInProgress = true;

            // If not in design mode, use status message from resources.
            if (!(bool)DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(DependencyObject)).Metadata.DefaultValue)
            {
                this.Progress.Status = ResourceStrings.GetCode("UICode_", "Processing");
            }

            this.Progress.Value = this.Progress.Minimum;
        }

        #endregion

        #region Cancelling

        /// <summary>
        /// Event handler which is called, when cancellation is asked while license operation is in progress.
        /// </summary>
        public override bool Cancel()
        {
            // Setting the flag first forwards the request to the repository and disables
            // CancelOperationCommand before the status text changes.
            this.IsCancelRequested = true;
            
            base.Cancel();

            this.Progress.Status = ResourceStrings.GetCode("UICode_", "Cancelling...");
            return false;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Command for cancelling operation.
        /// </summary>
        public CommandViewModel CancelOperationCommand
        {
            get
            {
                if (this._cancelOperationCommand == null)
                {
                    // Each command is created on first access and then reused, so
                    // OnCanExecuteChanged calls reach the same instance that the view is bound to.
                    this._cancelOperationCommand = new CommandViewModel("Cancel",
                        new RelayCommand(param => this.Cancel(), param => this.CanCancel));
                } return this._cancelOperationCommand;
            }
        }

        public CommandViewModel BrowseReportPackagesCommand
        {
            get
            {
                if (this._browseReportPackagesCommand == null)
                {
                    this._browseReportPackagesCommand = new CommandViewModel("Browse",
                        new RelayCommand(param => this.BrowseReportPackages(), param => this.CanBrowse));
                } return this._browseReportPackagesCommand;
            }
        }

        /// <summary>
        /// CanBrowse and CanView are the same test: no browse or view is running, errors were
        /// recorded, and progress has stopped.
        /// </summary>
        public bool CanBrowse
        {
            get
            {
                return !IsBrowsing && this.HasErrorsAndIsNotProcessing;
            }
        }

        public CommandViewModel ViewReportCommand
        {
            get
            {
                if (this._viewReportCommand == null)
                {
                    this._viewReportCommand = new CommandViewModel("View",
                        new RelayCommand(param => this.ViewReport(), param => this.CanView));
                } return this._viewReportCommand;
            }
        }

        public bool CanView
        {
            get
            {
                return !IsBrowsing && this.HasErrorsAndIsNotProcessing;
            }
        }

        #endregion

        #region Abstraction implementation

        public override bool CanCancel
        {
            get
            {
                // Cancel is offered only once, and only while progress runs; after a request,
                // IsCancelRequested stays true until a new repository is assigned.
                return !this.IsCancelRequested && this.Progress.IsInProgress;
            }
        }

        #endregion

        #region Virtual method overrides

        public override bool CanExecuteClosing()
        {
            return !this.Progress.IsInProgress;
        }

        public override void CancelClosing()
        {
            // Shown when closing is refused because CanExecuteClosing returned false while
            // progress was still running.
            string caption = ResourceStrings.GetCode("UITitleCode_", "License Borrow Tool");
            string message = ResourceStrings.GetCode("UIMessageCode_", "Window cannot be closed before license operation has completed. Please wait.");
            _dialogService.ShowMessageBox(this, message,
                                            caption,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Asterisk);
        }

        #endregion

        #region Report methods

        /// <summary>
        /// Builds the text report from the rows whose Status equals ActionType.Error. Each row gets
        /// its fulfillment id, its feature lines and its message, followed by the launcher's
        /// license statuses for the repository's license file. With no error rows, only the header
        /// and the statuses remain.
        /// </summary>
        private string CreateReport()
        {
            var operationResults = _operationResults.Where(o => o.Status == LicenseBorrowEventArgs.ActionType.Error);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Error report " + DateTime.Now);
            sb.AppendLine("===============================");
            sb.AppendLine();

            foreach (var op in operationResults)
            {
                sb.AppendLine(string.Format("Fulfillment Id: {0}", op.License.FulfillmentId));
                sb.AppendLine(string.Format("FeatureLines  : {0}", op.License.FeatureLines));
                sb.AppendLine("Error message :");
                sb.AppendLine(op.Message);
                sb.AppendLine("===============================");
                sb.AppendLine();
            }

            // Calls the launcher on the current repository, so a repository must be assigned
            // before any report is built.
            sb.AppendLine(_licenseRepository.Launcher.GetLicenseStatuses(this._licenseRepository.TeklaLicFile));

            return sb.ToString();
        }

        /// <summary>
        /// Stages the report in a fresh random temp folder: error.txt, the license file, and the
        /// options and debug-log files next to it when they exist. It then zips that folder into
        /// the Reports folder and deletes the staging folder. Any exception is shown in an error
        /// dialog instead of being rethrown.
        /// </summary>
        private void PackReport()
        {
            string reportPath = GetTempDirectory();
            string newReportPath;
            int reportIndex;
            string reportCreatePath;
            string teklaLicDir;

            try
            {
                string reportText = CreateReport();
                // The Reports folder lies under the temp path, the same folder that
                // BrowseReportPackages opens and that ViewReport writes to.
                newReportPath = GetTempPath() + "Tekla Structures License Borrow Tool\\Reports";

                if (!Directory.Exists(newReportPath))
                {
                    Directory.CreateDirectory(newReportPath);
                }

                using (TextWriter reportFile = new StreamWriter(reportPath + "\\error.txt"))
                {
                    reportFile.WriteLine(reportText);
                }

                // The license file copies are optional; without that file, the package holds only
                // error.txt.
                if (File.Exists(this._licenseRepository.TeklaLicFile))
                {
                    File.Copy(this._licenseRepository.TeklaLicFile, reportPath + "\\tekla.lic");

                    teklaLicDir = Path.GetDirectoryName(this._licenseRepository.TeklaLicFile);
                    if (File.Exists(teklaLicDir + "\\tekla.opt"))
                    {
                        File.Copy(teklaLicDir + "\\tekla.opt", reportPath + "\\tekla.opt");
                    }
                    if (File.Exists(teklaLicDir + "\\tekla_debug.log"))
                    {
                        File.Copy(teklaLicDir + "\\tekla_debug.log", reportPath + "\\tekla_debug.log");
                    }
                }
                
                reportIndex = 2;
                // The name carries the current time to the minute, so a second report in the same
                // minute collides. In that case the loop tries "report_<stamp> (2).zip", then
                // "(3)", and so on until a name is free.
                reportCreatePath = string.Format("{0}\\report_{1}.zip", newReportPath ,DateTime.Now.ToString("yyyyMMdd_HHmm"));
                
                while (File.Exists(reportCreatePath))
                {
                    reportCreatePath = string.Format("{0}\\report_{1} ({2}).zip", newReportPath, DateTime.Now.ToString("yyyyMMdd_HHmm"), reportIndex++);
                }

                // CreatePackage zips only the files directly inside the staging folder, which is
                // then removed with all its contents.
                CreatePackage(reportCreatePath, reportPath);

                Directory.Delete(reportPath, true);
            }
            catch (Exception e)
            {
                string caption = ResourceStrings.GetCode("UITitleCode_", "License Borrow Tool");
                string message = ResourceStrings.GetCode("UIMessageCode_", "Error in creating a report. Error message is");
                _dialogService.ShowMessageBox(this, String.Format("{0} \n{1}", message, e.ToString()),
                                                caption,
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The work runs on a task, but .Result makes the caller wait for it, so IsBrowsing stays
        /// true for the whole call. The task returns null on success or an error text, which is
        /// shown through the UI thread.
        /// </summary>
        private void BrowseReportPackages()
        {
            this.IsBrowsing = true;

            string resultMessage = Task<string>.Factory.StartNew(() =>
            {
                try
                {
                    string reportDir = GetTempPath() + "Tekla Structures License Borrow Tool\\Reports";
                 
                    // If the Reports folder does not exist yet, nothing opens and no message is
                    // shown.
                    if (Directory.Exists(reportDir))
                    {
                        System.Diagnostics.Process.Start("explorer.exe", reportDir);
                    }
                }
                catch (Exception e)
                {
                    // Uses the full exception text when Message is empty, so the dialog never
                    // shows a blank error.
                    if (string.IsNullOrEmpty(e.Message))
                    {
                        return e.ToString();
                    }
                    return e.Message;
                }
                return null;
            }).Result;

            Thread.Sleep(1000);

            if (resultMessage != null)
            {
                string caption = ResourceStrings.GetCode("UITitleCode_", "License Borrow Tool");
                string message = ResourceStrings.GetCode("UIMessageCode_", "Error in creating a report. Error message is");

                // The five values ShowMessageBox takes are packed, in the same order, into one
                // list so they can pass as the single state object of Send, which runs
                // ShowMessageBoxSync on the UI thread and waits for it.
                List<object> args = new List<object>(new object[5]);
                args[0] = this;
                args[1] = String.Format("{0} \n{1}", message, resultMessage);
                args[2] = caption;
                args[3] = MessageBoxButton.OK;
                args[4] = MessageBoxImage.Error;

                this._dialogService.UIThread.Send(_dialogService.ShowMessageBoxSync, args);
            }

            this.IsBrowsing = false;
        }

        /// <summary>
        /// Ensures a trailing backslash so folder names can be appended by concatenation, e.g.
        /// "C:\Temp" becomes "C:\Temp\".
        /// </summary>
        internal string GetTempPath()
        {
            string path = Path.GetTempPath();
            if (!path.EndsWith("\\")) return path + "\\";
            return path;
        }

        /// <summary>
        /// Draws random names until one is not an existing directory, then creates it, so each
        /// PackReport call gets its own empty staging folder.
        /// </summary>
        private string GetTempDirectory()
        {
            string path;
            do
            {
                path = Path.Combine(GetTempPath(), Path.GetRandomFileName());
            }
            while (Directory.Exists(path));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Each file directly inside the folder becomes one package part named after the file, for
        /// example "error.txt" becomes "/error.txt". Every part is stored as text/plain with
        /// maximum compression, and subfolders are not included. Disposing the package writes it
        /// out to the file stream.
        /// </summary>
        private void CreatePackage(string outPathname, string folderName)
        {
            using (FileStream fileStream = new FileStream(outPathname, FileMode.Create))
            using (Package package = Package.Open(fileStream, FileMode.OpenOrCreate))
            {
                var fileNames = Directory.GetFiles(folderName);

                foreach (string fileName in fileNames)
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    Uri partUri = PackUriHelper.CreatePartUri(new Uri(fileInfo.Name, UriKind.Relative));
                    PackagePart packagePart = package.CreatePart(partUri, "text/plain", CompressionOption.Maximum);
                    using (FileStream fileStreamPart = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        CopyStream(fileStreamPart, packagePart.GetStream());
                    }
                }
            }
        }

        private static void CopyStream(Stream source, Stream target)
        {
            // Copies in 4096-byte chunks until Read returns 0; the last chunk writes only the
            // bytes actually read.
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }

        /// <summary>
        /// Writes error.txt straight into the Reports folder, replacing any earlier one, and opens
        /// it with the program associated with .txt files. Failures come back as text and are shown
        /// the same way as in BrowseReportPackages.
        /// </summary>
        private void ViewReport()
        {
            this.IsBrowsing = true;

            string resultMessage = Task<string>.Factory.StartNew(() =>
            {
                try
                {
                    string reportText = CreateReport();
                    string newReportPath = GetTempPath() + "Tekla Structures License Borrow Tool\\Reports";

                    if (!Directory.Exists(newReportPath))
                    {
                        Directory.CreateDirectory(newReportPath);
                    }

                    using (TextWriter reportFile = new StreamWriter(newReportPath + "\\error.txt"))
                    {
                        reportFile.WriteLine(reportText);
                    }

                    System.Diagnostics.Process.Start(newReportPath + "\\error.txt");
                }
                catch (Exception e)
                {
                    if (string.IsNullOrEmpty(e.Message))
                    {
                        return e.ToString();
                    }
                    return e.Message;
                }
                return null;
            }).Result;

            Thread.Sleep(2000);

            if (resultMessage != null)
            {
                string caption = ResourceStrings.GetCode("UITitleCode_", "License Borrow Tool");
                string message = ResourceStrings.GetCode("UIMessageCode_", "Error in creating a report. Error message is");

                List<object> args = new List<object>(new object[5]);
                args[0] = this;
                args[1] = String.Format("{0} \n{1}", message, resultMessage);
                args[2] = caption;
                args[3] = MessageBoxButton.OK;
                args[4] = MessageBoxImage.Error;

                this._dialogService.UIThread.Send(_dialogService.ShowMessageBoxSync, args);
            }

            this.IsBrowsing = false;
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// Rows are paired by order: a Borrowing event appends a row for the last license in the
        /// event, and the following Borrowed event updates the last row. This relies on no other
        /// row being added between the two events.
        /// </summary>
        private void OnLicenseBorrowed(object sender, LicenseBorrowEventArgs laea)
        {
            if (laea.Type == LicenseBorrowEventArgs.ActionType.Borrowing)
            {
                this.OperationResults.Add(new LicenseOperationData(laea.Type, ResourceStrings.GetCode("UICode_", "Borrowing"), laea.Licenses.Last()));
            }
            else if (laea.Type == LicenseBorrowEventArgs.ActionType.Borrowed)
            {
                var data = this.OperationResults.Last();
                data.Status = laea.Type;
                data.StatusMessage = ResourceStrings.GetCode("UICode_", "Borrowed");
                // Only the completed step advances progress; the Borrowing event itself adds none.
                this.Progress.Value += 1;
            }
        }

        private void OnLicenseReturned(object sender, LicenseBorrowEventArgs laea)
        {
            if (laea.Type == LicenseBorrowEventArgs.ActionType.Returning)
            {
                this.OperationResults.Add(new LicenseOperationData(laea.Type, ResourceStrings.GetCode("UICode_", "Returning"), laea.Licenses.Last()));
            }
            else if (laea.Type == LicenseBorrowEventArgs.ActionType.Returned)
            {
                var data = this.OperationResults.Last();
                data.Status = laea.Type;
                data.StatusMessage = ResourceStrings.GetCode("UICode_", "Returned"); 
                this.Progress.Value += 1;
            }
        }

        /// <summary>
        /// Counts one progress step for the start of the operation, before any per-license step.
        /// </summary>
        private void OnOperationStarted(object sender, LicenseBorrowEventArgs laea)
        {
            this.Progress.Value += 1;
        }

        private void OnOperationEnded(object sender, LicenseBorrowEventArgs laea)
        {
            CheckOperationState();
        }

        /// <summary>
        /// Marks the most recent row as failed, so at least one row must exist (Last throws on an
        /// empty collection). The message depends on whether Status is positive and whether the
        /// event carried text.
        /// </summary>
        private void OnOperationError(object sender, LicenseBorrowEventArgs laea)
        {
            LicenseOperationData data = this.OperationResults.Last();
            data.StatusMessage = ResourceStrings.GetCode("UICode_", "Failed");
            data.Status = laea.Type;

            if (laea.Status > 0)
            {
                // Looks up a translation keyed by the error code. A result equal to the key itself
                // is taken to mean that no translation exists. For example, code 15 with event
                // text "x" and no translation gives "<unspecified-error text> 15" followed by a
                // blank line and "x".
                string key = string.Format("FlexNET_ErrorCode_{0}", laea.Status.ToString());
                string errorMsg = ResourceStrings.GetCode(key);

                if (!string.IsNullOrEmpty(laea.Message))
                {
                    if (errorMsg.Equals(key))
                    {
                        data.Message = string.Format("{0} {1}\n\n{2}", ResourceStrings.GetCode("UIMessageCode_", "Unspecified FlexNET Error with code"), laea.Status, laea.Message);
                    }
                    else
                    {
                        data.Message = string.Format("{0}\n\n{1}", errorMsg, laea.Message);
                    }
                }
                else
                {
                    if (errorMsg.Equals(key))
                    {
                        data.Message = string.Format("{0} {1}", ResourceStrings.GetCode("UIMessageCode_", "Unspecified FlexNET Error with code"), laea.Status);
                    }
                    else
                    {
                        data.Message = errorMsg;
                    }
                }
            }
            else
            {
                // With no positive code, the unspecified-error text and the raw Status always
                // follow any event message.
                if (string.IsNullOrEmpty(laea.Message))
                {
                    data.Message = string.Format("{0} {1}", ResourceStrings.GetCode("UIMessageCode_", "Unspecified FlexNET Error with code"), laea.Status);
                }
                else
                {
                    data.Message = string.Format("{0}\n\n{1} {2}", laea.Message, ResourceStrings.GetCode("UIMessageCode_", "Unspecified FlexNET Error with code"), laea.Status);
                }
            }
            // An error still advances progress by one step, so failed licenses count toward
            // completion like successful ones.
            this.Progress.Value += 1;
            this._hasErrors = true;
        }

        /// <summary>
        /// A timeout fails the last row and ends progress at once, with Value at Maximum and the
        /// status set to Timeout. Because IsInProgress is now false, a later CheckOperationState
        /// does nothing, so no report package is made and the Timeout status stays.
        /// </summary>
        private void OnOperationTimeout(object sender, LicenseBorrowEventArgs laea)
        {
            LicenseOperationData data = this.OperationResults.Last();
            data.StatusMessage = ResourceStrings.GetCode("UICode_", "Failed");
            data.Status = laea.Type;

            
            if (string.IsNullOrEmpty(laea.Message))
            {
                data.Message = ResourceStrings.GetCode("UIMessageCode_", "Timeout occured during license operation.");
            }
            else
            {
                data.Message = string.Format("{0}\n{1}", laea.Message, ResourceStrings.GetCode("UIMessageCode_", "Timeout occured during license operation."));
            }
            this._hasErrors = true;
            this.Progress.Value = this.Progress.Maximum;
            this.Progress.IsInProgress = false;
            this.Progress.Status = ResourceStrings.GetCode("UICode_", "Timeout");
            OnPropertyChanged("HasErrorsAndIsNotProcessing");
        }

        #endregion

        #region Handling operations

        /// <summary>
        /// The IsInProgress guard makes only the first call do any work, although OnOperationEnded,
        /// the end of the Borrow or Return task, and the token callback can all call it.
        /// </summary>
        private void CheckOperationState()
        {
            if(Progress.IsInProgress)
            {
                // The package is written while progress still counts as running, so the report
                // commands stay disabled until the zip exists.
                if (_hasErrors)
                {
                    PackReport();
                }

                this.Progress.IsInProgress = false;
                this.Progress.Value = this.Progress.Maximum;

                if (IsCancelRequested)
                {
                    this.Progress.Status = ResourceStrings.GetCode("UICode_", "Cancelled");
                }
                else 
                {
                    this.Progress.Status = ResourceStrings.GetCode("UICode_", "Finished");
                }

                // HasErrorsAndIsNotProcessing has no notification of its own, so it and both
                // report commands are refreshed by hand after progress stops.
                OnPropertyChanged("HasErrorsAndIsNotProcessing");
                this.BrowseReportPackagesCommand.OnCanExecuteChanged();
                this.ViewReportCommand.OnCanExecuteChanged();
            }
        }

        #endregion
        
        #region Borrow-Return

        public void Borrow(IEnumerable<LicenseViewModel> borrowLicenses)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // If the token is ever cancelled, the callback runs CheckOperationState, and the
            // IsInProgress guard keeps it from finishing the progress twice.
            _cancellationTokenSource.Token.Register(CheckOperationState);

            // After the borrow, the repository refreshes its borrowed list, and
            // CheckOperationState then finishes the progress even if OperationEnded already did.
            Task.Factory.StartNew(() => 
            { 
                _licenseRepository.Borrow(borrowLicenses); 
                _licenseRepository.ViewBorrowed();
                CheckOperationState();
            }, _cancellationTokenSource.Token);

        }

        public void ReturnBorrowed(IEnumerable<LicenseViewModel> returnLicenses)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenSource.Token.Register(CheckOperationState);

            // Same flow as Borrow: return, refresh the borrowed list, then finish the progress.
            Task.Factory.StartNew(() => 
            { 
                _licenseRepository.Return(returnLicenses);
                _licenseRepository.ViewBorrowed();
                CheckOperationState();
            }, _cancellationTokenSource.Token);
        }

        #endregion

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Handlers are removed only on an explicit dispose, and only if a repository with a
            // Launcher is set; the disposed flag makes later calls return at once.
            if (disposing && this._licenseRepository != null && this._licenseRepository.Launcher != null)
            {
                this._licenseRepository.LicenseBorrowed -= OnLicenseBorrowed;
                this._licenseRepository.LicenseReturned -= OnLicenseReturned;
                this._licenseRepository.OperationStarted -= OnOperationStarted;
                this._licenseRepository.OperationEnded -= OnOperationEnded;
                this._licenseRepository.OperationError -= OnOperationError;
                this._licenseRepository.OperationTimeout -= OnOperationTimeout;
            }
            // This object is now disposed.
            disposed = true;
        }

        #endregion // IDisposable Members
    }
}

/*
 * Drives the license-borrowing main window by wrapping a LicenseRepository and reacting to its
 * events. The constructor subscribes only to Initialized and then runs the repository's
 * initialization on a background task, except in a designer. A successful initialization
 * subscribes the remaining events, reads product identification from the executable's folder and
 * starts a background read of borrowed licenses. Borrow and return commands collect the licenses
 * marked by the user (BorrowUntil today or later, or ReturnLoan set) and pass them to a
 * LicenseOperationViewModel shown as a dialog. IsProcessing is stored in the shared
 * ProgressViewModel and gates the borrow, return and refresh commands. It is cleared when an
 * OperationEnded or OperationTimeout event arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows; // For Error and warning dialogs
using Tekla.Technology.Licenses.Model;
using Tekla.Technology.Licenses.Service;
using Tekla.Technology.Licenses.Service.Dialogs;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Created once in the constructor. All loading, borrowing and returning goes through this
        /// repository, and its results come back as events handled below.
        /// </summary>
        readonly LicenseRepository _licenseRepository;
        /// <summary>
        /// Shows message boxes and dialogs. Its UIThread is used to run message boxes from
        /// repository event handlers through Send.
        /// </summary>
        readonly IDialogService _dialogService;
        
        #region Constructor

        /// <summary>
        /// Window title is the localized title followed by the configured server in brackets. For
        /// example, title "T" and server "s1" give "T [s1]". It is raised again after a server or
        /// language change.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return ResourceStrings.CurrentUIStrings["UITitleCode_LicenseBorrowTool"] + " [" + Properties.Settings.Default.Server + "]" ;
            }
        }
        
        public ResourceStrings UIStrings
        {
            get
            {
                return ResourceStrings.CurrentUIStrings;
            }
        }
        /// <summary>
        /// Reads and writes the persisted language setting.
        /// </summary>
        public string CurrentLanguageCode
        {
            get
            {
                return Properties.Settings.Default.Language;
            }
            set
            {
                // Acts only on a real change. The notification is raised even when ChangeLanguage
                // rejects the code, so a binding re-reads and shows the stored code again.
                if (value != Properties.Settings.Default.Language)
                {
                    ChangeLanguage(value);
                    OnPropertyChanged("CurrentLanguageCode");
                }
            }
        }

        /// <summary>
        /// Shared progress state. IsProcessing is kept in its IsInProgress, so the busy flag and
        /// the progress display cannot disagree.
        /// </summary>
        ProgressViewModel _progressViewModel = new ProgressViewModel();
        public ProgressViewModel Progress
        {
            get
            {
                return _progressViewModel;
            }
        }
        /// <summary>
        /// Initializes a new instance of the MainWindowViewModel
        /// </summary>
        public MainWindowViewModel()
            : this(ServiceLocator.Resolve<IDialogService>())
        {
            _isInitialized = false;
        }

        /// <summary>
        /// Order matters here. The Initialized handler is attached before Initialize is started, so
        /// the result of initialization cannot be raised before anyone listens.
        /// </summary>
        public MainWindowViewModel(IDialogService dialogService)
        {
            // Creates a ResourceStrings object when there is no current one. The new instance is
            // not stored here.
            if (ResourceStrings.CurrentUIStrings == null)
            {
                new ResourceStrings();
            }
            _isInitialized = false;
            // Starts busy, so borrow, return and refresh stay disabled until initialization and
            // the first borrowed-license read have finished.
            IsProcessing = true;
            _dialogService = dialogService;
            _lastBorrowedLicensesUpdateTime = DateTime.Now;
            _licenseRepository = new LicenseRepository();
            GrantedLicenses = new ObservableCollection<LicenseViewModel>();
            BorrowedLicenses = new ObservableCollection<LicenseViewModel>();
            _licenseRepository.Initialized += new EventHandler<LicenseBorrowEventArgs>(OnRepositoryInitialized);
             // Reads the default value of the WPF design-mode property. It is true inside a
             // designer, where the repository is never initialized.
             if (!(bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue)
            {
            // Initialize runs on a thread-pool task. The handlers it triggers can therefore run
            // off the UI thread, which is why messages are sent through _dialogService.UIThread.
            Task.Factory.StartNew(() =>
                        {
                            _licenseRepository.Initialize();
                        });
            }
        }

        /// <summary>
        /// Returns the command used to execute the ExitCommand command.
        /// Exits the application
        /// </summary>
        public CommandViewModel ExitCommand
        {
            get
            {
                // Each command is created on first access and cached, so later OnCanExecuteChanged
                // calls reach the same instance the view bound to.
                if (_exitCommand == null)
                    _exitCommand = new CommandViewModel("Exit", new RelayCommand(param => Exit()));
                return _exitCommand;
            }
        }

        /// <summary>
        /// Returns the command used to borrow licences
        /// </summary>
        public CommandViewModel BorrowCommand
        {
            get
            {
                if (_borrowCommand == null)
                    _borrowCommand = new CommandViewModel("Borrow", new RelayCommand(param => Borrow(), param => CanBorrow));
                return _borrowCommand;
            }
        }

        /// <summary>
        /// Returns the command used to return borrowed licences
        /// </summary>
        public CommandViewModel ReturnBorrowedCommand
        {
            get
            {
                if (_returnBorrowedCommand == null)
                    _returnBorrowedCommand = new CommandViewModel("Return", new RelayCommand(param => ReturnBorrowed(), param => CanReturnBorrowed));
                return _returnBorrowedCommand;
            }
        }

        public CommandViewModel RefreshBorrowedCommand
        {
            get
            {
                if (_refreshBorrowedCommand == null)
                    _refreshBorrowedCommand = new CommandViewModel("Refresh", new RelayCommand(param => RefreshBorrowed(), param => CanRefreshBorrowed));
                return _refreshBorrowedCommand;
            }
        }


        public CommandViewModel ChangeLanguageCommand
        {
            get
            {
                // The command parameter is passed on as the language code; ChangeLanguage ignores
                // anything that is not a non-empty string.
                if (_changeLanguageCommand == null)
                    _changeLanguageCommand = new CommandViewModel("Language...", new RelayCommand(param => ChangeLanguage(param), param => CanChangeLanguage));
                return _changeLanguageCommand;
            }
        }

        public CommandViewModel HelpCommand
        {
            get
            {
                if (_helpCommand == null)
                    _helpCommand = new CommandViewModel("Help", new RelayCommand(param => Help(), param => CanHelp));
                return _helpCommand;
            }
        }

        public CommandViewModel AboutCommand
        {
            get
            {
                if (_aboutCommand == null)
                    _aboutCommand = new CommandViewModel("About", new RelayCommand(param => About()));
                return _aboutCommand;
            }
        }

        public CommandViewModel OpenCommand
        {
            get
            {
                if (_openCommand == null)
                    _openCommand = new CommandViewModel("Open", new RelayCommand(param => Open(), param => CanOpen));
                return _openCommand;
            }
        }
        
        #endregion //Constructor
       
        #region Public properties and commands

        private ObservableCollection<LicenseViewModel> _grantedLicenses;
        public ObservableCollection<LicenseViewModel> GrantedLicenses
        {
            get { return _grantedLicenses; }
            // The setter is private. The collection is assigned once in the constructor and
            // afterwards cleared and refilled in place, so bindings keep the same object.
            private set
            {
                if (_grantedLicenses != value)
                {
                    _grantedLicenses = value;
                    OnPropertyChanged("GrantedLicenses");
                }
            }
        }

        private LicenseViewModel _selectedGrantedLicense;
        public LicenseViewModel SelectedGrantedLicense
        {
            get { return _selectedGrantedLicense; }
            set
            {
                if (_selectedGrantedLicense != value)
                {
                    _selectedGrantedLicense = value;
                    OnPropertyChanged("SelectedGrantedLicense");
                }
            }
        }

        private ObservableCollection<LicenseViewModel> _borrowedLicenses;
        public ObservableCollection<LicenseViewModel> BorrowedLicenses
        {
            get { return _borrowedLicenses; }
            private set
            {
                if (_borrowedLicenses != value)
                {
                    _borrowedLicenses = value;
                    OnPropertyChanged("BorrowedLicenses");
                }
            }
        }

        /// <summary>
        /// Starts at construction time and is set to the current time whenever a ReadDone operation
        /// ends.
        /// </summary>
        private DateTime _lastBorrowedLicensesUpdateTime;

        public DateTime LastBorrowedLicensesUpdateTime
        {
            get { return _lastBorrowedLicensesUpdateTime; }
            private set
            {
                if (_lastBorrowedLicensesUpdateTime != value)
                {
                    _lastBorrowedLicensesUpdateTime = value;
                    OnPropertyChanged("LastBorrowedLicensesUpdateTime");
                }
            }
        }

        private LicenseViewModel _selectedBorrowedLicense;
        public LicenseViewModel SelectedBorrowedLicense
        {
            get { return _selectedBorrowedLicense; }
            set
            {
                if (_selectedBorrowedLicense != value)
                {
                    _selectedBorrowedLicense = value;
                    OnPropertyChanged("SelectedBorrowedLicense");
                }
            }
        }

        /// <summary>
        /// Busy flag that gates commands and drives the progress display.
        /// </summary>
        public bool IsProcessing
        {
            get { return Progress.IsInProgress; }
            set
            {
                // On a change, both IsProcessing and IsNotProcessing are raised and the three
                // gated commands re-query CanExecute, because their Can* checks read this flag.
                if (Progress.IsInProgress != value)
                {
                    Progress.IsInProgress = value;
                    OnPropertyChanged("IsProcessing");
                    OnPropertyChanged("IsNotProcessing");
                    BorrowCommand.OnCanExecuteChanged();
                    ReturnBorrowedCommand.OnCanExecuteChanged();
                    RefreshBorrowedCommand.OnCanExecuteChanged();
                    // Each change resets the bar to its minimum. Entering the busy state then
                    // advances it one step, which Borrow and ReturnBorrowed count in their
                    // maximum.
                    Progress.Value = Progress.Minimum;
                    if (Progress.IsInProgress)
                        Progress.Increment(null);
                }
            }
        }

        /// <summary>
        /// Returns true if IsProcessing == false (Binding purposes)
        /// </summary>
        public bool IsNotProcessing 
        {
            get { return !IsProcessing; }
        }

        /// <summary>
        /// Set only in OnInitialized. CanOpen, CanBorrow, CanReturnBorrowed and CanRefreshBorrowed
        /// all require it.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Cached help file path filled by CanHelp. It stays null when no file is found, so the
        /// search is repeated on the next check.
        /// </summary>
        private string _helpFile;

        /// <summary>
        /// DateTime.MinValue is treated as "no date", so this is true when any granted license has
        /// a real start date. It is re-raised after product identification is read and after a file
        /// is opened.
        /// </summary>
        public bool LicensesContainStartDate
        {
            get
            {
                IEnumerable<LicenseViewModel> containsStartdateQuery = GrantedLicenses.Where(lvm => lvm.StartDate > DateTime.MinValue);
                return containsStartdateQuery.Count() > 0;
            }
        }
        public bool LicensesContainExpirationDate
        {
            get
            {
                IEnumerable<LicenseViewModel> containsExpirationQuery = GrantedLicenses.Where(lvm => lvm.Expiration > DateTime.MinValue);
                return containsExpirationQuery.Count() > 0;
            }
        }
        #endregion //Public properties and commands

        #region Repository events

        /// <summary>
        /// InitializationOk leads to the normal start-up path. Every other action type is handled
        /// as an initialization error.
        /// </summary>
        private void OnRepositoryInitialized(object sender, LicenseBorrowEventArgs laea)
        {
            if (laea.Type == LicenseBorrowEventArgs.ActionType.InitializationOk)
            {
                OnInitialized();
            }
            else
            {
                OnInitializationError();
            }
        }

        /// <summary>
        /// Sets viewmodel to be initialized and gets information from server
        /// </summary>
        private void OnInitialized()
        {
            // Set first so that CanOpen and the other Can* checks pass from here on.
            _isInitialized = true;            
            Progress.Increment("Initializing...");

            // The remaining repository events are attached only after a successful initialization,
            // so none of these handlers run before that point.
            _licenseRepository.BorrowedLicensesLoaded     += new EventHandler<LicensesLoadedEventArgs>(OnBorrowedLicensesLoaded);
            _licenseRepository.GrantedLicensesLoaded      += new EventHandler<LicensesLoadedEventArgs>(OnGrantedLicensesLoaded);
            _licenseRepository.LicenseBorrowed            += new EventHandler<LicenseBorrowEventArgs>(OnLicenseBorrowed);
            _licenseRepository.LicenseReturned            += new EventHandler<LicenseBorrowEventArgs>(OnLicenseReturned);
            _licenseRepository.OperationEnded             += new EventHandler<LicenseBorrowEventArgs>(OnOperationEnded);
            _licenseRepository.OperationError             += new EventHandler<LicenseBorrowEventArgs>(OnOperationError);
            _licenseRepository.OperationTimeout           += new EventHandler<LicenseBorrowEventArgs>(OnOperationTimeout);

            // Product identification is read from the folder of the running executable.
            string localdir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // A null result means no problems. Otherwise the list holds the messages shown in the
            // dialog below.
            List<string> errors = _licenseRepository.ReadProductIdentification(localdir);
            OnPropertyChanged("LicensesContainStartDate");
            OnPropertyChanged("LicensesContainExpirationDate");
            CancellationToken token = new CancellationTokenSource().Token;            
            // Usually already true from the constructor, so the setter does nothing. The flag is
            // cleared by the OperationEnded or OperationTimeout event of this read.
            IsProcessing = true;
            // The borrowed-license read runs on a task; its results arrive through
            // BorrowedLicensesLoaded and OperationEnded.
            Task t = new Task(() =>_licenseRepository.ViewBorrowed() , token, TaskCreationOptions.AttachedToParent);
            t.Start();
            
            if (errors != null)
            {
                StringBuilder sb = new StringBuilder();
                string caption = ResourceStrings.GetCode("UITitleCode_", "Select Product ID file");
                sb.AppendLine(ResourceStrings.GetCode("UICode_", "Reading of the Product ID File Failed"));
                sb.AppendLine("   ");
                // Long entries are cut to their last 80 characters with a "..." prefix. For
                // example, a 100-character entry shows "..." followed by its characters 21 to 100.
                foreach (string s in errors)
                {
                    if (s.Length > 80)
                    {
                        sb.Append("...");
                        sb.AppendLine(s.Substring(s.Length - 80));
                    }
                    else
                    {
                        sb.AppendLine(s);
                    }
                }
                sb.AppendLine(ResourceStrings.GetCode("UICode_", "\n Unable to show some license(s). Please regenerate the product ID file with the latest version of Tekla Structures License Administration Tool."));
                // Send runs ShowMessageBoxSync on the UI thread. The list packs owner, text,
                // caption, buttons and icon into its single state argument.
                _dialogService.UIThread.Send(_dialogService.ShowMessageBoxSync, new List<Object>{ this, sb.ToString(), caption, MessageBoxButton.OK, MessageBoxImage.Hand});
            }
            // OpenCommand re-queries CanOpen now that _isInitialized is true.
            OpenCommand.OnCanExecuteChanged();
        }

        private void OnInitializationError()
        {
            // Clears the busy flag and makes the main window clickable again, so the user can act
            // after the error.
            IsProcessing = false;
            Application.Current.MainWindow.IsHitTestVisible = true;

            // The splash screen is closed and cleared before the message box. It must be null
            // afterwards because OnBorrowedLicensesLoaded treats a remaining splash screen as a
            // failed server connection.
            if (App.LbtSplashScreen != null)
            {
                App.LbtSplashScreen.Close(TimeSpan.FromSeconds(1));
                App.LbtSplashScreen = null;
            }
            string errorMessagePrefix = ResourceStrings.GetCode("UIMessageCode_", "License library initialization failed with error");
            // The detail text is the launcher's last error, shown as "prefix:", a blank line, then
            // the error.
            string errorMessage = _licenseRepository.Launcher.GetLastErrorString();
            string caption = ResourceStrings.GetCode("UITitleCode_", "Initialization Error");
            _dialogService.UIThread.Send(_dialogService.ShowMessageBoxSync, new List<object> {this, string.Format("{0}:\n\n{1}", errorMessagePrefix, errorMessage), caption, System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand });
        }

        /// <summary>
        /// Connect to server window is shown if to server failed during initialization
        /// 
        /// </summary>
        /// <remarks>In case user cancels the Connect to Server dialog, the function will close the LBT with Exit()
        /// method. In order to prevent LBT window to show error and warning dialogs, LBT window is hit testing invisiable.
        /// However LBT window is closed. When closing the window view model will ask user confirmation and prevent the
        /// closing in case user is doing something.
        /// </remarks>
        private void OnBorrowedLicensesLoaded(object sender, LicensesLoadedEventArgs e)
        {
            //this method gets called when data has been refreshed. Some licences could be borrowed/returned.
            //Update displays with new data and clear IsProcessing marks etc.
            if (e != null)
            {
                // Set when the user cancels the connect dialog, so the window is not updated or
                // made clickable while it is closing.
                bool abortInitialization = false;
                // The list is rebuilt in place, so bound views keep the same collection instance.
                _borrowedLicenses.Clear();
                
                // Each repository license is wrapped in a LicenseViewModel that gets this view
                // model as its owner.
                e.NewLicenses.ForEach(l => _borrowedLicenses.Add(new LicenseViewModel(l, this)));
                
                
                //if splash screen is visible then server connection is not successful. 
                //In order to save window handle needed for correct parent window setting of child these
                //MessageBox and MsgLib must be shown after closing splash screen
                if (App.LbtSplashScreen != null)
                {
                    // The splash screen is closed and cleared first, so the connect dialog is
                    // shown only once and gets a proper owner window.
                    App.LbtSplashScreen.Close(TimeSpan.FromSeconds(1));
                    App.LbtSplashScreen = null;
                    ConnectToServerViewModel connectToServerViewModel = new ConnectToServerViewModel();
                    bool? result = _dialogService.ShowDialog(this, connectToServerViewModel);
                    // Both false and null, a dialog closed without an answer, count as cancel and
                    // close the main window.
                    if (result == false || result == null)
                    {
                        abortInitialization = true;
                        Exit();
                    }
                    else
                    {
                        // The chosen server is persisted before the repository is pointed at it.
                        // DisplayName is refreshed so the title shows the new server.
                        Properties.Settings.Default.Server = connectToServerViewModel.Server;
                        Properties.Settings.Default.Save();
                        OnPropertyChanged("DisplayName");
                        _licenseRepository.Server = connectToServerViewModel.Server;
                    }
                }
                if (!abortInitialization)
                {
                    // Raised explicitly, and the Return command re-queries CanReturnBorrowed,
                    // because its availability depends on the ReturnLoan marks in the new list.
                    OnPropertyChanged("BorrowedLicenses");            
                    ReturnBorrowedCommand.OnCanExecuteChanged();
                    Application.Current.MainWindow.IsHitTestVisible = true;
                }                
            }
            else
            {
                // A null argument only advances the progress display; the lists are left as they
                // are.
                Progress.Increment(null);
            }
        }

        private void OnGrantedLicensesLoaded(object sender, LicensesLoadedEventArgs e)
        {
            // Rebuilt in place like the borrowed list. The Borrow command is then re-evaluated,
            // since CanBorrow reads the BorrowUntil marks in this list.
            _grantedLicenses.Clear();
            e.NewLicenses.ForEach(l => _grantedLicenses.Add(new LicenseViewModel(l, this)));
            OnPropertyChanged("GrantedLicenses");
            BorrowCommand.OnCanExecuteChanged();
        }
        private void OnOperationError(object sender, LicenseBorrowEventArgs laea)
        {
            // An error only advances progress. The busy flag stays set until OperationEnded or
            // OperationTimeout clears it.
            Progress.Increment(null);
        }
        private void OnOperationTimeout(object sender, LicenseBorrowEventArgs laea)
        {            
            // A timeout ends the busy state directly and leaves the user's borrow and return marks
            // as they are.
            IsProcessing = false;
        }
        private void OnOperationEnded(object sender, LicenseBorrowEventArgs laea)
        {
            // this method gets called when borrow/return/refresh is OK
            // Mark borrowed/returned licenses and remove check marks
            
            if (laea.Type == LicenseBorrowEventArgs.ActionType.ReadDone)
            {
                // Only a completed read stamps the update time; borrow and return completions do
                // not.
                LastBorrowedLicensesUpdateTime = DateTime.Now;
            }
            else if (laea.Type == LicenseBorrowEventArgs.ActionType.Borrowed)
            {
                // Resetting BorrowUntil to MinValue, which is before today, clears every borrow
                // mark, so CanBorrow stays false until the user picks new dates.
                foreach (LicenseViewModel lvm in _grantedLicenses)
                {
                    lvm.BorrowUntil = DateTime.MinValue;
                }
                BorrowCommand.OnCanExecuteChanged();
                OnPropertyChanged("BorrowedLicenses");
                // Selection moves to the first granted license when the list is not empty.
                if (_grantedLicenses.Count > 0)
                    SelectedGrantedLicense = _grantedLicenses[0];
            }
            else if (laea.Type == LicenseBorrowEventArgs.ActionType.Returned)
            {
                foreach (LicenseViewModel lvm in _borrowedLicenses)
                {
                    // Clearing ReturnLoan on every borrowed license makes CanReturnBorrowed false
                    // until new licenses are marked.
                    lvm.ReturnLoan = false;
                }
                ReturnBorrowedCommand.OnCanExecuteChanged();
                OnPropertyChanged("BorrowedLicenses");
                if (_borrowedLicenses.Count > 0)
                    SelectedBorrowedLicense = _borrowedLicenses[0];
            }
            // Every ending, whatever its type, clears the busy flag. The IsProcessing setter then
            // re-enables the gated commands.
            IsProcessing = false;            
        }
        private void OnLicenseReturned(object sender, LicenseBorrowEventArgs laea)
        {
            if (laea.Type == LicenseBorrowEventArgs.ActionType.Returned)
            {
                // One progress step is taken per license event, and only the licenses carried in
                // this event lose their return mark. OnOperationEnded later clears all marks.
                Progress.Increment(null);
                laea.Licenses.ForEach(l => l.ReturnLoan = false);
                OnPropertyChanged("BorrowedLicenses");
            }
        }
        private void OnLicenseBorrowed(object sender, LicenseBorrowEventArgs laea)
        {
            if (laea.Type == LicenseBorrowEventArgs.ActionType.Borrowed)
            {
                // One progress step is taken per borrowed event, and the borrow date is cleared
                // only on the licenses carried in this event.
                Progress.Increment(null);
                laea.Licenses.ForEach(l => l.BorrowUntil = DateTime.MinValue);
                OnPropertyChanged("BorrowedLicenses");
            }
        }

        #endregion // Repository events

        #region Commands
        // Exit Command Declarations

        CommandViewModel _exitCommand;
        /// <summary>
        /// Backing fields for the command properties above, each filled on first access.
        /// </summary>
        CommandViewModel _borrowCommand;
        CommandViewModel _returnBorrowedCommand;
        CommandViewModel _refreshBorrowedCommand;
        CommandViewModel _openCommand;
        CommandViewModel _changeLanguageCommand;
        CommandViewModel _helpCommand;
        CommandViewModel _aboutCommand;

        
        private void About()
        {
           // Shown as a modal window; null is passed as the constructor argument.
           AboutBoxWindow aboutBox = new AboutBoxWindow(null);
           aboutBox.ShowDialog();
        }
        private void Open()
        {
            // Single-file selection of an existing file. The filter offers *.tpi first and then
            // all files, and "standard.tpi" is suggested as the file name.
            OpenFileDialogViewModel viewModel = new OpenFileDialogViewModel();
            viewModel.Multiselect = false;
            viewModel.CheckFileExists = true;
            viewModel.DefaultExt = "tpi";
            string title = ResourceStrings.GetCode("UITitleCode_", "Select Tekla Product Identification File");
            viewModel.Title = title;
            string filterFiles = ResourceStrings.GetCode("UICode_", "Product Identification Files");
            string filterAllFiles = ResourceStrings.GetCode("UICode_", "All files");            
            viewModel.Filter = string.Format("{0} (*.tpi)|*.tpi|{1} (*.*)|*.*", filterFiles, filterAllFiles);
            viewModel.FileName = "standard.tpi";
            if (_dialogService.ShowOpenFileDialog(this, viewModel))
            {
                // The initial value is overwritten through the out parameter.
                LicenseStorage.FileReadStatus readStatus = LicenseStorage.FileReadStatus.OK;
                if (_licenseRepository.ReadFromFile(viewModel.FileName, out readStatus))
                {
                    // The date-column flags are re-raised only when ReadFromFile reports success.
                    OnPropertyChanged("LicensesContainStartDate");
                    OnPropertyChanged("LicensesContainExpirationDate"); 
                }
                
                // The status is checked whatever ReadFromFile returned. DecryptingAid gets its own
                // message, Locked and Failed share one, and any other status shows nothing.
                if (readStatus == LicenseStorage.FileReadStatus.DecryptingAid)
                {
                    string message = ResourceStrings.GetCode("UIMessageCode_", "Unable to show some license(s) from the TPI file. Please regenerate the TPI file with a newer version of the License Administration Tool.");
                    title = ResourceStrings.GetCode("UITitleCode_", "Reading License(s) Failed");
                    _dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else if (readStatus == LicenseStorage.FileReadStatus.Locked)
                {
                    title = ResourceStrings.GetCode("UITitleCode_","Select Product ID file");
                    string message = ResourceStrings.GetCode("UICode_", "Reading of the Product ID File Failed");
                    _dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Hand);                    
                }
                else if (readStatus == LicenseStorage.FileReadStatus.Failed )
                {
                    title = ResourceStrings.GetCode("UITitleCode_", "Select Product ID file");
                    string message = ResourceStrings.GetCode("UICode_", "Reading of the Product ID File Failed");
                    _dialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Hand); 
                }
            }
        }

        private bool CanOpen
        {
            get
            {
                return _isInitialized;
            }
        }

        private void Exit()
        {
            // Does nothing when there is no main window.
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Close();
            }
        }

        private void Borrow()
        {
            // Setting the busy flag first disables the gated commands and takes the first progress
            // step.
            IsProcessing = true;
            Progress.Status = ResourceStrings.GetCode("UITitleCode_", "Borrowing License(s)");
            // One step per license marked with a borrow date of today or later, plus the step
            // already taken when IsProcessing was set. For example, three marked licenses give a
            // maximum of 4.
            Progress.Maximum = GrantedLicenses.Where(lvm => lvm.BorrowUntil >= DateTime.Today).Count()+1;
            LicenseOperationViewModel operationViewModel = new LicenseOperationViewModel(_dialogService);
            operationViewModel.LicenseRepository = _licenseRepository;
            operationViewModel.Title = ResourceStrings.GetCode("UITitleCode_", "Borrowing License(s)");
            operationViewModel.Progress.Maximum = Progress.Maximum;
            // This LINQ query is deferred, so the date filter is evaluated when the operation view
            // model enumerates it.
            IEnumerable<LicenseViewModel> itemsToBorrow = GrantedLicenses.Where(lvm => lvm.BorrowUntil >= DateTime.Today);
            operationViewModel.Borrow(itemsToBorrow);
            // The operation view model is disposed after ShowDialog returns.
            _dialogService.ShowDialog(this, operationViewModel);
            operationViewModel.Dispose();
        }

        private bool CanBorrow
        {
            get
            {
                // Borrowing needs initialization, no running operation, and at least one license
                // dated today or later.
                if(_isInitialized && !IsProcessing)
                {
                    return GrantedLicenses.Any(n => n.BorrowUntil >= DateTime.Today);
                }
                return false;
            }
        }

        private void ReturnBorrowed()
        {
            // Mirrors Borrow for licenses marked with ReturnLoan. For example, two marked licenses
            // give a progress maximum of 3.
            IsProcessing = true;
            Progress.Status = ResourceStrings.GetCode("UITitleCode_", "Return License(s)");
            Progress.Maximum = BorrowedLicenses.Where(lvm => lvm.ReturnLoan == true).Count() + 1;
            LicenseOperationViewModel operationViewModel = new LicenseOperationViewModel(_dialogService);
            operationViewModel.LicenseRepository = _licenseRepository;            
            operationViewModel.Title = ResourceStrings.GetCode("UITitleCode_", "Return License(s)");
            operationViewModel.Progress.Maximum = Progress.Maximum;
            // Deferred LINQ query, evaluated when ReturnBorrowed enumerates it.
            IEnumerable<LicenseViewModel> itemsToReturn = BorrowedLicenses.Where(lvm => lvm.ReturnLoan == true);
            operationViewModel.ReturnBorrowed(itemsToReturn);
            _dialogService.ShowDialog(this, operationViewModel);
            operationViewModel.Dispose();
            
        }

        private bool CanReturnBorrowed
        {
            get
            {
                // Returning needs initialization, no running operation, and at least one license
                // with ReturnLoan set.
                if (_isInitialized && !IsProcessing)
                {
                    return BorrowedLicenses.Any(n => n.ReturnLoan);
                }
                return false;
            }            
        }

        private void RefreshBorrowed()
        {
            IsProcessing = true;
            // Unlike borrow and return, no dialog is shown and the maximum is fixed at 100. The
            // read runs on a task, and its end arrives as OperationEnded.
            Progress.Maximum = 100;
            Progress.Increment("Refreshing...");
            CancellationToken token = new CancellationTokenSource().Token;
            Task t = new Task(() => _licenseRepository.ViewBorrowed(), token, TaskCreationOptions.AttachedToParent);
            t.Start();
        }

        private bool CanRefreshBorrowed
        {
            // Refresh only needs initialization and no running operation; it does not depend on
            // any marks.
            get { return _isInitialized && !IsProcessing; }
        }
        
        private void ChangeLanguage(object param)
        {
            if (param != null)
            {
                // A null argument, a non-string or an empty string leaves the language unchanged.
                string languageCode = param as string;
                if (!string.IsNullOrEmpty(languageCode))
                {
                    // The setting is stored only when ResourceStrings accepts the code.
                    if (ResourceStrings.CurrentUIStrings.ChangeLanguage(languageCode))
                    {
                        Properties.Settings.Default.Language = languageCode;
                        try
                        {
                            // If saving fails with a ConfigurationException, its BareMessage is
                            // shown. The language stays switched in memory and the notifications
                            // below are still raised.
                            Properties.Settings.Default.Save();
                        }
                        catch (System.Configuration.ConfigurationException ce)
                        {
                            string title = ResourceStrings.GetCode("UITitleCode_", "License Borrow Tool");
                            MessageBox.Show(ce.BareMessage, title, MessageBoxButton.OK, MessageBoxImage.Hand);
                        }            
                        OnPropertyChanged("CurrentLanguageCode");
                        // The window title is made from the interface texts too.
                        OnPropertyChanged("DisplayName");
                     }
                 }
            }
        }

        private bool CanChangeLanguage
        {
            // Language changes are always allowed.
            get { return true; }
        }  
  
        private void Help()
        {
            // CanHelp is re-checked here because it also resolves and caches _helpFile.
            if (CanHelp)
            {
                // The help file is opened with no parent control.
                System.Windows.Forms.Help.ShowHelp(null, _helpFile);
            }
        }

        /// <summary>
        /// Looks for a help file in the executable's folder and reports whether one exists.
        /// </summary>
        public bool CanHelp
        {
            get
            {
                if (string.IsNullOrEmpty(_helpFile))
                {
                    // "enu" is used when no language is configured.
                    string lang = "enu";
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.Language))
                        lang = Properties.Settings.Default.Language;
                    string localdir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    // Search order: folder\lang\LicenseBorrowTool.chm, then
                    // folder\LicenseBorrowTool_lang.chm, then folder\LicenseBorrowTool.chm. For
                    // lang "deu", a folder named deu is checked first.
                    _helpFile = string.Format(@"{0}\{1}\LicenseBorrowTool.chm", localdir, lang);
                    if (!File.Exists(_helpFile))
                    {
                        _helpFile = string.Format("{0}\\LicenseBorrowTool_{1}.chm", localdir, lang);
                        if (!File.Exists(_helpFile))
                        {
                            _helpFile = string.Format("{0}\\LicenseBorrowTool.chm", localdir);
                            if (!File.Exists(_helpFile))
                                _helpFile = null;
                        }
                    }
                }
                // A found path is cached, so later language changes keep the same help file. When
                // nothing is found the path stays null and the search is retried on the next
                // check.
                return !string.IsNullOrEmpty(_helpFile);
            }
        }
        #endregion //Commands
    }
}

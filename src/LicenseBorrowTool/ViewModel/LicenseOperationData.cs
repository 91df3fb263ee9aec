/*
 * Holds one licence's result for an operation's result list. The licence comes from a
 * LicenseViewModel and stays fixed. Status, status text and message can change later, and each
 * setter raises PropertyChanged with its own name only when the new value differs.
 */
using Tekla.Technology.Licenses.Model;

namespace Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel
{
    /// <summary>
    /// One row of an operation's results: the licence, its status and the error message.
    /// </summary>
    public class LicenseOperationData : ViewModelBase
    {
        private LicenseBorrowEventArgs.ActionType _status;
        private string _statusMessage;
        private string _message;
        /// <summary>
        /// License reads through this view model on each get.
        /// </summary>
        private readonly LicenseViewModel _license;

        public LicenseOperationData(LicenseBorrowEventArgs.ActionType status, string statusMessage, LicenseViewModel license)
        {
            _status = status;
            _statusMessage = statusMessage;
            _license = license;
        }

        public License License
        {
            get { return _license.License; }
        }

        public LicenseBorrowEventArgs.ActionType Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    OnPropertyChanged("StatusMessage");
                }
            }
        }

        /// <summary>
        /// The constructor does not set Message, so it stays null until assigned; strings compare
        /// by value, so assigning equal text raises nothing.
        /// </summary>
        public string Message
        {
            get { return _message; }
            set
            {
                if (_message != value)
                {
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }
        }
    }
}

using System;
using Tekla.Technology.Licenses.Model;

namespace Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel
{
    /// <summary>
    /// A licence as the lists show it, with the user's borrow and return marks.
    /// </summary>
    public class LicenseViewModel : ViewModelBase
    {
        private readonly MainWindowViewModel _owner;
        private DateTime _borrowUntil = DateTime.MinValue;
        private bool _returnLoan;

        public LicenseViewModel(License license, MainWindowViewModel owner)
        {
            License = license;
            _owner = owner;
        }

        public License License { get; private set; }

        /// <summary>
        /// The date to borrow the licence until; DateTime.MinValue means that it is not marked.
        /// </summary>
        public DateTime BorrowUntil
        {
            get { return _borrowUntil; }
            set
            {
                if (_borrowUntil != value)
                {
                    _borrowUntil = value;
                    OnPropertyChanged("BorrowUntil");
                    _owner.BorrowCommand.OnCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Marks a borrowed licence to be returned.
        /// </summary>
        public bool ReturnLoan
        {
            get { return _returnLoan; }
            set
            {
                if (_returnLoan != value)
                {
                    _returnLoan = value;
                    OnPropertyChanged("ReturnLoan");
                    _owner.ReturnBorrowedCommand.OnCanExecuteChanged();
                }
            }
        }

        public DateTime StartDate
        {
            get { return License.StartDate; }
        }

        public DateTime Expiration
        {
            get { return License.Expiration; }
        }

        /// <summary>
        /// The last date that the licence may be borrowed until: the loan cap from today.
        /// </summary>
        public DateTime MaxBorrowUntil
        {
            get { return DateTime.Today.AddMonths(App.MaxLoanInMonths); }
        }
    }
}

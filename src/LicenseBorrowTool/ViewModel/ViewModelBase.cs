using System;
using System.ComponentModel;

namespace Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel
{
    /// <summary>
    /// Base of the view models: change notification, the Close and Cancel commands that
    /// DialogService sets, the closing checks of the views and the dispose pattern.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Set once Dispose(bool) has run, so it runs only once.
        /// </summary>
        protected bool disposed;

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual string DisplayName { get; protected set; }

        /// <summary>
        /// Set by DialogService when the view model is shown in a dialog.
        /// </summary>
        public RelayCommand CloseCommand { get; set; }

        /// <summary>
        /// Set by DialogService when the view model is shown in a dialog.
        /// </summary>
        public RelayCommand CancelCommand { get; set; }

        public virtual bool CanClose
        {
            get { return true; }
        }

        public virtual bool CanCancel
        {
            get { return true; }
        }

        /// <summary>
        /// True lets DialogService close a non-modal window.
        /// </summary>
        public virtual bool Cancel()
        {
            return true;
        }

        public virtual void Close()
        {
        }

        /// <summary>
        /// False keeps the view open, and the view then calls CancelClosing.
        /// </summary>
        public virtual bool CanExecuteClosing()
        {
            return true;
        }

        public virtual void CancelClosing()
        {
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            disposed = true;
        }

        #endregion // IDisposable Members
    }
}

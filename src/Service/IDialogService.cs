using System.Collections.ObjectModel;
using System.Windows;
using Tekla.Technology.Licenses.Service.Dialogs;
using System.Threading;

namespace Tekla.Technology.Licenses.Service
{
    /// <summary>
    /// View models pass themselves as the owner and must be the DataContext of a registered view,
    /// or the calls that look up the owner throw.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Lets callers run UI work, such as ShowMessageBoxSync, on the thread that created the
        /// service.
        /// </summary>
        SynchronizationContext UIThread { get; }

        /// <summary>
        /// Returns a read-only collection of all the registered views in the service.
        /// </summary>
        ReadOnlyCollection<FrameworkElement> Views { get; }

        /// <summary>
        /// Register a view with the Dialog Service.
        /// </summary>
        /// <param name="view">View to register.</param>
        void Register(FrameworkElement view);

        /// <summary>
        /// Unregister a registered view with the Dialog Service.
        /// </summary>
        /// <param name="view">View to unregister.</param>
        void Unregister(FrameworkElement view);

        /// <summary>
        /// Shows a dialog view based on a given view model.
        /// </summary>
        /// <param name="ownerViewModel">View model of the owner window.</param>
        /// <param name="viewModel">View model to show on the dialog.</param>
        bool? ShowDialog(object ownerViewModel, LicenseBorrowTool.ViewModel.ViewModelBase viewModel);

        /// <summary>
        /// Non-modal counterpart of ShowDialog; it returns as soon as the window is shown.
        /// </summary>
        bool? ShowWindow(object ownerViewModel, LicenseBorrowTool.ViewModel.ViewModelBase viewModel);

        /// <summary>
        /// Message box showed
        /// </summary>
        MessageBoxResult ShowMessageBox(object ownerViewModel, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon);

        /// <summary>
        /// Invoke UI thread
        /// </summary>
        void ShowMessageBoxSync(object param);
        /// <summary>
        /// Shows an instance of OpenFileDialog, based on the given IOpenFileDialog.
        /// </summary>
        /// <param name="ownerViewModel">View model of the owner view.</param>
        /// <param name="openFileDialog">OpenFileDialog to show.</param>
        bool ShowOpenFileDialog(object ownerViewModel, IOpenFileDialog openFileDialog);

    }
}

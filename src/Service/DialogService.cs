using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using Tekla.Technology.Licenses.LicenseBorrowTool;
using Tekla.Technology.Licenses.Service.Dialogs;
using System.ComponentModel;

namespace Tekla.Technology.Licenses.Service
{
    /// <summary>
    /// Maps view models to windows, shows them modal or non-modal, and tracks registered views so
    /// that an owner view model can be resolved to the window that hosts it.
    /// </summary>
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Context of the thread that constructed the service; it is null if that thread had none.
        /// </summary>
        public SynchronizationContext UIThread { get; private set; }

        public DialogService(IDialogViewModelMappings windowViewModelMappings = null)
        {
            _windowViewModelMappings = windowViewModelMappings;
            _views = new HashSet<FrameworkElement>();
            this.UIThread = SynchronizationContext.Current;
        }

        /// <summary>
        /// Returns a read-only collection of all the registered views in the service.
        /// </summary>
        public ReadOnlyCollection<FrameworkElement> Views
        {
            // Returns a snapshot copy, so registrations made later do not appear in a collection
            // already returned.
            get { return new ReadOnlyCollection<FrameworkElement>(_views.ToList()); }
        }

        private readonly IDialogViewModelMappings _windowViewModelMappings;
        private readonly HashSet<FrameworkElement> _views;

        public static readonly DependencyProperty IsRegisteredViewProperty = 
            DependencyProperty.RegisterAttached(
                "IsRegisteredView",
                typeof(bool),
                typeof(DialogService),
                new UIPropertyMetadata(
                    new PropertyChangedCallback(IsRegisteredViewPropertyChanged)
                )
        );

        /// <summary>
        /// Register a view with the Dialog Service.
        /// </summary>
        /// <param name="view">View to register.</param>
        public void Register(FrameworkElement view)
        {
            // A view not yet inside a window is stored now and registered again on Loaded, when
            // its window exists and Closed can be hooked. The HashSet ignores the second Add.
            var owner = GetOwner(view);
            if (owner == null)
            {
                view.Loaded += LateRegister;
                _views.Add(view);
                return;
            }

            // Views are dropped when their window closes, so a closed window is never found as an
            // owner.
            owner.Closed += OwnerClosed;
            _views.Add(view);
        }

        /// <summary>
        /// Unregister a registered view with the Dialog Service.
        /// </summary>
        /// <param name="view">View to unregister.</param>
        public void Unregister(FrameworkElement view)
        {
            _views.Remove(view);
        }

        /// <summary>
        /// Shows a dialog view based on a given view model.
        /// </summary>
        /// <param name="ownerViewModel">View model of the owner window.</param>
        /// <param name="viewModel">View model to show on the dialog.</param>
        public bool? ShowWindow(object ownerViewModel, LicenseBorrowTool.ViewModel.ViewModelBase viewModel)
        {
            // The window type is chosen from the runtime type of the view model, not from the
            // declared parameter type.
            var dialogType = this._windowViewModelMappings.GetWindowTypeFromViewModelType(viewModel.GetType());
            return this.ShowWindow(ownerViewModel, viewModel, dialogType);
        }

        /// <summary>
        /// Shows a dialog view based on a given view model.
        /// </summary>
        /// <param name="ownerViewModel">View model of the owner window.</param>
        /// <param name="viewModel">View model to show on the dialog.</param>
        public bool? ShowDialog(object ownerViewModel, LicenseBorrowTool.ViewModel.ViewModelBase viewModel)
        {
            var dialogType = this._windowViewModelMappings.GetWindowTypeFromViewModelType(viewModel.GetType());
            return this.ShowDialog(ownerViewModel, viewModel, dialogType);
        }

        /// <summary>
        /// Shows a dialog view based on a given view model.
        /// </summary>
        /// <typeparam name="T">Type of dialog view to show</typeparam>
        /// <param name="ownerViewModel">View model of the owner view.</param>
        /// <param name="viewModel">View model to show on the dialog.</param>
        private bool? ShowDialog<T>(object ownerViewModel, LicenseBorrowTool.ViewModel.ViewModelBase viewModel) where T : Window
        {
            return this.ShowDialog(ownerViewModel, viewModel, typeof(T));
        }

        /// <summary>
        /// Message box showed
        /// </summary>
        public MessageBoxResult ShowMessageBox(object ownerViewModel, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            // FindOwnerWindow throws ArgumentException when the owner view model is not the
            // DataContext of any registered view.
            return MessageBox.Show(FindOwnerWindow(ownerViewModel), messageBoxText, caption, button, icon);
        }

        /// <summary>
        /// Invoke UI thread  
        /// </summary>
        public void ShowMessageBoxSync(object par)
        {
            // invoke method had 5 parameters
            List<object> paramList = par as List<object>;

            // The list must hold exactly five items in this order: owner view model, text,
            // caption, button, icon. A non-list argument, a shorter list or wrong enum types
            // throw.
            object ownerViewModel = paramList[0];
            string messageBoxText = paramList[1] as string;
            string caption = paramList[2] as string;
            MessageBoxButton button = (MessageBoxButton)paramList[3];
            MessageBoxImage icon = (MessageBoxImage)paramList[4];
            MessageBox.Show(FindOwnerWindow(ownerViewModel), messageBoxText, caption, button, icon);
        }

        /// <summary>
        /// Shows an instance of OpenFileDialog, based on the given IOpenFileDialog.
        /// </summary>
        /// <param name="ownerViewModel">View model of the owner view.</param>
        /// <param name="openFileDialog">OpenFileDialog to show.</param>
        public bool ShowOpenFileDialog(object ownerViewModel, IOpenFileDialog openFileDialog)
        {
            var browser = new Microsoft.Win32.OpenFileDialog
                              {
                                  CheckFileExists = openFileDialog.CheckFileExists,
                                  CheckPathExists = openFileDialog.CheckPathExists,
                                  Multiselect = openFileDialog.Multiselect,
                                  Title = openFileDialog.Title,
                                  DefaultExt = openFileDialog.DefaultExt,
                                  Filter = openFileDialog.Filter,
                                  FileName = openFileDialog.FileName,
                                  AddExtension = openFileDialog.AddExtension,
                              };

            var dialogResult = browser.ShowDialog();
            // Only an explicit true counts as success. On false or null the caller's FileName and
            // FileNames keep their values.
            var success = dialogResult.GetValueOrDefault() && dialogResult.HasValue;
            if (success)
            {
                openFileDialog.FileName = browser.FileName;
                openFileDialog.FileNames = browser.FileNames;
            }

            return success;
        }

        /// <summary>
        /// Returns if the view is registered with the DialogService.
        /// 
        /// WARNING: Can lookup only views that was attached.
        /// </summary>
        /// <param name="target">Target view.</param>
        public static bool GetIsRegisteredView(FrameworkElement target)
        {
            return (bool)target.GetValue(IsRegisteredViewProperty);
        }

        /// <summary>
        /// Attaches a view to the DiaglogService.
        /// </summary>
        /// <param name="target">Target view.</param>
        /// <param name="value">True to register, false to unregister.</param>
        public static void SetIsRegisteredView(FrameworkElement target, bool value)
        {
            target.SetValue(IsRegisteredViewProperty, value); 
        }

        /// <summary>
        /// Called when True is provided to IsRegisteredView property of the DialogService.
        /// </summary>
        /// <param name="target">View.</param>
        /// <param name="e">INformation from the dependency property.</param>
        private static void IsRegisteredViewPropertyChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            // Skipped in the designer so that design surfaces never resolve services from
            // ServiceLocator.
            if (DesignerProperties.GetIsInDesignMode(target))
                return;

            var view = target as FrameworkElement;
            if (view != null)
            {
                // The callback fires only when the value changes, so setting false on a view that
                // was never registered does nothing.
                var isRegistered = (bool)e.NewValue;

                if (isRegistered)
                    ServiceLocator.Resolve<IDialogService>().Register(view);
                else 
                    ServiceLocator.Resolve<IDialogService>().Unregister(view);
            }
        }

        /// <summary>
        /// Shows a dialog View based on a given view model.
        /// </summary>
        /// <param name="ownerViewModel">View model of the owner view.</param>
        /// <param name="viewModel">View model of the dialog.</param>
        /// <param name="dialogType">Type of dialog to show</param>
        private bool? ShowWindow(object ownerViewModel, LicenseBorrowTool.ViewModel.ViewModelBase viewModel, Type dialogType)
        {
            // Returns null without creating a window when no view is registered, because no owner
            // could be found.
            if (this._views.Count == 0)
                return null;

            bool? result = false;

            //Create the dialog
            var dialog = (Window)Activator.CreateInstance(dialogType);

            // Look up the Owner view based on the viewModel
            Window owner = this.FindOwnerWindow(ownerViewModel);
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            // Commands (for Buttons of Dialog Window)

            // ... Close
            viewModel.CloseCommand = new RelayCommand(o =>
            {
                // The view model's close logic runs before the window closes.
                viewModel.Close();
                dialog.Close();
            },
            o => viewModel.CanClose
            );

            // ... Cancel
            viewModel.CancelCommand = new RelayCommand(
                o =>
                {
                    // The window closes only if the view model accepts the cancel.
                    if (viewModel.Cancel())
                    {
                        dialog.Close();
                    }
                },
                o => viewModel.CanCancel
            );

            dialog.DataContext = viewModel;

            //Display the dialog
            dialog.Show();

            // Show returns immediately, so the false returned here carries no user choice.
            return result;
        }

        /// <summary>
        /// Shows a dialog View based on a given view model.
        /// </summary>
        /// <param name="ownerViewModel">View model of the owner view.</param>
        /// <param name="viewModel">View model of the dialog.</param>
        /// <param name="dialogType">Type of dialog to show</param>
        private bool? ShowDialog(object ownerViewModel, LicenseBorrowTool.ViewModel.ViewModelBase viewModel, Type dialogType)
        {
            Window owner = null;
            bool? result = false;

            if (this._views.Count == 0)
                return null;

            //Create the dialog
            var dialog = (Window)Activator.CreateInstance(dialogType);

            // Look up the Owner view based on the viewModel
            owner = this.FindOwnerWindow(ownerViewModel);
            if (owner != null)
            {
                dialog.Owner = owner;
                // The owner is focused before the modal loop starts. Without an owner, the dialog
                // is made topmost so it is not hidden behind other windows.
                owner.Focus();
            }
            else
                dialog.Topmost = true;

            // Commands (for Buttons of Dialog Window)

            // ... Close
            viewModel.CloseCommand = new RelayCommand(
                o =>
                {
                    // Setting DialogResult on a modal window closes it and makes ShowDialog return
                    // true.
                    dialog.DialogResult = true;
                },
                o => viewModel.CanClose
            );

            // ... Cancel
            viewModel.CancelCommand = new RelayCommand(
                o =>
                {
                    // DialogResult is set first and the result of Cancel() is ignored, so a modal
                    // cancel always closes the dialog.
                    dialog.DialogResult = false;
                    viewModel.Cancel();
                },
                o => viewModel.CanCancel
            );

            dialog.DataContext = viewModel;

            //Display the dialog
            if (owner != null)
                dialog.Owner.IsEnabled = false; // Otherwise you can play with the UI even after the Window was opened.
            // Blocks until the dialog closes. The owner is enabled again and refocused after it
            // returns.
            result = dialog.ShowDialog();
            if (owner != null)
            {
                dialog.Owner.IsEnabled = true;
                owner.Focus();
            }

            viewModel = null;
            return result;
        }

        /// <summary>
        /// Looks up the Owner View based on a given ViewModel.
        /// </summary>
        /// <param name="viewModel">ViewModel of the Owner View.</param>
        private Window FindOwnerWindow(object viewModel)
        {
            // Matches by reference, not by Equals. SingleOrDefault throws
            // InvalidOperationException if two registered views share the same view model.
            var owner = this._views.SingleOrDefault(v => ReferenceEquals(v.DataContext, viewModel));

            if (owner == null)
                throw new ArgumentException("Viewmodel is not referenced by any registered View.");

            var window = owner as Window;
            // For a view nested in a window, the hosting window is the owner. This is null when
            // the view is not in any window.
            if (window == null)
                window = Window.GetWindow(owner);

            return window;
        }

        private void LateRegister(object sender, RoutedEventArgs e)
        {
            var view = sender as FrameworkElement;
            if (view != null)
            {
                // Unhooked first so that a later Loaded, for example on reload, does not register
                // the view again.
                view.Loaded -= LateRegister;
                this.Register(view);
            }
        }

        private void OwnerClosed(object sender, EventArgs e)
        {
            var owner = sender as Window;
            if (owner != null)
            {
                // ToArray takes a copy because Unregister changes the set during the loop.
                foreach (var view in this._views.Where(view => Window.GetWindow(view) == owner).ToArray())
                    this.Unregister(view);
            }
        }

        private Window GetOwner(FrameworkElement view)
        {
            // Null while the element is not yet part of a window's tree.
            return (view as Window ?? Window.GetWindow(view));
        }
    }
}

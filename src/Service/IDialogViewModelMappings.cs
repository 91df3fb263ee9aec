using System;
using System.Linq;
using System.Windows;
using Tekla.Technology.Licenses.Service.Dialogs;


namespace Tekla.Technology.Licenses.Service
{
    /// <summary>
    /// Returned types must derive from Window and have a public parameterless constructor, because
    /// DialogService creates them with Activator.CreateInstance.
    /// </summary>
    public interface IDialogViewModelMappings
    {
        /// <summary>
        /// Returns a Window type based on a given viewModel type.
        /// </summary>
        /// <param name="viewModelType">View Model type to get mapped Window from.</param>
        Type GetWindowTypeFromViewModelType(Type viewModelType);
    }
}

/*
 * Maps each dialog view-model type to the window type that displays it, so a dialog service can
 * create a window from a view model. The map is fixed in the constructor at three pairs.
 */
using System;
using System.Collections.Generic;
using Tekla.Technology.Licenses.LicenseBorrowTool;
using Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel;

namespace Tekla.Technology.Licenses.Service
{
	public class DialogViewModelMappings : IDialogViewModelMappings
	{
        private IDictionary<Type, Type> mappings;

		public DialogViewModelMappings()
		{
			this.mappings = new Dictionary<Type, Type>
			{
				{ typeof( MainWindowViewModel ), typeof( MainWindow ) },
                { typeof( ConnectToServerViewModel ), typeof( ConnectToWindow ) },
                { typeof( LicenseOperationViewModel ), typeof( LicenseOperationWindow ) }
			};
		}

		public Type GetWindowTypeFromViewModelType( Type viewModelType )
		{
			// The dictionary indexer throws KeyNotFoundException for a view-model type with no
			// entry.
			return this.mappings[viewModelType];
		}
	}
}

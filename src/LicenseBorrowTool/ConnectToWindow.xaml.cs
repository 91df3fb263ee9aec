/*
 * WPF window whose only code builds the layout declared in its XAML.
 */
using System.Windows;
using System.Windows.Interop;


namespace Tekla.Technology.Licenses.LicenseBorrowTool
{
    public partial class ConnectToWindow: Window
    {
		#region Public methods
		public ConnectToWindow()
		{
			// Without this call, the controls declared in XAML are never created.
			InitializeComponent();
		}
        #endregion
    }
}

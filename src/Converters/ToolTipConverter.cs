using System;
using Tekla.Technology.Licenses.LicenseBorrowTool;
using Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel;
using System.Windows.Data;

namespace Tekla.Technology.Licenses.Converters
{
    /// <summary>
    /// Converts the ViewModel to a string that is the tooltip text of the report button.
    /// </summary>
    public class ToolTipConverter : IValueConverter
    {
        /// <summary>
        /// Conversion as required by the IValueConverter interface (see its docs)
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) 
        {
            // Stays null for a LicenseViewModel, for any other type, or when the parameter is not
            // a non-empty string.
            string returnValue = null;

            LicenseViewModel lvm = value as LicenseViewModel;
            if (lvm == null)
            {
                // In UserActions view, we need to combine the real tooltip with the file path.
                LicenseOperationViewModel lovm = value as LicenseOperationViewModel;
                string key = parameter as string;

                if (lovm != null && !String.IsNullOrEmpty(key))
                {
                    // Nothing is inserted between the two parts, so GetTempPath's result must end
                    // with a path separator.
                    string path = lovm.GetTempPath() + "Tekla Structures License Borrow Tool\\Reports";
                    string tooltip = ResourceStrings.GetCode("UIToolTip_", key);
                    // Puts the resource tooltip on the first line and the report folder on the
                    // second.
                    returnValue = String.Format("{0}\n{1}", tooltip, path);
                }
            }
            
            return returnValue;
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) 
        {
            return null;
        }
    }
}

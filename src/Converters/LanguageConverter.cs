/*
 * Turns a bound string into display text. With no parameter it returns the trimmed value. With the
 * parameter "UICode_LanguageNameInEnglish" it asks the UI strings for that key in the language
 * named by the value. Any other parameter is joined with the value into a resource key. Whenever
 * no text is found, the trimmed input is shown instead. Conversion runs one way only.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Data;

namespace Tekla.Technology.Licenses.Converters
{
    public class LanguageConverter: IValueConverter
    {

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
			String info = String.Empty;
            // A null or non-string value skips all lookups and returns String.Empty.
            if (value != null && value is string)
            {
                if (parameter == null) return ((string)value).Trim();

                String inputValue = ((string)value).Trim();

                String keyPrefix = parameter as String;

                if (keyPrefix.Equals("UICode_LanguageNameInEnglish"))
                    info = Tekla.Technology.Licenses.LicenseBorrowTool.ResourceStrings.CurrentUIStrings.GetStringInLanguage("UICode_LanguageNameInEnglish", inputValue);
				else
				{
                    StringBuilder key = new StringBuilder(keyPrefix);
					key.Append("_");
					// Only letters and digits go into the key, so parameter "Lang" with value "
					// en-US " builds the key "Lang_enUS".
					for (int i = 0; i < inputValue.Length; ++i)
					{
						if (Char.IsLetterOrDigit(inputValue[i]))
							key.Append(inputValue[i]);
					}
					String databaseKey = key.ToString();

					info = Tekla.Technology.Licenses.LicenseBorrowTool.ResourceStrings.CurrentUIStrings[databaseKey];
				}

				if (String.IsNullOrEmpty(info)) 
					return inputValue;
            }
			return info;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}

/*
 * Picks an icon image for an integer of trust bits, for use in WPF bindings: bit 1 marks restore,
 * bit 2 host and bit 4 time. Each combination of these bits loads its own icon file from
 * Resources, and zero loads an icon of its own. The conversion goes one way only, since
 * ConvertBack returns null.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Tekla.Technology.Licenses.Converters
{
    public class TrustFlagsImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing needs the bound value to be a boxed int; any other type throws
            // InvalidCastException here, and null throws NullReferenceException.
            int flags = (int)value;

            BitmapImage source = new BitmapImage();
            // The Uri is assigned between BeginInit and EndInit, so the image loads once, with its
            // final source, when EndInit runs.
            source.BeginInit();
            if (flags == 0)
            {
                source.UriSource = new Uri(@"Resources/trustHostTimeRestore.ico", UriKind.Relative);
            }
            else
            {
                // Each bit is tested on its own, so bits above 4 play no part in the choice. For
                // example, flags 5 sets restore and time but not host, which gives
                // trustTimeRestore.ico.
                bool trustRestore = (flags & 1) != 0;
                bool trustHost = (flags & 2) != 0;
                bool trustTime = (flags & 4) != 0;

                // The checks run from all three bits, through the pairs, to the single bits, so a
                // value with more bits set matches its more specific icon before any single-bit
                // case.
                if (trustRestore && trustHost && trustTime)
                {
                    source.UriSource = new Uri(@"Resources/trusted.ico", UriKind.Relative);
                }
                else if (trustRestore && trustHost)
                {
                    source.UriSource = new Uri(@"Resources/trustHostRestore.ico", UriKind.Relative);
                }
                else if (trustRestore && trustTime)
                {
                    source.UriSource = new Uri(@"Resources/trustTimeRestore.ico", UriKind.Relative);
                }
                else if (trustHost && trustTime)
                {
                    source.UriSource = new Uri(@"Resources/trustHostTime.ico", UriKind.Relative);
                }
                else if (trustRestore)
                {
                    source.UriSource = new Uri(@"Resources/trustRestore.ico", UriKind.Relative);
                }
                else if (trustTime)
                {
                    source.UriSource = new Uri(@"Resources/trustTime.ico", UriKind.Relative);
                }
                else if (trustHost)
                {
                    source.UriSource = new Uri(@"Resources/trustHost.ico", UriKind.Relative);
                }
            }

            source.EndInit();

            return source;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}

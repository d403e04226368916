/*
 * WPF value converter that turns a progress number into a localized label for one-way bindings;
 * ConvertBack throws.
 */
using AutoXSetup.Help;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Windows.Data;

namespace AutoXSetup.Converts
{
    public class ProgressConverts : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed double passes; an int or null gives an empty string.
            if (value is Double)
            {

                var trip = LanguageHelper.GetValue("Title_trip10");
                // The value is shown as given, not multiplied by 100. 7.5 gives "<text>(07.5%)"
                // because 00.0 pads to two integer digits and one decimal.
                return string.Format("{0}({1:00.0}%)", trip, value);
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}

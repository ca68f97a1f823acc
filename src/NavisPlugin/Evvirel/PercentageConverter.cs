/*
 * Scales a bound number by an integer percentage given as ConverterParameter, and can be used
 * directly as a XAML markup extension that hands out one shared instance.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Evvirel
{
    public class PercentageConverter : MarkupExtension, IValueConverter
    {
        private static PercentageConverter _instance;

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
          System.Globalization.CultureInfo culture)
        {
            // E.g. value 200 with parameter "25" gives 200 * 25 * 0.01 = 50; a non-integer
            // parameter such as "12.5" makes int.Parse throw.
            return System.Convert.ToDouble(value) * int.Parse(parameter as string) * 0.01;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
          System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Markup

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new PercentageConverter());
        }

        #endregion
    }
}

/*
 * Scales a bound number by a percentage given as the converter parameter, and also works as a XAML
 * markup extension that hands out one shared instance.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;


namespace Evvirel
{
    [ValueConversion(typeof(double), typeof(double))]
    public class PercentageConverter : MarkupExtension, IValueConverter
    {
        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter must parse as an integer. For example, value 200 with "50" gives 200 *
            // 50 * 0.01 = 100. A null or non-integer parameter such as "12.5" makes int.Parse
            // throw.
            return System.Convert.ToDouble(value) * int.Parse(parameter as string) * 0.01;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion


        private static PercentageConverter _instance;


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Creates the instance on first use and returns that same object for every later XAML
            // use.
            return _instance ?? (_instance = new PercentageConverter());
        }
    }
}

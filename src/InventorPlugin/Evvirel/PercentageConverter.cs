/*
 * Scales a bound number by a percentage given as the converter parameter, and acts as its own
 * markup extension so XAML can use it inline.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Markup;

namespace Evvirel
{
    public class PercentageConverter : MarkupExtension, IValueConverter
    {
        private static PercentageConverter _instance;


        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter must be an integer string; e.g. value 200 with "25" gives 200 * 25 *
            // 0.01 = 50.
            return (System.Convert.ToDouble(value) * Int32.Parse(parameter as string) * 0.01);

        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new PercentageConverter());
        }

    }
}

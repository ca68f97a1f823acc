/*
 * WPF converter that returns a bound number scaled by a percentage passed as the converter
 * parameter; it can be used directly in XAML as a markup extension.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Evvirel
{
    [ValueConversion(typeof(double), typeof(string))]
    public class PercentageConverter : MarkupExtension, IValueConverter
    {
        private static PercentageConverter _instance;

        /// <summary>
        /// For example, a value of 200 with parameter "25" gives 200 × 25 × 0.01 = 50; the
        /// parameter must parse as an integer.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value) * int.Parse(parameter as string) * 0.01;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The first XAML use creates the instance, and every later use gets that same one.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new PercentageConverter());
        }
    }
}

/*
 * Turns a Result severity into the brush used to colour it in WPF bindings: OK is black, Error
 * red, Warning dark goldenrod and Information blue. The conversion only goes one way.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace TELDEVIA.PDM.GUI
{
    public class ResultToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value is cast straight to ResultValue, so a number outside the four named
            // members reaches default and gets a null brush.
            switch ((Result.ResultValue)value)
            {
                case Result.ResultValue.OK:
                    return Brushes.Black;
                case Result.ResultValue.Error:
                    return Brushes.Red;
                case Result.ResultValue.Warning:
                    return Brushes.DarkGoldenrod;
                case Result.ResultValue.Information:
                    return Brushes.Blue;
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Turning a brush back into a severity is not supported, so a two-way binding that
            // tries it throws.
            throw new NotSupportedException();
        }
    }
}

/*
 * WPF value converter that inverts a boolean in both binding directions.
 */
using System;
using System.Windows.Data;

namespace GpsPlugin.Convertors
{
	public class BoolNegation : IValueConverter
	{
		public static readonly BoolNegation Instance = new BoolNegation();

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Convert.ToBoolean maps null to false, so a null value yields true; ConvertBack
			// applies the same inversion.
			return !System.Convert.ToBoolean(value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return !System.Convert.ToBoolean(value);
		}
	}
}

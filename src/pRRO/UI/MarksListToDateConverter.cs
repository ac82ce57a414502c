/*
 * One-way WPF converter that shows when the first mark in a list was scanned into an order. A null
 * or empty list gives null, which leaves the cell blank.
 */
using pRRO.StampsModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace pRRO.UI
{	
	[ValueConversion(typeof(String), typeof(List<ScannedInOrderMark>))]
	public class MarksListToDateConverter : IValueConverter
	{
		public object Convert(object value, Type targetType,
			object parameter, CultureInfo culture)
		{
			if (value == null) return null;
			List<ScannedInOrderMark> marks = (List<ScannedInOrderMark>)value;
			if (marks.Count == 0) return null;
			// Uses only the first mark. ToString formats with the current thread culture, not with
			// the culture argument.
			return marks.FirstOrDefault().WhenScannedInOrderDate.ToString();
		}

		public object ConvertBack(object value, Type targetType,
			object parameter, CultureInfo culture)
		{
			// Returning UnsetValue means edits are never written back to the source.
			return DependencyProperty.UnsetValue;
		}
	}
}

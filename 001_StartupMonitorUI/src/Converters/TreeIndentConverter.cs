/*
 * Converts a tree node's indent into a left margin: a double is taken as pixels, and an int as a
 * depth of 18 pixels per level.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace StartupMonitor.UI.Converters;

public class TreeIndentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any other input, including null, keeps 0 and gives only the base padding. An int of 2
        // gives 4 + 36 = 40 on the left, with 8 on the right.
        double indent = 0;
        if (value is double d)
        {
            indent = d;
        }
        else if (value is int i)
        {
            indent = i * 18;
        }
        
        // Base padding of 4 pixels is added
        return new Thickness(4 + indent, 0, 8, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/*
 * Turns a ListView row container into its 1-based row number for display.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace DuplicatePhotoRemover
{
    public class IndexConverter : IValueConverter
    {
        /// <summary>
        /// Looks up the container's position in its ListView; the third row, index 2, shows "3".
        /// </summary>
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            var item = (ListViewItem)value;
            ListView listView = ItemsControl.ItemsControlFromItemContainer(item) as ListView;
            int index = listView.ItemContainerGenerator.IndexFromContainer(item);
            return (index + 1).ToString();
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Display only; converting back is not supported.
            throw new NotSupportedException();
        }
    }
}

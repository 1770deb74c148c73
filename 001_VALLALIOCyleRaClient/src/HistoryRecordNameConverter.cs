/*
 * A one-way multi-binding converter that asks the main window view model for the display name of a
 * history record id.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using VALLALIO.CyleRa.Client.ViewModels;

namespace VALLALIO.CyleRa.Client;

public sealed class HistoryRecordNameConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Needs exactly two values, in this order. Any other shape, such as an unset value while
        // bindings initialize, yields an empty string.
        if (values is not [Guid historyRecordId, MainWindowViewModel viewModel])
        {
            return string.Empty;
        }

        return viewModel.GetHistoryRecordName(historyRecordId);
    }

    /// <summary>
    /// Conversion is one-way. Every target gets UnsetValue, so nothing is written back.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        targetTypes.Select(_ => DependencyProperty.UnsetValue).ToArray();
}

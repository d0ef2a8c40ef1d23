/*
 * Maps a CI rollup status string to a Visual Studio status image moniker for a status icon.
 * Matching is exact and case-sensitive, so a null value, a non-string value or any status that is
 * not listed gets the information icon.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Imaging;

namespace StartScreen.ToolWindows.Controls
{
    /// <summary>
    /// Convert a CI rollup status string into a Visual Studio image moniker.
    /// </summary>
    public class CiStatusToMonikerConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The "as" cast turns non-string input into null, which matches no literal and falls
            // to the discard arm; "Success" with a capital letter does the same.
            return (value as string) switch
            {
                "success"   => KnownMonikers.StatusOK,
                "failure"   => KnownMonikers.StatusError,
                "pending"   => KnownMonikers.StatusRunning,
                "cancelled" => KnownMonikers.StatusStopped,
                "skipped"   => KnownMonikers.StatusExcluded,
                _           => KnownMonikers.StatusInformation
            };
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

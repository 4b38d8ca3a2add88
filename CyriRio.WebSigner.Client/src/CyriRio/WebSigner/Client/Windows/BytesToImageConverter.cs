/*
 * Turns image bytes from bindings into Avalonia images: a WindowIcon when the target type is
 * WindowIcon, otherwise a Bitmap, both read from a MemoryStream over the bytes.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace CyriRio.WebSigner.Client.Windows
{
    /// <summary>
    /// Turns the view models' image bytes into a bitmap, or into a window icon when bound to Icon.
    /// </summary>
    internal sealed class BytesToImageConverter : IValueConverter
    {
        /// <summary>
        /// The converter keeps no state, so one shared instance serves every binding.
        /// </summary>
        public static readonly BytesToImageConverter Instance = new BytesToImageConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, non-byte values and empty arrays give null, so no image decoding is attempted.
            if (!(value is byte[] bytes) || bytes.Length == 0)
            {
                return null;
            }

            if (targetType == typeof(WindowIcon))
            {
                return new WindowIcon(new MemoryStream(bytes));
            }

            return new Bitmap(new MemoryStream(bytes));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back always throws, so bindings using this must be one-way.
            throw new NotSupportedException();
        }
    }
}

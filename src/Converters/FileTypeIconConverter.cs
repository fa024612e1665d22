using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace MelroFen.Converters {
    /// <summary>
    /// Maps a file type (MelroFen.Models.ProjectFiles.FileType) to its icon: the application
    /// resource "FileIcons." + member name, or "FileIcons.Unknown" when there is none.
    /// </summary>
    public class FileTypeIconConverter : IValueConverter {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
            var app = Application.Current;
            if (app == null) return null;

            var name = value?.ToString();
            if (name != null && app.TryFindResource("FileIcons." + name, out var icon) && icon is IImage image) {
                return image;
            }
            return app.TryFindResource("FileIcons.Unknown", out var fallback) ? fallback as IImage : null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}

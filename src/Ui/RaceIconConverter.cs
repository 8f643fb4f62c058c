using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace AionDPS.Ui;

/// <summary>
/// Maps a race name to its bundled emblem PNG under <c>assets/races/icons</c>.
/// If the file is missing the converter returns <c>null</c>.
/// </summary>
public sealed class RaceIconConverter : IValueConverter
{
    /// <summary>
    /// Keys ignore case, so names differing only in case share one bitmap.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-string and empty values give no image.
        if (value is not string race || race.Length == 0)
            return null;

        var path = Path.Combine(
            AppContext.BaseDirectory, "assets", "races", "icons", $"{race}.png");
        // Existence is checked on every call, so a missing file returns null and is never cached.
        if (!File.Exists(path))
            return null;

        // GetOrAdd may run the loader more than once under races; only one result is kept.
        return Cache.GetOrAdd(race, _ => LoadFrozen(path));
    }

    internal static BitmapImage LoadFrozen(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad; // release the file handle
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze(); // share one decode through the cache
        return bitmap;
    }

    public object? ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

using System.Collections.Concurrent;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using AionDPS.Data;

namespace AionDPS.Ui;

/// <summary>
/// Maps a class name to its icon under <c>assets/classes/icons</c>, the file ClassCatalog
/// picks (the "-fluent" one when present); no icon gives <c>null</c>.
/// </summary>
public sealed class ClassIconConverter : IValueConverter
{
    private static readonly ConcurrentDictionary<string, BitmapImage> Cache = new(StringComparer.OrdinalIgnoreCase);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string className || ClassCatalog.IconFileName(className) is not { } fileName)
            return null;
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "classes", "icons", fileName);
        return Cache.GetOrAdd(fileName, _ => RaceIconConverter.LoadFrozen(path));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

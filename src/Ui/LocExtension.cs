/*
 * Lets XAML write a key and get a one-way binding to LocalizationManager.Instance's indexer for
 * that key, instead of a fixed string.
 */
namespace AionDPS.Ui;

/// <summary>Markup extension para binding ao idioma.</summary>
public sealed class LocExtension : System.Windows.Markup.MarkupExtension
{
    public string Key { get; set; } = "";
    public LocExtension() { }
    public LocExtension(string key) { Key = key; }
    /// <summary>
    /// The path "[Key]" addresses the indexer.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new System.Windows.Data.Binding("[" + Key + "]")
        {
            Source = LocalizationManager.Instance,
            Mode = System.Windows.Data.BindingMode.OneWay,
        }.ProvideValue(serviceProvider);
}

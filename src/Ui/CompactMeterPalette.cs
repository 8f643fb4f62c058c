using System.Windows.Media;

namespace AionDPS.Ui;

/// <summary>
/// Rank-coded accent colors shared by the meter bars. Accents are fully opaque; borders use
/// the same hues at low opacity. Ranks outside the palette are clamped to its ends.
/// </summary>
internal static class CompactMeterPalette
{
	/// <summary>
	/// Ranks are 1-based. Rank 0 or below gets the first colour, and rank 7 gets the fifth.
	/// </summary>
	internal static Brush Accent(int rank) { return Accents[Math.Clamp(rank, 1, Accents.Length) - 1]; }
	internal static Brush Border(int rank) { return Borders[Math.Clamp(rank, 1, Borders.Length) - 1]; }

	internal static Brush Frozen(byte r, byte g, byte b) { return Frozen(255, r, g, b); }

	private static Brush Frozen(byte a, byte r, byte g, byte b)
	{
		var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
		// Frozen brushes are immutable and can be shared across threads from these static arrays.
		brush.Freeze();
		return brush;
	}

	private static readonly Brush[] Accents = [ Frozen(217, 154, 66), Frozen(85, 168, 214), Frozen(140, 117, 199), Frozen(98, 176, 132), Frozen(201, 114, 145) ];
	/// <summary>
	/// Alpha 46 of 255 is roughly 18% opacity. Keep the same order and length as Accents so each
	/// rank's border matches its accent.
	/// </summary>
	private static readonly Brush[] Borders = [ Frozen(46, 217, 154, 66), Frozen(46, 85, 168, 214), Frozen(46, 140, 117, 199), Frozen(46, 98, 176, 132), Frozen(46, 201, 114, 145) ];
}

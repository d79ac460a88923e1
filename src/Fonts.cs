/*
 * The UI's font: Segoe UI Variable where Windows has it (11), else Segoe UI, else the font
 * Windows uses for its message boxes (Wine has neither Segoe).
 */
using System.Drawing.Text;

namespace Torritia;

internal static class Fonts
{
    static string? family;

    /// The UI font at size points, bold or regular. The caller owns it.
    public static Font Ui(float size, bool bold) => new(Family, size, bold ? FontStyle.Bold : FontStyle.Regular);

    /// The UI font's family name (GDI+'s generic families aren't there under Wine).
    public static string Family => family ??= Find();

    static string Find()
    {
        using var installed = new InstalledFontCollection();
        var names = installed.Families.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new[] { "Segoe UI Variable Text", "Segoe UI Variable", "Segoe UI" }.FirstOrDefault(names.Contains)
            ?? SystemFonts.MessageBoxFont?.FontFamily.Name ?? Control.DefaultFont.FontFamily.Name;
    }
}

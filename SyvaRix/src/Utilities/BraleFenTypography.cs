namespace SyvaRix.Utilities;

// The UI font of the shell's forms: Microsoft YaHei UI where it is installed, else the system's message font.
internal static class BraleFenTypography
{
    private const string PreferredFamily = "Microsoft YaHei UI";
    private static readonly Lazy<FontFamily> Family = new(ResolveFamily);

    public static Font Create(float size, FontStyle style = FontStyle.Regular, GraphicsUnit unit = GraphicsUnit.Point) => new(Family.Value, size, style, unit);

    private static FontFamily ResolveFamily()
    {
        using var installed = new System.Drawing.Text.InstalledFontCollection();
        return installed.Families.FirstOrDefault(family => string.Equals(family.Name, PreferredFamily, StringComparison.OrdinalIgnoreCase))
            ?? SystemFonts.MessageBoxFont.FontFamily;
    }
}

namespace ZenveFen;

public static class FontScanner
{
    /// <summary>The Fonts folder beside the program, where the legacy Telugu7 fonts are put.</summary>
    public static string LegacyFontsFolder => Path.Combine(AppContext.BaseDirectory, "Fonts");
}

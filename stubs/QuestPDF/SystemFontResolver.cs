// Part of the QuestPDF stand-in: gives PDFsharp the machine's installed fonts (Windows' Arial, or Debian's Liberation Sans / DejaVu Sans).
using PdfSharp.Fonts;

namespace QuestPDF.Fluent
{
    /// <summary>
    /// Every family the report asks for (it asks for Arial only) is printed with the first sans
    /// face found: Arial in the Windows fonts folder, else Liberation Sans (fonts-liberation,
    /// Arial's metrics) or DejaVu Sans (fonts-dejavu-core) under /usr/share/fonts. No font file
    /// ships with the program.
    /// </summary>
    sealed class SystemFontResolver : IFontResolver
    {
        static readonly string[] Regular = { "arial.ttf", "LiberationSans-Regular.ttf", "DejaVuSans.ttf" };
        static readonly string[] Bold = { "arialbd.ttf", "LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf" };

        public static void Register()
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new SystemFontResolver();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(bold ? "bold" : "regular", false, italic);

        public byte[] GetFont(string faceName)
        {
            var folders = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts" }.Where(Directory.Exists).ToList();
            var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };
            foreach (var name in faceName == "bold" ? Bold : Regular)
                foreach (var folder in folders)
                    if (Directory.EnumerateFiles(folder, name, options).FirstOrDefault() is { } file)
                        return File.ReadAllBytes(file);

            throw new FileNotFoundException("No Arial, Liberation Sans or DejaVu Sans font is installed (Debian: apt-get install fonts-liberation).");
        }
    }
}

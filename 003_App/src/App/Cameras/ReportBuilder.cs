/*
 * Builds PDF report pieces with MigraDoc on PdfSharpCore. It makes A4 landscape sections with a
 * page-numbered footer, and tables whose column widths split the printable width in proportion to
 * weights. Cell text is wrapped before it is added, so long unbroken words stay inside their
 * column. Wrapping measures text through one lazily created measuring context guarded by a lock.
 * EmbeddedFontResolver supplies two font faces read from application resources and is installed
 * once, through EnsureRegistered, as PdfSharpCore's global resolver.
 */
using System.Collections.Concurrent;
using System.IO;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
namespace App.Cameras;
internal static class ReportBuilder
{
    private const string FontFamilyName = "Be Vietnam Pro";
    private static readonly Color AccentRed = Color.FromRgb(200, 16, 46),
            HeaderFill = Color.FromRgb(244, 236, 228), // header band fill
            BorderGray = Color.FromRgb(217, 212, 206), // mid-border
            SuccessFill = Color.FromRgb(227, 244, 232),
            FailureFill = Color.FromRgb(253, 227, 227),
            FooterGray = Color.FromRgb(107, 107, 112); // footer gray
    /// <summary>
    /// 277 mm is the A4 landscape width of 297 mm minus the two 10 mm side margins set in
    /// AddLandscapeSection.
    /// </summary>
    private static readonly Unit ContentWidth = Unit.FromMillimeter(277);

    private static Section AddLandscapeSection(Document document)
    {
        Section section = document.AddSection();
        PageSetup setup = section.PageSetup;
        setup.PageFormat = PageFormat.A4;
        setup.Orientation = Orientation.Landscape;
        setup.LeftMargin = setup.RightMargin = Unit.FromMillimeter(10);
        setup.TopMargin = setup.BottomMargin = Unit.FromMillimeter(10);
        setup.FooterDistance = Unit.FromMillimeter(4);
        Paragraph footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.Format.Font.Size = 7;
        footer.Format.Font.Color = FooterGray;
        // The footer reads as fixed text, the current page field, more text and the total page
        // count field; both fields are filled in at render time.
        footer.AddText(Localization.StringTable.StringAt267());
        footer.AddPageField();
        footer.AddText(Localization.StringTable.StringAt268());
        footer.AddNumPagesField();
        return section;
    }

    private static Table AddTable(Section section, IReadOnlyList<(string H, double W)> headers)
    {
        Table table = section.AddTable();
        table.Borders.Color = BorderGray;
        table.Borders.Width = 0.5;
        table.LeftPadding = table.RightPadding = Unit.FromMillimeter(1.2);
        table.TopPadding = table.BottomPadding = Unit.FromMillimeter(0.8);
        // Each column gets its weight's share of ContentWidth. Weights 1, 2 and 1 give 69.25 mm,
        // 138.5 mm and 69.25 mm.
        double totalWeight = headers.Sum(h => h.W);
        foreach ((string H, double weight) in headers)
        {
            table.AddColumn(Unit.FromPoint((ContentWidth.Point * weight) / totalWeight));
        }
        Row headerRow = table.AddRow();
        // HeadingFormat makes MigraDoc repeat this row at the top of each page the table spans.
        headerRow.HeadingFormat = true;
        headerRow.Shading.Color = HeaderFill;
        headerRow.VerticalAlignment = VerticalAlignment.Center;
        for (int i = 0; i < headers.Count; i++)
        {
            headerRow.Cells[i].AddParagraph(headers[i].H).Format.Font.Bold = true;
        }
        return table;
    }

    private static Cell AddCell(Row row, int index, string text)
    {
        Cell cell = row.Cells[index];
        cell.VerticalAlignment = VerticalAlignment.Center;
        // Subtracts 2.4 mm, the 1.2 mm left plus 1.2 mm right padding set in AddTable, so wrapping
        // targets the cell's inner width. A cell without a column falls back to 40 mm.
        cell.AddParagraph(WrapToWidth(text, (cell.Column?.Width ?? Unit.FromMillimeter(40)) - Unit.FromMillimeter(2.4)));
        return cell;
    }

    /// <summary>
    /// Splits the text into lines and each line into space-separated words, and breaks only the
    /// words wider than maxWidth. Widths come from MeasureTextWidth's fixed font, not from the
    /// cell's font.
    /// </summary>
    private static string WrapToWidth(string text, Unit maxWidth)
    {
        return string.Join(Localization.StringTable.StringAt198(), text.Split('\n').Select(WrapWords));
        string WrapWords(string line)
        {
            return string.Join(Localization.StringTable.StringAt132(), line.Split(' ').Select(WrapLine));
        }
        string WrapLine(string word)
        {
            if (MeasureTextWidth(word) <= maxWidth.Point)
            {
                return word;
            }
            var parts = new List<string>();
            int start = 0;
            // Grows a chunk one character at a time. Once the chunk overflows, all but its last
            // character is emitted and the next chunk starts at that character. If "AB" fits but
            // "ABC" does not, end 3 emits "AB" and restarts at index 2. The length check lets a
            // single over-wide character stand as its own chunk.
            for (int end = 1; end <= word.Length; end++)
            {
                if (end - start > 1 && MeasureTextWidth(word.Substring(start, end - start)) > maxWidth.Point)
                {
                    parts.Add(word[start..(end - 1)]);
                    start = end - 1;
                }
            }
            parts.Add(word[start..]);
            return string.Join(Localization.StringTable.StringAt198(), parts);
        }
    }

    /// <summary>
    /// Created on first use and then shared: an 8.5 point font in a 4000 by 4000 point measuring
    /// context.
    /// </summary>
    private static readonly Lazy<(XGraphics G, XFont F)> Measurer = new(() => (XGraphics.CreateMeasureContext(new XSize(4000, 4000), XGraphicsUnit.Point, XPageDirection.Downwards), new XFont(Localization.StringTable.StringAt251(), 8.5)));

    internal static double MeasureTextWidth(string text)
    {
        // Locks on the Lazy instance, so only one thread at a time measures with the shared
        // graphics context.
        lock (Measurer)
        {
            XSize size = Measurer.Value.G.MeasureString(text, Measurer.Value.F);
            return size.Width;
        }
    }

    internal sealed class EmbeddedFontResolver : IFontResolver
    {
        private static bool registered;
        private readonly Dictionary<string, byte[]> fonts = new Dictionary<string, byte[]>(){[Localization.StringTable.StringAt3846()] = LoadResource(Localization.StringTable.StringAt3850()), [Localization.StringTable.StringAt3847()] = LoadResource(Localization.StringTable.StringAt3851())};
        private static readonly object RegistrationLock = new();
        /// <summary>
        /// If reading a font resource throws during construction, registered stays false and a
        /// later call tries again.
        /// </summary>
        public static void EnsureRegistered()
        {
            lock (RegistrationLock)
            {
                if (registered)
                {
                    return;
                }
                GlobalFontSettings.FontResolver = new EmbeddedFontResolver();
                registered = true;
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // Ignores the requested family and picks either the bold or the regular face. Bold is
            // never simulated, while italic is synthesized whenever it is requested.
            return new FontResolverInfo(isBold ? Localization.StringTable.StringAt3847() : Localization.StringTable.StringAt3846(), false, isItalic);
        }

        public string DefaultFontName => FontFamilyName;

        public byte[] GetFont(string faceName)
        {
            // Returns null for any face name other than the two loaded keys.
            return fonts.GetValueOrDefault(faceName);
        }

        private static byte[] LoadResource(string name)
        {
            Stream? resource = System.Windows.Application.GetResourceStream(new Uri(Localization.StringTable.StringAt3848() + name))?.Stream;
            if (resource == null)
            {
                // A missing resource throws here, which aborts construction of the resolver.
                throw new FileNotFoundException(Localization.StringTable.StringAt3849() + name);
            }
            using Stream source = resource;
            using var buffer = new MemoryStream();
            source.CopyTo(buffer);
            return buffer.ToArray();
        }
    }

    private static bool LooksLikePng(byte[] data)
    {
        // True when the array holds more than three bytes and its first two bytes equal 137 and
        // 80.
        return data.Length > 3 && data[0] == 137 && data[1] == 80;
    }
}

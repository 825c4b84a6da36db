// Stand-in for QuestPDF (not served here): only the calls ExportPlayLogWindow.ExportPdf makes, laid out here and drawn to PDF with PDFsharp.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    public interface IContainer { }

    /// <summary>
    /// Unset values are taken from the enclosing style when the text is laid out.
    /// </summary>
    public sealed class TextStyle
    {
        internal string? Family, Color;
        internal double? Size;
        internal bool? IsBold;

        TextStyle With(Action<TextStyle> set)
        {
            var copy = (TextStyle)MemberwiseClone();
            set(copy);
            return copy;
        }

        public TextStyle FontFamily(string family) => With(s => s.Family = family);
        public TextStyle FontSize(float size) => With(s => s.Size = size);
        public TextStyle Bold() => With(s => s.IsBold = true);
        // PDFsharp draws regular and bold faces only, so semibold is printed bold.
        public TextStyle SemiBold() => Bold();
        public TextStyle FontColor(string color) => With(s => s.Color = color);

        internal TextStyle Over(TextStyle outer) => new()
        {
            Family = Family ?? outer.Family,
            Color = Color ?? outer.Color,
            Size = Size ?? outer.Size,
            IsBold = IsBold ?? outer.IsBold
        };
    }
}

namespace QuestPDF.Helpers
{
    // Material Design grey shades, as hex strings.
    public static class Colors
    {
        public const string White = "#FFFFFF";

        public static class Grey
        {
            public const string Lighten3 = "#EEEEEE", Lighten2 = "#E0E0E0", Darken1 = "#757575", Darken2 = "#616161";
        }
    }

    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize Letter { get; } = new(612, 792);
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        readonly List<PageDescriptor> _pages = new();

        public static Document Create(Action<Document> build)
        {
            var document = new Document();
            build(document);
            return document;
        }

        public void Page(Action<PageDescriptor> build)
        {
            var page = new PageDescriptor();
            build(page);
            _pages.Add(page);
        }

        /// <summary>
        /// Header and footer are drawn on every page; the content flows from page to page,
        /// breaking between column items and table rows (a table header is repeated on top of
        /// each page its rows continue on).
        /// </summary>
        public void GeneratePdf(string path)
        {
            SystemFontResolver.Register();
            using var pdf = new PdfDocument();
            var c = new Ctx();

            foreach (var p in _pages)
            {
                // Unset page styles fall back to Arial 12 in black here. QuestPDF's own default
                // font is not Arial.
                var style = p.Style.Over(new TextStyle { Family = "Arial", Size = 12, IsBold = false, Color = "#000000" });
                double m = p.MarginSize, width = p.PageSize.Width - 2 * m, height = p.PageSize.Height;
                List<Block>? blocks = null;
                int next = 0;

                do
                {
                    var page = pdf.AddPage();
                    page.Width = XUnit.FromPoint(p.PageSize.Width);
                    page.Height = XUnit.FromPoint(height);
                    using var g = XGraphics.FromPdfPage(page);
                    c.G = g;
                    c.Page++;
                    blocks ??= p.ContentSlot.Blocks(c, width, style).ToList();

                    var headerHeight = p.HeaderSlot.Measure(c, width, style).Height;
                    var footerHeight = p.FooterSlot.Measure(c, width, style).Height;
                    p.HeaderSlot.Draw(c, new XRect(m, m, width, headerHeight), style);
                    p.FooterSlot.Draw(c, new XRect(m, height - m - footerHeight, width, footerHeight), style);

                    double top = m + headerHeight, bottom = height - m - footerHeight, y = top;
                    Block? shownHeader = null;
                    for (; next < blocks.Count; next++)
                    {
                        var b = blocks[next];
                        var header = b.Header != shownHeader ? b.Header : null;
                        var gap = y > top ? b.Gap : 0;
                        // A block taller than a whole page is drawn anyway rather than looping.
                        if (y + gap + (header?.Height ?? 0) + b.Height > bottom && y > top)
                            break;

                        y += gap;
                        if (header != null)
                        {
                            header.Draw(c, m, y);
                            y += header.Height;
                            shownHeader = header;
                        }
                        b.Draw(c, m, y);
                        y += b.Height;
                    }
                } while (next < blocks.Count);
            }

            pdf.Save(path);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.Letter;
        internal float MarginSize;
        internal TextStyle Style = new();
        internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginSize = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(new TextStyle()).Over(Style);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public static class ContainerExtensions
    {
        static IContainer Wrap(IContainer container, Action<Box> set)
        {
            var box = new Box();
            set(box);
            ((Container)container).Child = box;
            box.Inner.Owner = box;
            return box.Inner;
        }

        static T Put<T>(IContainer container, T child) where T : INode
        {
            ((Container)container).Child = child;
            return child;
        }

        public static IContainer Padding(this IContainer c, float v) => Wrap(c, b => b.Left = b.Top = b.Right = b.Bottom = v);
        public static IContainer PaddingVertical(this IContainer c, float v) => Wrap(c, b => b.Top = b.Bottom = v);
        public static IContainer PaddingHorizontal(this IContainer c, float v) => Wrap(c, b => b.Left = b.Right = v);
        public static IContainer PaddingTop(this IContainer c, float v) => Wrap(c, b => b.Top = v);
        public static IContainer PaddingBottom(this IContainer c, float v) => Wrap(c, b => b.Bottom = v);
        public static IContainer Border(this IContainer c, float v) => Wrap(c, b => b.LineLeft = b.LineTop = b.LineRight = b.LineBottom = v);
        public static IContainer BorderTop(this IContainer c, float v) => Wrap(c, b => b.LineTop = v);
        public static IContainer BorderBottom(this IContainer c, float v) => Wrap(c, b => b.LineBottom = v);
        public static IContainer Background(this IContainer c, string color) => Wrap(c, b => b.Fill = color);
        public static IContainer AlignCenter(this IContainer c) => Wrap(c, b => b.AlignX = 0.5);
        public static IContainer AlignRight(this IContainer c) => Wrap(c, b => b.AlignX = 1);
        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) => Wrap(c, b => b.Style = style(new TextStyle()));
        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> style) => style(c);

        // Colours the border set just before it in the chain.
        public static IContainer BorderColor(this IContainer c, string color)
        {
            if (((Container)c).Owner is { } box)
                box.LineColor = color;
            return c;
        }

        public static void Column(this IContainer c, Action<ColumnDescriptor> build) => build(Put(c, new ColumnDescriptor()));
        public static void Row(this IContainer c, Action<RowDescriptor> build) => build(Put(c, new RowDescriptor()));
        public static void Table(this IContainer c, Action<TableDescriptor> build) => build(Put(c, new TableDescriptor()));
        public static void Text(this IContainer c, Action<TextDescriptor> build) => build(Put(c, new TextDescriptor()));
        public static TextSpanDescriptor Text(this IContainer c, string text) => Put(c, new TextDescriptor()).Span(text);
    }

    public sealed class ColumnDescriptor : INode
    {
        float _spacing;
        readonly List<Container> _items = new();

        public void Spacing(float value) => _spacing = value;

        public IContainer Item()
        {
            var item = new Container();
            _items.Add(item);
            return item;
        }

        XSize INode.Measure(Ctx c, double width, TextStyle style)
        {
            var sizes = _items.Select(i => i.Measure(c, width, style)).ToList();
            return new XSize(sizes.Select(s => s.Width).DefaultIfEmpty().Max(),
                sizes.Sum(s => s.Height) + _spacing * Math.Max(0, sizes.Count - 1));
        }

        void INode.Draw(Ctx c, XRect r, TextStyle style)
        {
            var y = r.Y;
            foreach (var item in _items)
            {
                var h = item.Measure(c, r.Width, style).Height;
                item.Draw(c, new XRect(r.X, y, r.Width, h), style);
                y += h + _spacing;
            }
        }

        // The page may break between items, and inside an item that breaks itself (a table).
        IEnumerable<Block> INode.Blocks(Ctx c, double width, TextStyle style) =>
            _items.SelectMany((item, i) => item.Blocks(c, width, style)
                .Select((b, k) => i > 0 && k == 0 ? b with { Gap = b.Gap + _spacing } : b));
    }

    public sealed class RowDescriptor : INode
    {
        readonly List<(float Size, bool Constant)> _widths = new();
        readonly List<Container> _items = new();

        public IContainer RelativeItem(float size = 1) => Add(size, false);
        public IContainer ConstantItem(float size) => Add(size, true);

        IContainer Add(float size, bool constant)
        {
            var item = new Container();
            _widths.Add((size, constant));
            _items.Add(item);
            return item;
        }

        XSize INode.Measure(Ctx c, double width, TextStyle style)
        {
            var widths = Layout.Widths(_widths, width);
            return new XSize(width, _items.Select((item, i) => item.Measure(c, widths[i], style).Height).DefaultIfEmpty().Max());
        }

        void INode.Draw(Ctx c, XRect r, TextStyle style)
        {
            var widths = Layout.Widths(_widths, r.Width);
            var x = r.X;
            for (int i = 0; i < _items.Count; i++)
            {
                _items[i].Draw(c, new XRect(x, r.Y, widths[i], r.Height), style);
                x += widths[i];
            }
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly List<(float Size, bool Constant)> Columns = new();

        public void RelativeColumn(float size = 1) => Columns.Add((size, false));
        public void ConstantColumn(float size) => Columns.Add((size, true));
    }

    public sealed class TableCellDescriptor
    {
        internal readonly List<Container> Cells = new();

        public IContainer Cell()
        {
            var cell = new Container();
            Cells.Add(cell);
            return cell;
        }
    }

    public sealed class TableDescriptor : INode
    {
        readonly TableColumnsDefinitionDescriptor _columns = new();
        readonly TableCellDescriptor _header = new(), _body = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> build) => build(_columns);
        public void Header(Action<TableCellDescriptor> build) => build(_header);
        public IContainer Cell() => _body.Cell();

        // Cells fill the columns left to right, one row after another; each row is as tall as
        // its tallest cell and every cell of it is stretched to that height.
        List<Block> Rows(Ctx c, List<Container> cells, double width, TextStyle style)
        {
            var widths = Layout.Widths(_columns.Columns, width);
            var rows = new List<Block>();
            for (int i = 0; i < cells.Count; i += widths.Length)
            {
                var row = cells.Skip(i).Take(widths.Length).ToList();
                var h = row.Select((cell, k) => cell.Measure(c, widths[k], style).Height).Max();
                rows.Add(new Block(h, 0, null, (c2, x, y) =>
                {
                    for (int k = 0; k < row.Count; x += widths[k], k++)
                        row[k].Draw(c2, new XRect(x, y, widths[k], h), style);
                }));
            }
            return rows;
        }

        IEnumerable<Block> INode.Blocks(Ctx c, double width, TextStyle style)
        {
            var headerRows = Rows(c, _header.Cells, width, style);
            var header = headerRows.Count == 0 ? null : new Block(headerRows.Sum(b => b.Height), 0, null, (c2, x, y) =>
            {
                foreach (var b in headerRows)
                {
                    b.Draw(c2, x, y);
                    y += b.Height;
                }
            });
            var body = Rows(c, _body.Cells, width, style).Select(b => b with { Header = header }).ToList();
            return body.Count == 0 && header != null ? new[] { header } : body;
        }

        XSize INode.Measure(Ctx c, double width, TextStyle style) =>
            new(width, Rows(c, _header.Cells, width, style).Concat(Rows(c, _body.Cells, width, style)).Sum(b => b.Height));

        void INode.Draw(Ctx c, XRect r, TextStyle style)
        {
            Block? shown = null;
            var y = r.Y;
            foreach (var b in ((INode)this).Blocks(c, r.Width, style))
            {
                if (b.Header != null && b.Header != shown)
                {
                    b.Header.Draw(c, r.X, y);
                    y += b.Header.Height;
                    shown = b.Header;
                }
                b.Draw(c, r.X, y);
                y += b.Height;
            }
        }
    }

    public sealed class TextSpanDescriptor
    {
        internal string Value = "";
        internal bool PageNumber;
        internal TextStyle Style = new();

        public TextSpanDescriptor FontSize(float size) { Style = Style.FontSize(size); return this; }
        public TextSpanDescriptor Bold() { Style = Style.Bold(); return this; }
        public TextSpanDescriptor SemiBold() { Style = Style.SemiBold(); return this; }
        public TextSpanDescriptor FontColor(string color) { Style = Style.FontColor(color); return this; }
    }

    public sealed class TextDescriptor : INode
    {
        readonly List<TextSpanDescriptor> _spans = new();

        public TextSpanDescriptor Span(string text) => Add(new TextSpanDescriptor { Value = text ?? "" });
        public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor { PageNumber = true });

        TextSpanDescriptor Add(TextSpanDescriptor span)
        {
            _spans.Add(span);
            return span;
        }

        sealed record Run(string Text, XFont Font, XBrush Brush, double Width);
        sealed record Line(List<Run> Runs, double Width, double Height, double Ascent);

        // Words wrap across spans; a word wider than a whole line is cut between characters.
        List<Line> Lines(Ctx c, double width, TextStyle style)
        {
            var lines = new List<Line>();
            var runs = new List<Run>();
            double x = 0, h = 0, ascent = 0;
            void Break()
            {
                lines.Add(new Line(runs, x, h, ascent));
                runs = new List<Run>();
                x = h = ascent = 0;
            }

            foreach (var span in _spans)
            {
                var st = span.Style.Over(style);
                var font = new XFont(st.Family!, st.Size!.Value, st.IsBold == true ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                var brush = new XSolidBrush(Layout.Color(st.Color!));
                var fontAscent = font.Metrics.Ascent * font.Size / font.Metrics.UnitsPerEm;
                double Width(string s) => c.G.MeasureString(s, font).Width;

                h = Math.Max(h, font.GetHeight());
                ascent = Math.Max(ascent, fontAscent);
                foreach (var word in Regex.Split(span.PageNumber ? c.Page.ToString() : span.Value, "(?<= )"))
                {
                    var piece = word;
                    while (piece.Length > 0)
                    {
                        if (x > 0 && x + Width(piece.TrimEnd()) > width)
                            Break();
                        var n = piece.Length;
                        while (n > 1 && Width(piece[..n].TrimEnd()) > width)
                            n--;
                        h = Math.Max(h, font.GetHeight());
                        ascent = Math.Max(ascent, fontAscent);
                        runs.Add(new Run(piece[..n], font, brush, Width(piece[..n])));
                        x += runs[^1].Width;
                        piece = piece[n..];
                        if (piece.Length > 0)
                            Break();
                    }
                }
            }
            if (runs.Count > 0 || lines.Count == 0)
                Break();
            return lines;
        }

        XSize INode.Measure(Ctx c, double width, TextStyle style)
        {
            var lines = Lines(c, width, style);
            return new XSize(lines.Max(l => l.Width), lines.Sum(l => l.Height));
        }

        void INode.Draw(Ctx c, XRect r, TextStyle style)
        {
            var y = r.Y;
            foreach (var line in Lines(c, r.Width, style))
            {
                var x = r.X;
                foreach (var run in line.Runs)
                {
                    c.G.DrawString(run.Text, run.Font, run.Brush, x, y + line.Ascent);
                    x += run.Width;
                }
                y += line.Height;
            }
        }
    }

    /// <summary>
    /// One piece of the page flow: it is never split across pages. Gap is the spacing above it,
    /// dropped at the top of a page; Header is drawn above it when the page does not show it yet.
    /// </summary>
    sealed record Block(double Height, double Gap, Block? Header, Action<Ctx, double, double> Draw);

    sealed class Ctx
    {
        public XGraphics G = null!;
        public int Page;
    }

    interface INode
    {
        XSize Measure(Ctx c, double width, TextStyle style);
        void Draw(Ctx c, XRect r, TextStyle style);

        /// <summary>
        /// Every node but a table stays one block, so a long text moves whole to the next page.
        /// QuestPDF instead breaks text between lines.
        /// </summary>
        IEnumerable<Block> Blocks(Ctx c, double width, TextStyle style)
        {
            var h = Measure(c, width, style).Height;
            return new[] { new Block(h, 0, null, (c2, x, y) => Draw(c2, new XRect(x, y, width, h), style)) };
        }
    }

    sealed class Container : IContainer, INode
    {
        public INode? Child;
        public Box? Owner;

        public XSize Measure(Ctx c, double width, TextStyle style) => Child?.Measure(c, width, style) ?? new XSize();
        public void Draw(Ctx c, XRect r, TextStyle style) => Child?.Draw(c, r, style);
        public IEnumerable<Block> Blocks(Ctx c, double width, TextStyle style) => Child?.Blocks(c, width, style) ?? Array.Empty<Block>();
    }

    /// <summary>
    /// One link of a container chain: padding, a border, a fill, a horizontal alignment or a text
    /// style around the rest of the chain, in the order the calls were made.
    /// </summary>
    sealed class Box : INode
    {
        public readonly Container Inner = new();
        public double Left, Top, Right, Bottom;
        public double LineLeft, LineTop, LineRight, LineBottom;
        public string LineColor = "#000000";
        public string? Fill;
        public double? AlignX;
        public TextStyle? Style;

        TextStyle Styled(TextStyle style) => Style?.Over(style) ?? style;

        double Across => Left + Right + LineLeft + LineRight;
        double Down => Top + Bottom + LineTop + LineBottom;

        public XSize Measure(Ctx c, double width, TextStyle style)
        {
            var inner = Inner.Measure(c, width - Across, Styled(style));
            return new XSize(inner.Width + Across, inner.Height + Down);
        }

        public void Draw(Ctx c, XRect r, TextStyle style)
        {
            if (Fill != null)
                c.G.DrawRectangle(new XSolidBrush(Layout.Color(Fill)), r);

            var line = new XSolidBrush(Layout.Color(LineColor));
            if (LineTop > 0) c.G.DrawRectangle(line, r.X, r.Y, r.Width, LineTop);
            if (LineBottom > 0) c.G.DrawRectangle(line, r.X, r.Bottom - LineBottom, r.Width, LineBottom);
            if (LineLeft > 0) c.G.DrawRectangle(line, r.X, r.Y, LineLeft, r.Height);
            if (LineRight > 0) c.G.DrawRectangle(line, r.Right - LineRight, r.Y, LineRight, r.Height);

            var st = Styled(style);
            var inner = new XRect(r.X + Left + LineLeft, r.Y + Top + LineTop, Math.Max(0, r.Width - Across), Math.Max(0, r.Height - Down));
            if (AlignX is { } align)
            {
                var w = Math.Min(inner.Width, Inner.Measure(c, inner.Width, st).Width);
                inner = new XRect(inner.X + (inner.Width - w) * align, inner.Y, w, inner.Height);
            }
            Inner.Draw(c, inner, st);
        }
    }

    static class Layout
    {
        // Constant sizes are taken first; what is left is shared out by relative size.
        public static double[] Widths(List<(float Size, bool Constant)> items, double width)
        {
            var rest = width - items.Where(i => i.Constant).Sum(i => i.Size);
            var shares = items.Where(i => !i.Constant).Sum(i => i.Size);
            return items.Select(i => i.Constant ? i.Size : shares > 0 ? Math.Max(0, rest) * i.Size / shares : 0).ToArray();
        }

        // "#RRGGBB"
        public static XColor Color(string hex)
        {
            // Only six-digit colours are read as meant. An alpha byte is dropped or overflows
            // Int32, and a three-digit form gives wrong channels. QuestPDF accepts those forms.
            var v = Convert.ToInt32(hex.TrimStart('#'), 16);
            return XColor.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255);
        }
    }
}

// Stand-in for PowerPoint's text objects (TextFrame/TextFrame2, TextRange/TextRange2, Font/Font2,
// ParagraphFormat): one text per shape with one character format; paragraphs end at '\r', lines are
// laid out by measuring the text with System.Drawing in the frame's width.
using System.Drawing;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

/// <summary>A shape's text and its format; frames and ranges are views on it.</summary>
internal sealed class PptText
{
    public PptText(PptShape shape)
    {
        Shape = shape;
        Font = new PptFont(shape, shape.Slide.Master.Theme.ThemeFontScheme.MinorFont.Item(1).Name);
        AutoSize = shape.Type == (int)MsoShapeType.msoTextBox ? 1 : 0;
    }

    public PptShape Shape { get; }
    public string Value { get; private set; } = string.Empty;
    public PptFont Font { get; private set; }
    public PptParagraphFormat Paragraph { get; private set; } = new();
    public object WordWrap { get; set; } = -1;
    public int AutoSize { get; set; }
    public object MarginLeft { get; set; } = 7.2f;
    public object MarginRight { get; set; } = 7.2f;
    public object MarginTop { get; set; } = 3.6f;
    public object MarginBottom { get; set; } = 3.6f;

    public void Replace(int start, int length, string text)
    {
        Value = Value.Substring(0, start) + (text ?? string.Empty).Replace("\r\n", "\r").Replace('\n', '\r') + Value.Substring(start + length);
        if (AutoSize == 1)
        {
            Shape.Height = Layout().Sum(line => line.Height) + Variant.Float(MarginTop) + Variant.Float(MarginBottom);
        }
        Shape.Changed();
    }

    public PptText CopyFor(PptShape owner) => new(owner)
    {
        Value = Value, Font = Font.CopyFor(owner), Paragraph = Paragraph.Copy(), WordWrap = WordWrap, AutoSize = AutoSize,
        MarginLeft = MarginLeft, MarginRight = MarginRight, MarginTop = MarginTop, MarginBottom = MarginBottom
    };

    public void CopyFormatFrom(PptText source)
    {
        Font = source.Font.CopyFor(Shape);
        Paragraph = source.Paragraph.Copy();
    }

    /// <summary>Paragraph spans, each with its closing '\r' where there is one.</summary>
    public List<(int Start, int Length)> Paragraphs()
    {
        var spans = new List<(int, int)>();
        int start = 0;
        for (int i = 0; i < Value.Length; i++)
        {
            if (Value[i] == '\r')
            {
                spans.Add((start, i + 1 - start));
                start = i + 1;
            }
        }
        if (start < Value.Length || spans.Count == 0)
        {
            spans.Add((start, Value.Length - start));
        }
        return spans;
    }

    /// <summary>Lines as PowerPoint wraps them: greedy by words within the frame's inner width when word wrap is on.</summary>
    public List<TextLine> Layout()
    {
        // Every line of the shape gets this one height, and SpaceBefore and SpaceAfter are never
        // added. In PowerPoint, the space around paragraphs adds to the height of the laid-out
        // text.
        float lineHeight = Paragraph.LineRule != 0 ? Font.SizeValue * 1.2f * Variant.Float(Paragraph.SpaceWithin) : Variant.Float(Paragraph.SpaceWithin);
        float available = (float)Shape.Width - Variant.Float(MarginLeft) - Variant.Float(MarginRight);
        var lines = new List<TextLine>();
        using var bitmap = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.PageUnit = GraphicsUnit.Point;
        using var font = Font.CreateDrawingFont();
        float Measure(int start, int length) =>
            length <= 0 ? 0f : graphics.MeasureString(Value.Substring(start, length).TrimEnd('\r', '\v'), font, PointF.Empty, StringFormat.GenericTypographic).Width;
        foreach (var (start, length) in Paragraphs())
        {
            int lineStart = start, end = start + length, lastBreak = -1;
            for (int i = start; i < end; i++)
            {
                char c = Value[i];
                if (c == '\v')
                {
                    lines.Add(new TextLine(lineStart, i + 1 - lineStart, Measure(lineStart, i + 1 - lineStart), lineHeight));
                    lineStart = i + 1;
                    lastBreak = -1;
                    continue;
                }
                if (Variant.Tri(WordWrap) != 0 && i > lineStart && Measure(lineStart, i + 1 - lineStart) > available)
                {
                    int cut = lastBreak > lineStart ? lastBreak : i;
                    lines.Add(new TextLine(lineStart, cut - lineStart, Measure(lineStart, cut - lineStart), lineHeight));
                    lineStart = cut;
                    lastBreak = -1;
                }
                if (c == ' ')
                {
                    lastBreak = i + 1;
                }
            }
            lines.Add(new TextLine(lineStart, end - lineStart, Measure(lineStart, end - lineStart), lineHeight));
        }
        return lines;
    }
}

internal readonly struct TextLine
{
    public TextLine(int start, int length, float width, float height)
    {
        Start = start;
        Length = length;
        Width = width;
        Height = height;
    }

    public int Start { get; }
    public int Length { get; }
    public float Width { get; }
    public float Height { get; }
}

public sealed class PptTextFrame : TextFrame, Microsoft.Office.Core.TextFrame2
{
    private readonly PptText text;
    private readonly bool legacy;

    internal PptTextFrame(PptText text, bool legacy)
    {
        this.text = text;
        this.legacy = legacy;
    }

    public PptShape Parent => text.Shape;
    public int HasText => text.Value.Length > 0 ? -1 : 0;
    public PptTextRange TextRange => new(text, this, 0, text.Value.Length, null);
    public object WordWrap { get => text.WordWrap; set { text.WordWrap = Variant.Tri(value); text.Shape.Changed(); } }
    /// <summary>0 none, 1 shape to fit text.</summary>
    public object AutoSize { get => text.AutoSize; set { text.AutoSize = Variant.Int(value); text.Shape.Changed(); } }
    public object MarginLeft { get => text.MarginLeft; set => text.MarginLeft = Variant.Float(value); }
    public object MarginRight { get => text.MarginRight; set => text.MarginRight = Variant.Float(value); }
    public object MarginTop { get => text.MarginTop; set => text.MarginTop = Variant.Float(value); }
    public object MarginBottom { get => text.MarginBottom; set => text.MarginBottom = Variant.Float(value); }
    internal bool Legacy => legacy;

    MsoTriState TextFrame.WordWrap { get => (MsoTriState)Variant.Tri(WordWrap); set => WordWrap = (int)value; }
    TextRange TextFrame.TextRange => TextRange;
    MsoTriState Microsoft.Office.Core.TextFrame2.HasText => (MsoTriState)HasText;
    MsoTriState Microsoft.Office.Core.TextFrame2.WordWrap { get => (MsoTriState)Variant.Tri(WordWrap); set => WordWrap = (int)value; }
    TextRange2 Microsoft.Office.Core.TextFrame2.TextRange => TextRange;
}

/// <summary>A span of a shape's text. Runs(), Paragraphs() and Lines() without arguments return a range
/// whose Count and Item(i) are those units; with (index, count) they return the units' span.</summary>
public sealed class PptTextRange : TextRange, TextRange2
{
    private readonly PptText text;
    private readonly PptTextFrame frame;
    private readonly List<(int Start, int Length)> units;

    internal PptTextRange(PptText text, PptTextFrame frame, int start, int length, List<(int, int)> units)
    {
        this.text = text;
        this.frame = frame;
        Start = start + 1;
        Length = length;
        this.units = units;
    }

    public PptTextFrame Parent => frame;
    /// <summary>1-based first character.</summary>
    public int Start { get; }
    public int Length { get; private set; }
    public int Count => units?.Count ?? 1;
    /// <summary>
    /// Every range gives the shape's single font, so a format set through any range, even one
    /// character, applies to all of the shape's text. In PowerPoint, a range's Font formats only
    /// that range.
    /// </summary>
    public PptFont Font => text.Font;
    /// <summary>
    /// Likewise one paragraph format serves all paragraphs, so alignment or spacing set through one
    /// paragraph applies to every paragraph. PowerPoint formats each paragraph separately.
    /// </summary>
    public PptParagraphFormat ParagraphFormat => text.Paragraph;

    public string Text
    {
        get => text.Value.Substring(Start - 1, Length);
        set
        {
            text.Replace(Start - 1, Length, value);
            Length = (value ?? string.Empty).Replace("\r\n", "\r").Length;
        }
    }

    public PptTextRange Item(int Index) =>
        units == null ? (Index == 1 ? this : throw Variant.Fail("Index out of bounds: " + Index)) : Span(units, Index, 1);

    public PptTextRange Characters(int Start = -1, int Length = -1)
    {
        var characters = Enumerable.Range(this.Start - 1, this.Length).Select(i => (i, 1)).ToList();
        return Start < 0 ? Sub(characters) : Span(characters, Start, Length < 0 ? 1 : Length);
    }

    /// <summary>One format per shape: the runs are the paragraphs.</summary>
    public PptTextRange Runs(int Start = -1, int Length = -1) => Paragraphs(Start, Length);

    public PptTextRange Paragraphs(int Start = -1, int Length = -1)
    {
        var paragraphs = text.Paragraphs().Where(Overlaps).ToList();
        return Start < 0 ? Sub(paragraphs) : Span(paragraphs, Start, Length < 0 ? 1 : Length);
    }

    public PptTextRange Lines(int Start = -1, int Length = -1)
    {
        var lines = text.Layout().Select(line => (line.Start, line.Length)).Where(Overlaps).ToList();
        return Start < 0 ? Sub(lines) : Span(lines, Start, Length < 0 ? 1 : Length);
    }

    public float BoundLeft => Bounds().Left;
    public float BoundTop => Bounds().Top;
    public float BoundWidth => Bounds().Width;
    public float BoundHeight => Bounds().Height;

    /// <summary>Puts the caret's selection on this text: the window's selection becomes a text selection.</summary>
    public void Select()
    {
        var window = text.Shape.Application.ActiveWindow ?? throw Variant.Fail("No window is open.");
        window.SelectText(text.Shape);
    }

    private bool Overlaps((int Start, int Length) unit) =>
        unit.Start < Start - 1 + Math.Max(1, Length) && unit.Start + Math.Max(1, unit.Length) > Start - 1;

    private PptTextRange Sub(List<(int Start, int Length)> parts) => new(text, frame, Start - 1, Length, parts);

    private PptTextRange Span(List<(int Start, int Length)> parts, int index, int count)
    {
        if (index < 1 || index > parts.Count)
        {
            throw Variant.Fail("Index out of bounds: " + index);
        }
        var last = parts[Math.Min(parts.Count, index + count - 1) - 1];
        return new PptTextRange(text, frame, parts[index - 1].Start, last.Start + last.Length - parts[index - 1].Start, null);
    }

    /// <summary>The box of the laid-out lines this range covers, in slide points.</summary>
    private RectangleF Bounds()
    {
        var shape = text.Shape;
        var lines = text.Layout();
        float top = (float)shape.Top + Variant.Float(text.MarginTop), bottom = top;
        float inner = (float)shape.Width - Variant.Float(text.MarginLeft) - Variant.Float(text.MarginRight);
        float left = float.MaxValue, right = float.MinValue, first = float.NaN;
        foreach (var line in lines)
        {
            if (line.Start < Start - 1 + Math.Max(1, Length) && line.Start + Math.Max(1, line.Length) > Start - 1)
            {
                float x = (float)shape.Left + Variant.Float(text.MarginLeft) + text.Paragraph.Offset(inner, line.Width);
                left = Math.Min(left, x);
                right = Math.Max(right, x + line.Width);
                first = float.IsNaN(first) ? bottom : first;
                top = first;
            }
            bottom += line.Height;
            if (!float.IsNaN(first) && line.Start + line.Length >= Start - 1 + Length)
            {
                break;
            }
        }
        return float.IsNaN(first) ? RectangleF.Empty : new RectangleF(left, top, right - left, bottom - top);
    }

    Font TextRange.Font => Font;
    Font2 TextRange2.Font => Font;
}

public sealed class PptFont : Font, Font2
{
    private readonly PptShape shape;
    private float size = 18f;

    internal PptFont(PptShape shape, string name)
    {
        this.shape = shape;
        Name = name;
        Fill = new PptFillFormat(shape);
        Fill.ForeColor.RGB = 0;
    }

    public string Name { get; set; }
    public string NameFarEast { get; set; } = string.Empty;
    public string NameAscii { get => Name; set => Name = value; }
    public string NameOther { get => Name; set => Name = value; }
    public string NameComplexScript { get; set; } = string.Empty;
    public object Size { get => size; set { size = Variant.Float(value); shape.Changed(); } }
    public object Bold { get; set; } = 0;
    public object Italic { get; set; } = 0;
    public object Underline { get; set; } = 0;
    /// <summary>Character spacing in points.</summary>
    public object Spacing { get; set; } = 0f;
    public PptFillFormat Fill { get; private set; }
    /// <summary>The text colour: the same colour as Fill.ForeColor.</summary>
    public PptColorFormat Color => Fill.ForeColor;
    internal float SizeValue => size;

    internal System.Drawing.Font CreateDrawingFont()
    {
        // Only the name, size, bold and italic reach the measuring font. Spacing and Underline
        // have no effect on widths or line breaks here, although PowerPoint's character spacing
        // does widen text.
        var style = (Variant.Tri(Bold) != 0 ? FontStyle.Bold : 0) | (Variant.Tri(Italic) != 0 ? FontStyle.Italic : 0);
        return new System.Drawing.Font(string.IsNullOrEmpty(Name) ? "Arial" : Name, Math.Max(1f, size), style, GraphicsUnit.Point);
    }

    internal PptFont CopyFor(PptShape owner) => new(owner, Name)
    {
        NameFarEast = NameFarEast, NameComplexScript = NameComplexScript, size = size, Bold = Bold, Italic = Italic,
        Underline = Underline, Spacing = Spacing, Fill = Fill.CopyFor(owner)
    };

    float Font.Size { get => size; set => Size = value; }
    float Font2.Size { get => size; set => Size = value; }
}

public sealed class PptParagraphFormat
{
    /// <summary>PpParagraphAlignment: 1 left, 2 centre, 3 right, 4 justify.</summary>
    public object Alignment { get; set; } = 1;
    /// <summary>Line spacing: in lines while LineRuleWithin is true, else in points.</summary>
    public object SpaceWithin { get; set; } = 1f;
    public object LineRuleWithin { get; set; } = -1;
    public object SpaceBefore { get; set; } = 0f;
    public object SpaceAfter { get; set; } = 0f;
    internal int LineRule => Variant.Tri(LineRuleWithin);

    /// <summary>
    /// Justify (4) and any unknown value place a line at the left margin with its natural width.
    /// PowerPoint stretches a justified line, other than a paragraph's last, to the full inner
    /// width.
    /// </summary>
    internal float Offset(float inner, float lineWidth) => Variant.Int(Alignment) switch
    {
        2 => (inner - lineWidth) / 2f,
        3 => inner - lineWidth,
        _ => 0f
    };

    internal PptParagraphFormat Copy() => (PptParagraphFormat)MemberwiseClone();
}

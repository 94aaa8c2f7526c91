// Stand-in for opening and saving a presentation: a small JSON description of slides, shapes, theme,
// animations and the window's selection, read by the stand-in host and written back as its state
// (a .pptx package is read into the same description: PresentationFile.Package.cs, and the presentation
// then has the package's FullName).
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public static partial class PresentationFile
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>
    /// Only these nine kinds can be described. When a presentation is written, an auto shape of any
    /// other type is saved as "rectangle" and loses its own geometry, whereas a PowerPoint file
    /// keeps every shape's type.
    /// </summary>
    private static readonly Dictionary<string, (int Type, int AutoShape)> Kinds = new()
    {
        ["rectangle"] = ((int)MsoShapeType.msoAutoShape, (int)MsoAutoShapeType.msoShapeRectangle),
        ["roundedRectangle"] = ((int)MsoShapeType.msoAutoShape, (int)MsoAutoShapeType.msoShapeRoundedRectangle),
        ["oval"] = ((int)MsoShapeType.msoAutoShape, (int)MsoAutoShapeType.msoShapeOval),
        ["textbox"] = ((int)MsoShapeType.msoTextBox, (int)MsoAutoShapeType.msoShapeRectangle),
        ["placeholder"] = ((int)MsoShapeType.msoPlaceholder, (int)MsoAutoShapeType.msoShapeRectangle),
        ["line"] = ((int)MsoShapeType.msoLine, (int)MsoAutoShapeType.msoShapeMixed),
        ["picture"] = ((int)MsoShapeType.msoPicture, (int)MsoAutoShapeType.msoShapeMixed),
        ["group"] = ((int)MsoShapeType.msoGroup, (int)MsoAutoShapeType.msoShapeMixed),
        ["media"] = ((int)MsoShapeType.msoMedia, (int)MsoAutoShapeType.msoShapeMixed)
    };

    /// <summary>Opens the described presentation (or a .pptx package) in a new window of the application, which becomes the active window.</summary>
    public static PptPresentation Open(PptApplication application, string path)
    {
        var data = IsPackage(path) ? ReadPackage(path) : Parse(File.ReadAllText(path));
        var presentation = application.Presentations.Add();
        // PowerPoint's Presentation.Name includes the file's extension, such as "Deck.pptx". Here
        // the name has no extension, and a name given in the description replaces it.
        presentation.Name = Path.GetFileNameWithoutExtension(path);
        Read(presentation, application.ActiveWindow, data);
        // Path is set only for a .pptx package, and a presentation read from a JSON description is
        // given no Path here. PowerPoint gives every opened file its folder as Path.
        if (IsPackage(path))
        {
            presentation.Path = Path.GetDirectoryName(Path.GetFullPath(path));
        }
        return presentation;
    }

    /// <summary>
    /// Writes the JSON description, not a .pptx package. It leaves the presentation's Name and Path
    /// unchanged, whereas PowerPoint's SaveAs updates both to the new file.
    /// </summary>
    public static void Save(PptPresentation presentation, PptDocumentWindow window, string path) =>
        File.WriteAllText(path, Write(presentation, window));

    /// <summary>Replaces the presentation's content, and the window's slide and selection, with the described ones.</summary>
    internal static void Read(PptPresentation presentation, PptDocumentWindow window, string json) => Read(presentation, window, Parse(json));

    private static PresentationData Parse(string json) =>
        JsonSerializer.Deserialize<PresentationData>(json, Options) ?? throw new InvalidDataException("The file holds no presentation description.");

    private static void Read(PptPresentation presentation, PptDocumentWindow window, PresentationData data)
    {
        window.ClearSelection();
        presentation.Slides.Clear();
        presentation.Name = data.Name ?? presentation.Name;
        presentation.PageSetup.SlideWidth = data.SlideWidth;
        presentation.PageSetup.SlideHeight = data.SlideHeight;
        var scheme = presentation.SlideMaster.Theme.ThemeColorScheme;
        for (int i = 0; i < (data.ThemeColors?.Length ?? 0); i++)
        {
            scheme.Colors(i + 1).RGB = Rgb(data.ThemeColors[i]);
        }
        presentation.SlideMaster.Theme.ThemeFontScheme.MajorFont.Item(1).Name = data.MajorFont ?? "Calibri Light";
        presentation.SlideMaster.Theme.ThemeFontScheme.MinorFont.Item(1).Name = data.MinorFont ?? "Calibri";
        var shapesById = new Dictionary<(PptSlide Slide, int Id), PptShape>();
        foreach (var slideData in data.Slides)
        {
            var slide = new PptSlide(presentation, slideData.Id, presentation.Designs.Item(1)) { Name = slideData.Name ?? "Slide" + slideData.Id };
            presentation.Slides.Insert(presentation.Slides.Count, slide);
            foreach (var tag in slideData.Tags ?? new())
            {
                slide.Tags.Add(tag.Key, tag.Value);
            }
            foreach (var shapeData in slideData.Shapes)
            {
                slide.Shapes.AddExisting(ReadShape(slide, null, shapeData, shapesById));
            }
            foreach (var effectData in slideData.Animations ?? new())
            {
                // Only main-sequence effects are kept, each with a shape, type, exit flag,
                // trigger, delay and duration. PowerPoint also stores interactive sequences and
                // many more timing and effect settings.
                var effect = slide.TimeLine.MainSequence.AddEffect(shapesById[(slide, effectData.Shape)], effectData.Effect, 0, effectData.Trigger);
                effect.Exit = effectData.Exit ? -1 : 0;
                effect.Timing.TriggerDelayTime = effectData.Delay;
                effect.Timing.Duration = effectData.Duration;
            }
        }
        presentation.SetNextIds(data.Slides.Select(slide => slide.Id).DefaultIfEmpty(255).Max() + 1, shapesById.Keys.Select(key => key.Id).DefaultIfEmpty(1).Max() + 1);
        window.ViewType = data.ViewType;
        if (presentation.Slides.Count > 0)
        {
            window.View.GotoSlide(Math.Max(1, Math.Min(presentation.Slides.Count, data.ActiveSlide)));
        }
        foreach (int id in data.Selection ?? Array.Empty<int>())
        {
            shapesById[(window.View.Slide, id)].Select(0);
        }
        if (data.TextSelection.HasValue)
        {
            shapesById[(window.View.Slide, data.TextSelection.Value)].TextFrame.TextRange.Select();
        }
    }

    /// <summary>The presentation, and the window's slide and selection, in the JSON description.</summary>
    public static string Write(PptPresentation presentation, PptDocumentWindow window)
    {
        var scheme = presentation.SlideMaster.Theme.ThemeColorScheme;
        var data = new PresentationData
        {
            Name = presentation.Name,
            SlideWidth = presentation.PageSetup.SlideWidth,
            SlideHeight = presentation.PageSetup.SlideHeight,
            ThemeColors = Enumerable.Range(1, scheme.Count).Select(i => Hex(scheme.Colors(i).RGB)).ToArray(),
            MajorFont = presentation.SlideMaster.Theme.ThemeFontScheme.MajorFont.Item(1).Name,
            MinorFont = presentation.SlideMaster.Theme.ThemeFontScheme.MinorFont.Item(1).Name,
            ViewType = (int)window.ViewType,
            ActiveSlide = window.View.Slide?.SlideIndex ?? 0,
            Selection = window.SelectedShapes.Select(shape => shape.Id).ToArray(),
            TextSelection = window.TextShape?.Id,
            Slides = presentation.Slides.Cast<PptSlide>().Select(slide => new SlideData
            {
                Id = slide.SlideID,
                Name = slide.Name,
                Tags = slide.Tags.Count > 0 ? Enumerable.Range(1, slide.Tags.Count).ToDictionary(slide.Tags.Name, slide.Tags.Value) : null,
                Shapes = slide.Shapes.Ordered.Select(WriteShape).ToList(),
                Animations = slide.TimeLine.MainSequence.Cast<PptEffect>().Select(effect => new EffectData
                {
                    Shape = effect.Shape.Id,
                    Effect = effect.EffectType,
                    Exit = Variant.Tri(effect.Exit) != 0,
                    Trigger = Variant.Int(effect.Timing.TriggerType),
                    Delay = Variant.Float(effect.Timing.TriggerDelayTime),
                    Duration = Variant.Float(effect.Timing.Duration)
                }).ToList()
            }).ToList()
        };
        return JsonSerializer.Serialize(data, Options);
    }

    private static PptShape ReadShape(PptSlide slide, PptShape group, ShapeData data, Dictionary<(PptSlide Slide, int Id), PptShape> shapesById)
    {
        var (type, autoShape) = Kinds.TryGetValue(data.Type ?? "rectangle", out var kind) ? kind : throw new InvalidDataException("Unknown shape type: " + data.Type);
        var shape = new PptShape(slide, data.Id, type, autoShape);
        shapesById.Add((slide, data.Id), shape);
        shape.SetBounds(data.Left, data.Top, data.Width, data.Height);
        if (data.Name != null)
        {
            shape.Name = data.Name;
        }
        shape.Rotation = data.Rotation;
        shape.MediaPath = data.Media;
        if (data.FlipH)
        {
            shape.Flip((int)MsoFlipCmd.msoFlipHorizontal);
        }
        if (data.FlipV)
        {
            shape.Flip((int)MsoFlipCmd.msoFlipVertical);
        }
        if (type == (int)MsoShapeType.msoPlaceholder)
        {
            shape.PlaceholderFormat.Type = data.PlaceholderType ?? 2;
        }
        shape.Visible = data.Visible ? -1 : 0;
        shape.LockAspectRatio = data.LockAspectRatio ? -1 : 0;
        if (data.Picture != null)
        {
            shape.PictureGeometry = new PictureGeometry(Convert.FromBase64String(data.Picture), data.PictureWidth ?? data.Width, data.PictureHeight ?? data.Height)
            {
                OffsetX = data.PictureOffsetX,
                OffsetY = data.PictureOffsetY
            };
        }
        if (data.Adjustments != null)
        {
            shape.Adjustments.Reset(null);
            shape.Adjustments.Load(data.Adjustments);
        }
        ReadFill(shape.Fill, data);
        shape.Line.Visible = data.Line != null ? -1 : 0;
        if (data.Line != null)
        {
            shape.Line.ForeColor.RGB = Rgb(data.Line);
            shape.Line.Weight = data.LineWeight;
        }
        // Text takes one font, size, color, boldness and alignment for the whole shape, while
        // PowerPoint keeps formatting per run and per paragraph. A shape without text reads none
        // of these settings.
        if (data.Text != null)
        {
            var font = shape.TextFrame.TextRange.Font;
            font.Name = data.Font ?? font.Name;
            font.Size = data.FontSize;
            font.Bold = data.Bold ? -1 : 0;
            font.Color.RGB = Rgb(data.FontColor ?? "#000000");
            shape.TextFrame.TextRange.ParagraphFormat.Alignment = data.Alignment;
            shape.TextFrame.WordWrap = data.WordWrap ? -1 : 0;
            shape.TextFrame.TextRange.Text = data.Text;
        }
        foreach (var tag in data.Tags ?? new())
        {
            shape.Tags.Add(tag.Key, tag.Value);
        }
        foreach (var child in data.Children ?? new())
        {
            shape.AddChild(ReadShape(slide, shape, child, shapesById));
        }
        return shape;
    }

    /// <summary>
    /// Only solid, theme-colored and gradient fills can be described. PowerPoint's pattern, texture
    /// and picture fills have no form in this description.
    /// </summary>
    private static void ReadFill(PptFillFormat fill, ShapeData data)
    {
        fill.Visible = data.Fill != null || data.FillTheme.HasValue || data.Gradient != null ? -1 : 0;
        if (data.Fill != null)
        {
            fill.ForeColor.RGB = Rgb(data.Fill);
        }
        if (data.FillTheme.HasValue)
        {
            fill.ForeColor.ObjectThemeColor = data.FillTheme.Value;
            fill.ForeColor.Brightness = data.FillBrightness;
        }
        fill.Transparency = data.FillTransparency;
        if (data.Gradient != null)
        {
            fill.TwoColorGradient(1, 1);
            fill.GradientStops.Clear();
            data.Gradient.ForEach(stop => fill.GradientStops.Insert(Rgb(stop.Color), stop.Position, stop.Transparency));
            fill.GradientAngle = data.GradientAngle;
        }
    }

    private static ShapeData WriteShape(PptShape shape)
    {
        var fill = shape.Fill;
        bool filled = Variant.Tri(fill.Visible) != 0;
        int themeColor = (int)fill.ForeColor.ObjectThemeColor;
        bool hasText = shape.HasTextFrame != 0 && shape.Text.Value.Length > 0;
        var font = shape.Text.Font;
        return new ShapeData
        {
            Id = shape.Id,
            Name = shape.Name,
            Type = Kinds.FirstOrDefault(kind => kind.Value.Type == shape.Type && (shape.Type != (int)MsoShapeType.msoAutoShape || kind.Value.AutoShape == (int)shape.AutoShapeType)).Key ?? "rectangle",
            Left = (float)shape.Left,
            Top = (float)shape.Top,
            Width = (float)shape.Width,
            Height = (float)shape.Height,
            Rotation = Variant.Float(shape.Rotation),
            FlipH = shape.HorizontalFlip != 0,
            FlipV = shape.VerticalFlip != 0,
            PlaceholderType = shape.Type == (int)MsoShapeType.msoPlaceholder ? shape.PlaceholderFormat.Type : null,
            Visible = Variant.Tri(shape.Visible) != 0,
            LockAspectRatio = Variant.Tri(shape.LockAspectRatio) != 0,
            Fill = filled && themeColor == 0 && fill.Type != 3 ? Hex(fill.ForeColor.RGB) : null,
            FillTheme = filled && themeColor > 0 && fill.Type != 3 ? themeColor : null,
            FillBrightness = Variant.Float(fill.ForeColor.Brightness),
            FillTransparency = Variant.Float(fill.Transparency),
            Gradient = filled && fill.Type == 3
                ? fill.GradientStops.Cast<PptGradientStop>().Select(stop => new GradientStopData { Color = Hex(stop.Color.RGB), Position = stop.PositionValue, Transparency = stop.TransparencyValue }).ToList()
                : null,
            GradientAngle = Variant.Float(fill.GradientAngle),
            Line = Variant.Tri(shape.Line.Visible) != 0 ? Hex(shape.Line.ForeColor.RGB) : null,
            LineWeight = Variant.Float(shape.Line.Weight),
            Text = hasText ? shape.Text.Value : null,
            Font = hasText ? font.Name : null,
            FontSize = font.SizeValue,
            FontColor = hasText ? Hex(font.Color.RGB) : null,
            Bold = Variant.Tri(font.Bold) != 0,
            Alignment = Variant.Int(shape.Text.Paragraph.Alignment),
            WordWrap = Variant.Tri(shape.Text.WordWrap) != 0,
            Picture = shape.Picture != null ? Convert.ToBase64String(shape.Picture) : null,
            Media = shape.MediaPath,
            PictureWidth = shape.PictureGeometry?.Width,
            PictureHeight = shape.PictureGeometry?.Height,
            PictureOffsetX = shape.PictureGeometry?.OffsetX ?? 0f,
            PictureOffsetY = shape.PictureGeometry?.OffsetY ?? 0f,
            Adjustments = shape.Adjustments.Count > 0 ? Enumerable.Range(1, shape.Adjustments.Count).Select(shape.Adjustments.Item).ToArray() : null,
            Tags = shape.Tags.Count > 0 ? Enumerable.Range(1, shape.Tags.Count).ToDictionary(shape.Tags.Name, shape.Tags.Value) : null,
            Children = shape.IsGroup ? shape.Children.Select(WriteShape).ToList() : null
        };
    }

    private static int Rgb(string hex) => ColorMath.FromHex(Convert.ToInt32(hex.TrimStart('#'), 16));

    private static string Hex(int rgb) => "#" + ColorMath.ToColor(rgb).ToArgb().ToString("X8").Substring(2);

    private sealed class PresentationData
    {
        public string Name { get; set; }
        public float SlideWidth { get; set; } = 960f;
        public float SlideHeight { get; set; } = 540f;
        public string[] ThemeColors { get; set; }
        public string MajorFont { get; set; }
        public string MinorFont { get; set; }
        public int ViewType { get; set; } = (int)PpViewType.ppViewNormal;
        public int ActiveSlide { get; set; } = 1;
        public int[] Selection { get; set; }
        public int? TextSelection { get; set; }
        public List<SlideData> Slides { get; set; } = new();
    }

    private sealed class SlideData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> Tags { get; set; }
        public List<ShapeData> Shapes { get; set; } = new();
        public List<EffectData> Animations { get; set; }
    }

    private sealed class ShapeData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float Rotation { get; set; }
        public bool FlipH { get; set; }
        public bool FlipV { get; set; }
        public int? PlaceholderType { get; set; }
        public bool Visible { get; set; } = true;
        public bool LockAspectRatio { get; set; }
        public string Fill { get; set; }
        public int? FillTheme { get; set; }
        public float FillBrightness { get; set; }
        public float FillTransparency { get; set; }
        public List<GradientStopData> Gradient { get; set; }
        public float GradientAngle { get; set; }
        public string Line { get; set; }
        public float LineWeight { get; set; } = 0.75f;
        public string Text { get; set; }
        public string Font { get; set; }
        public float FontSize { get; set; } = 18f;
        public string FontColor { get; set; }
        public bool Bold { get; set; }
        public int Alignment { get; set; } = 1;
        public bool WordWrap { get; set; } = true;
        public string Picture { get; set; }
        public string Media { get; set; }
        public float? PictureWidth { get; set; }
        public float? PictureHeight { get; set; }
        public float PictureOffsetX { get; set; }
        public float PictureOffsetY { get; set; }
        public float[] Adjustments { get; set; }
        public Dictionary<string, string> Tags { get; set; }
        public List<ShapeData> Children { get; set; }
    }

    private sealed class GradientStopData
    {
        public string Color { get; set; }
        public float Position { get; set; }
        public float Transparency { get; set; }
    }

    private sealed class EffectData
    {
        public int Shape { get; set; }
        public int Effect { get; set; }
        public bool Exit { get; set; }
        public int Trigger { get; set; } = 1;
        public float Delay { get; set; }
        public float Duration { get; set; } = 0.5f;
    }
}

// Stand-in for PowerPoint opening a .pptx package: it reads the slide size, the slides in order, their
// shapes (p:sp: position, size, rotation, solid fill and line, text with its first run's size and colour),
// their pictures (p:pic: the embedded image part, cropped by a:srcRect) and each slide's main animation
// sequence into the description the JSON form fills. Groups, connectors, tables, backgrounds, layouts and
// masters it does not read; a shape geometry or effect preset it does not know refuses the open.
using System.IO.Compression;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public static partial class PresentationFile
{
    private const float EmuPerPoint = 12700f;
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    private static readonly Dictionary<string, string> Geometries = new()
    {
        ["rect"] = "rectangle",
        ["roundRect"] = "roundedRectangle",
        ["ellipse"] = "oval"
    };

    /// <summary>The time node types of an effect: MsoAnimTriggerType on click, with previous, after previous.</summary>
    private static readonly Dictionary<string, int> Triggers = new()
    {
        ["clickEffect"] = 1,
        ["withEffect"] = 2,
        ["afterEffect"] = 3
    };

    private static bool IsPackage(string path) => string.Equals(Path.GetExtension(path), ".pptx", StringComparison.OrdinalIgnoreCase);

    private static PresentationData ReadPackage(string path)
    {
        using var package = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read);
        Stream Open(string name) => (package.GetEntry(name) ?? throw new InvalidDataException("The package has no part " + name + ".")).Open();
        XElement Part(string name)
        {
            using var stream = Open(name);
            return XDocument.Load(stream).Root;
        }
        string Resolve(string part, string target) => new Uri(new Uri("http://package/" + part), target).AbsolutePath.TrimStart('/');
        // The part a relationship of the slide part names (its target is relative to the slide's folder).
        byte[] Image(string slidePart, string relationshipId)
        {
            var relationships = Part(Resolve(slidePart, "_rels/" + Path.GetFileName(slidePart) + ".rels"));
            string target = (string)relationships.Elements(Relationships + "Relationship").Single(relationship => (string)relationship.Attribute("Id") == relationshipId).Attribute("Target");
            using var stream = Open(Resolve(slidePart, target));
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return bytes.ToArray();
        }

        var presentation = Part("ppt/presentation.xml");
        var targets = Part("ppt/_rels/presentation.xml.rels").Elements(Relationships + "Relationship")
            .ToDictionary(relationship => (string)relationship.Attribute("Id"), relationship => (string)relationship.Attribute("Target"));
        var size = presentation.Element(P + "sldSz");
        var data = new PresentationData { Name = Path.GetFileName(path), SlideWidth = Emu(size, "cx"), SlideHeight = Emu(size, "cy") };
        foreach (var slideId in presentation.Element(P + "sldIdLst")?.Elements(P + "sldId") ?? Enumerable.Empty<XElement>())
        {
            string target = targets[(string)slideId.Attribute(R + "id")];
            string slidePart = target.StartsWith("/") ? target.Substring(1) : "ppt/" + target;
            var slide = Part(slidePart);
            data.Slides.Add(new SlideData
            {
                Id = (int)slideId.Attribute("id"),
                Shapes = slide.Descendants(P + "spTree").Elements().Where(shape => shape.Name == P + "sp" || shape.Name == P + "pic")
                    .Select(shape => ReadPackageShape(shape, relationshipId => Image(slidePart, relationshipId))).ToList(),
                Animations = slide.Descendants(P + "cTn").Where(node => (string)node.Attribute("nodeType") == "mainSeq")
                    .SelectMany(sequence => sequence.Descendants(P + "cTn").Where(node => node.Attribute("presetClass") != null))
                    .Select(ReadPackageEffect)
                    .ToList()
            });
        }
        return data;
    }

    private static ShapeData ReadPackageShape(XElement shape, Func<string, byte[]> image)
    {
        var properties = shape.Element(P + "nvSpPr") ?? shape.Element(P + "nvPicPr");
        var info = properties.Element(P + "cNvPr");
        var spPr = shape.Element(P + "spPr");
        var xfrm = spPr.Element(A + "xfrm");
        string geometry = (string)spPr.Element(A + "prstGeom")?.Attribute("prst") ?? "rect";
        var line = spPr.Element(A + "ln");
        var paragraphs = shape.Element(P + "txBody")?.Elements(A + "p").Select(paragraph => string.Concat(paragraph.Descendants(A + "t").Select(text => text.Value))).ToList();
        var run = shape.Element(P + "txBody")?.Descendants(A + "rPr").FirstOrDefault();
        var data = new ShapeData
        {
            Id = (int)info.Attribute("id"),
            Name = (string)info.Attribute("name"),
            Type = shape.Name == P + "pic" ? "picture"
                : (bool?)properties.Element(P + "cNvSpPr")?.Attribute("txBox") == true ? "textbox"
                : Geometries.TryGetValue(geometry, out var kind) ? kind : throw new InvalidDataException("Unknown shape geometry: " + geometry),
            Left = Emu(xfrm?.Element(A + "off"), "x"),
            Top = Emu(xfrm?.Element(A + "off"), "y"),
            Width = Emu(xfrm?.Element(A + "ext"), "cx"),
            Height = Emu(xfrm?.Element(A + "ext"), "cy"),
            Rotation = ((float?)xfrm?.Attribute("rot") ?? 0f) / 60000f,
            Fill = SolidColor(spPr),
            Line = SolidColor(line),
            LineWeight = (float?)line?.Attribute("w") / EmuPerPoint ?? 0.75f,
            Text = paragraphs?.Any(paragraph => paragraph.Length > 0) == true ? string.Join("\r", paragraphs) : null,
            FontSize = (float?)run?.Attribute("sz") / 100f ?? 18f,
            FontColor = SolidColor(run)
        };
        var blipFill = shape.Element(P + "blipFill");
        if (blipFill != null)
        {
            // a:srcRect cuts thousandths of a percent of the image off each side; the rest is stretched over the frame.
            var crop = blipFill.Element(A + "srcRect");
            float Cut(string side) => ((float?)crop?.Attribute(side) ?? 0f) / 100000f;
            data.Picture = Convert.ToBase64String(image((string)blipFill.Element(A + "blip")?.Attribute(R + "embed")
                ?? throw new InvalidDataException("A picture without an embedded image: " + data.Name)));
            data.PictureWidth = data.Width / (1 - Cut("l") - Cut("r"));
            data.PictureHeight = data.Height / (1 - Cut("t") - Cut("b"));
            data.PictureOffsetX = data.PictureWidth.Value * (Cut("r") - Cut("l")) / 2;
            data.PictureOffsetY = data.PictureHeight.Value * (Cut("b") - Cut("t")) / 2;
        }
        return data;
    }

    private static EffectData ReadPackageEffect(XElement node)
    {
        string presetClass = (string)node.Attribute("presetClass");
        int preset = (int)node.Attribute("presetID");
        return new EffectData
        {
            Shape = (int)node.Descendants(P + "spTgt").First().Attribute("spid"),
            // Entrance and exit presets carry their MsoAnimEffect id; emphasis presets 1-9 (change fill colour
            // ... transparency) are MsoAnimEffect 54-62.
            Effect = presetClass switch
            {
                "entr" or "exit" when preset >= 1 && preset <= 53 => preset,
                "emph" when preset >= 1 && preset <= 9 => 53 + preset,
                _ => throw new InvalidDataException("Unknown animation preset: " + presetClass + " " + preset)
            },
            Exit = presetClass == "exit",
            Trigger = Triggers.TryGetValue((string)node.Attribute("nodeType") ?? string.Empty, out int trigger) ? trigger : 1,
            Delay = Seconds(node.Element(P + "stCondLst")?.Element(P + "cond"), "delay") ?? 0f,
            // The effect lasts as long as its longest behaviour.
            Duration = node.Descendants(P + "cTn").Select(behaviour => Seconds(behaviour, "dur")).Where(duration => duration.HasValue).Max() ?? 0.5f
        };
    }

    private static float Emu(XElement element, string attribute) => ((float?)element?.Attribute(attribute) ?? 0f) / EmuPerPoint;

    /// <summary>A time in milliseconds as seconds; null when it is absent or "indefinite".</summary>
    private static float? Seconds(XElement element, string attribute) =>
        int.TryParse((string)element?.Attribute(attribute), out int milliseconds) ? milliseconds / 1000f : null;

    private static string SolidColor(XElement element) =>
        (string)element?.Element(A + "solidFill")?.Element(A + "srgbClr")?.Attribute("val") is { } hex ? "#" + hex : null;
}

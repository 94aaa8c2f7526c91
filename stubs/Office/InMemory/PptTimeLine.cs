// Stand-in for PowerPoint's animation TimeLine, main Sequence, Effect and Timing: the main sequence
// keeps its effects in play order; adding, deleting and moving renumber them.
namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public sealed class PptTimeLine
{
    internal PptTimeLine(PptSlide slide) => MainSequence = new PptSequence(slide);
    public PptSequence MainSequence { get; }
}

public sealed class PptSequence : ComCollection<PptEffect>
{
    private readonly List<PptEffect> effects = new();

    internal PptSequence(PptSlide slide) => Slide = slide;

    internal PptSlide Slide { get; }
    protected override IList<PptEffect> Items => effects;

    /// <summary>Adds an effect (MsoAnimEffect id) for the shape; Index -1 appends, else the effect takes that 1-based place.</summary>
    public PptEffect AddEffect(PptShape Shape, int effectId, int Level = 0, int trigger = 1, int Index = -1)
    {
        if (Shape.Slide != Slide)
        {
            throw Variant.Fail("The shape is not on this slide.");
        }
        // Level is ignored here, unlike PowerPoint, which animates the shape's text by paragraph
        // level when Level is not zero.
        var effect = new PptEffect(this, Shape, effectId);
        effect.Timing.TriggerType = trigger;
        effects.Insert(Index > 0 ? Math.Min(effects.Count, Index - 1) : effects.Count, effect);
        Slide.Presentation.Changed();
        return effect;
    }

    internal int IndexOf(PptEffect effect) => effects.IndexOf(effect) + 1;

    internal void Remove(PptEffect effect)
    {
        effects.Remove(effect);
        Slide.Presentation.Changed();
    }

    internal void Move(PptEffect effect, int index)
    {
        if (index < 1 || index > effects.Count)
        {
            throw Variant.Fail("Index out of bounds: " + index);
        }
        effects.Remove(effect);
        effects.Insert(index - 1, effect);
        Slide.Presentation.Changed();
    }

    internal void RemoveEffectsOf(PptShape shape) => effects.RemoveAll(effect => effect.Shape == shape);

    internal void CopyTo(PptSequence target, Dictionary<PptShape, PptShape> map)
    {
        foreach (var effect in effects.Where(effect => map.ContainsKey(effect.Shape)))
        {
            var copy = target.AddEffect(map[effect.Shape], effect.EffectType);
            copy.Exit = effect.Exit;
            effect.Timing.CopyTo(copy.Timing);
            copy.EffectParameters.Direction = effect.EffectParameters.Direction;
        }
    }
}

public sealed class PptEffect
{
    private readonly PptSequence sequence;

    internal PptEffect(PptSequence sequence, PptShape shape, int effectType)
    {
        this.sequence = sequence;
        Shape = shape;
        EffectType = effectType;
        Timing = new PptTiming(sequence.Slide.Presentation);
    }

    public PptShape Shape { get; }
    /// <summary>MsoAnimEffect id.</summary>
    public int EffectType { get; set; }
    public object Exit { get; set; } = 0;
    public PptTiming Timing { get; }
    public int Index => sequence.IndexOf(this);
    public PptEffectParameters EffectParameters { get; } = new();
    public PptEffectInformation EffectInformation => new(this);
    /// <summary>0 for an effect on the whole shape.</summary>
    public int Paragraph { get; set; }
    public int TextRangeStart => 0;
    public int TextRangeLength => 0;

    public void Delete() => sequence.Remove(this);
    public void MoveTo(int toPos) => sequence.Move(this, toPos);
}

public sealed class PptTiming
{
    private readonly PptPresentation presentation;
    private object triggerType = 1;
    private object triggerDelayTime = 0f;
    private object duration = 0.5f;

    internal PptTiming(PptPresentation presentation) => this.presentation = presentation;

    /// <summary>MsoAnimTriggerType: 1 on click, 2 with previous, 3 after previous, 4 on shape click.</summary>
    public object TriggerType { get => triggerType; set { triggerType = Variant.Int(value); presentation.Changed(); } }
    public object TriggerDelayTime { get => triggerDelayTime; set { triggerDelayTime = Variant.Float(value); presentation.Changed(); } }
    public object Duration { get => duration; set { duration = Variant.Float(value); presentation.Changed(); } }
    public object RepeatCount { get; set; } = 0;
    public object RepeatDuration { get; set; } = 0f;
    public object AutoReverse { get; set; } = 0;

    internal void CopyTo(PptTiming target)
    {
        target.triggerType = triggerType;
        target.triggerDelayTime = triggerDelayTime;
        target.duration = duration;
        target.RepeatCount = RepeatCount;
        target.RepeatDuration = RepeatDuration;
        target.AutoReverse = AutoReverse;
    }
}

public sealed class PptEffectParameters
{
    /// <summary>MsoAnimDirection; 0 none.</summary>
    public object Direction { get; set; } = 0;
}

public sealed class PptEffectInformation
{
    private readonly PptEffect effect;
    internal PptEffectInformation(PptEffect effect) => this.effect = effect;
    /// <summary>MsoAnimateByLevel: 0 none, 1 … paragraph levels, when the effect builds text by paragraph.</summary>
    public int BuildByLevelEffect => effect.Paragraph > 0 ? 1 : 0;
    /// <summary>MsoAnimTextUnitEffect: 0 by paragraph.</summary>
    public int TextUnitEffect => 0;
}

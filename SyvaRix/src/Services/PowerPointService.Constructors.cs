/*
 * Shared pieces of PowerPointService. They are reflection-based property readers with fallbacks,
 * lookup tables that turn trigger, effect and shape-type numbers into display text, the fields
 * backing the animation clipboard and timeline features, and the constructors. The constructors
 * resolve the host descriptor, and when given an existing application object they store it and
 * read its window handle without calling Connect.
 */
using AlvoMex.Presentation;
using System.IO.Compression;
using System.Runtime.InteropServices;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{

    /// <summary>
    /// Reads the property through late-bound reflection and converts it with the invariant culture.
    /// If that throws, only TriggerDelayTime and Duration are retried through dynamic binding. Any
    /// other name, or a second failure, returns fallback.
    /// </summary>
    private static double ReadDoubleProperty(object source, string name, double fallback)
    {
        try
        {
            return Convert.ToDouble(source.GetType().InvokeMember(
                name,
                System.Reflection.BindingFlags.GetProperty,
                null,
                source,
                null),
                System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            try
            {
                return name switch
                {
                    "TriggerDelayTime" => Convert.ToDouble(((dynamic)source).TriggerDelayTime, System.Globalization.CultureInfo.InvariantCulture),
                    "Duration" => Convert.ToDouble(((dynamic)source).Duration, System.Globalization.CultureInfo.InvariantCulture),
                    _ => fallback
                };
            }
            catch
            {
                return fallback;
            }
        }
    }

    /// <summary>
    /// Uses the same two-step read for strings, with only Name retried through dynamic binding.
    /// Conversion uses the current culture.
    /// </summary>
    private static string ReadStringProperty(object source, string name, string fallback)
    {
        try
        {
            var value = source.GetType().InvokeMember(
                name,
                System.Reflection.BindingFlags.GetProperty,
                null,
                source,
                null);
            return Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? fallback;
        }
        catch
        {
            try
            {
                return name switch
                {
                    "Name" => Convert.ToString(((dynamic)source).Name, System.Globalization.CultureInfo.CurrentCulture) ?? fallback,
                    _ => fallback
                };
            }
            catch
            {
                return fallback;
            }
        }
    }

    /// <summary>
    /// Holds the templates last copied by CopySelectedAnimations. The list instance is kept, and
    /// its contents are replaced on each successful copy.
    /// </summary>
    private readonly List<AnimationEffectTemplate> _animationClipboard = [];
    /// <summary>
    /// Display label for the clipboard source: either a single shape name or a count of objects.
    /// </summary>
    private string _animationClipboardSource = string.Empty;
    private List<int> _animationTimelinePreviewSourceSelectionIds = [];
    private string _animationTimelineStaleCleanupPresentationKey = string.Empty;
    private DateTime _lastTextEditingProbeUtc = DateTime.MinValue;

    /// <summary>
    /// Page click and any unrecognized trigger share the default label.
    /// </summary>
    private static string AnimationTriggerName(int trigger)
    {
        return trigger switch
        {
            msoAnimTriggerWithPrevious => "与上一动画同时",
            msoAnimTriggerAfterPrevious => "上一动画之后",
            msoAnimTriggerOnShapeClick => "单击对象时",
            _ => "单击时"
        };
    }

    /// <summary>
    /// Unlisted types, including 7 and 13, render as a generic label with the number appended, so
    /// 86 gives "动画 86".
    /// </summary>
    private static string AnimationEffectName(int effectType)
    {
        return effectType switch
        {
            1 => "出现",
            2 => "飞入",
            3 => "百叶窗",
            4 => "盒状",
            5 => "棋盘",
            6 => "圆形扩展",
            8 => "菱形",
            9 => "溶解",
            10 => "淡化",
            11 => "闪烁一次",
            12 => "切入",
            14 => "随机线条",
            15 => "螺旋飞入",
            16 => "劈裂",
            17 => "伸展",
            18 => "阶梯状",
            19 => "旋转",
            20 => "楔入",
            21 => "轮子",
            22 => "擦除",
            23 => "缩放",
            24 => "随机效果",
            _ => "动画 " + effectType
        };
    }

    /// <summary>
    /// Several shape-type values can map to one label, and unlisted types get the generic object
    /// label.
    /// </summary>
    private static string AnimationTimelineShapeTypeName(int shapeType)
    {
        return shapeType switch
        {
            1 => "形状",
            3 => "图表",
            5 => "自由形状",
            6 => "组合",
            7 or 10 or 12 => "嵌入对象",
            9 => "线条",
            11 or 13 => "图片",
            14 => "占位符",
            16 => "媒体",
            17 => "文本框",
            19 => "表格",
            24 => "SmartArt",
            28 or 29 => "图形",
            30 => "三维模型",
            _ => "对象"
        };
    }

    /// <summary>
    /// Late-bound host COM object, null until a connection is made or an instance is passed to a
    /// constructor.
    /// </summary>
    public dynamic? Application { get; private set; }
    public PresentationHostKind HostKind => _host.Kind;

    public AlignMode CurrentAlignMode { get; set; }

    public PowerPointService() : this(PresentationHostKind.PowerPoint)
    {
    }

    public PowerPointService(PresentationHostKind hostKind)
    {
        // Unknown is treated as PowerPoint, so _host is always resolved from a concrete kind.
        _host = PresentationHosts.Resolve(hostKind == PresentationHostKind.Unknown ? PresentationHostKind.PowerPoint : hostKind);
    }

    public nint ConnectedWindowHandle { get; private set; } = nint.Zero;

    private readonly object _nativeToolCommandSync = new();
    private readonly object _connectionSync = new();
    private readonly Dictionary<string, string> _nativeToolCommandCache = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _lastConnectionFailureUtc = DateTime.MinValue;

    public PowerPointService(object application) : this(application, PresentationHostKind.PowerPoint)
    {
    }

    public PowerPointService(object application, PresentationHostKind hostKind) : this(hostKind)
    {
        Application = application;
        // The handle is read immediately so that ConnectedWindowHandle matches the supplied
        // application. It stays zero if the HWND cannot be read.
        ConnectedWindowHandle = ReadApplicationWindowHandle(application);
    }
}

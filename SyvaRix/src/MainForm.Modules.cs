using SyvaRix.Modules;
using SyvaRix.Services;

namespace SyvaRix;

// The plugin modules, one per group of PresentationFeatureCatalog ("feature:<group>.<id>"; experiment and
// experimental are one): each maps the catalog ids of its group onto MainForm's handlers. A command that
// does its job at once is a tracked feature route; a panel opens as the session opens it (host check only);
// the experimental features stay behind the beta gate. The catalog's efficiency.visibility,
// efficiency.scale (the radial's scale ring) and shortcut.customization have no handler here.
public sealed partial class MainForm
{
    private sealed class EfficiencyModule : IPluginModule
    {
        private readonly MainForm _form;

        public EfficiencyModule(MainForm form) => _form = form;

        public string Id => "efficiency";

        public void Register(PluginModuleRegistry registry)
        {
            registry.MapUiAction(Id, "fontReplace", FeatureRouteOptions.Interaction(FeatureIds.FontReplace, "字体替换"),
                request => _form.FontReplaceClick(request.CtrlKey, request.RightButton));
            registry.MapUiAction(Id, "themeReplace", FeatureRouteOptions.Interaction(FeatureIds.ThemeReplace, "主题色替换"), _ => _form.OpenThemeReplace());
            registry.MapUiAction(Id, "similarSelect", FeatureRouteOptions.Interaction(FeatureIds.SimilarSelect, "相似选中"), _ => _form.OpenSimilarSelectPanel());
            registry.MapUiAction(Id, "imageTextExtract", FeatureRouteOptions.Interaction(FeatureIds.ImageTextExtract, "图文提取"), _ => _form.OpenImageTextExtractPanel());
            registry.MapUiAction(Id, "backgroundRemoval", FeatureRouteOptions.Interaction(FeatureIds.BackgroundRemoval, "通用扣图"), _ => _form.OpenBackgroundRemovalPanel());
            registry.MapUiAction(Id, "imageEffects", FeatureRouteOptions.Interaction(FeatureIds.ImageEffects, "图片处理"), _ => _form.OpenImageEffectsPanel());
            registry.MapUiAction(Id, "animationTimeline", FeatureRouteOptions.Interaction(FeatureIds.AnimationTimeline, "动画时间轴"), _ => _form.OpenAnimationTimelinePanel());
            registry.MapUiAction(Id, "swapObjects", FeatureRouteOptions.Feature(FeatureIds.SwapObjects, "对象置换"), _ => _form.SwapSelection());
            registry.MapUiAction(Id, "splitParagraphs", FeatureRouteOptions.Feature(FeatureIds.SplitParagraphs, "段落拆分"), _ => _form.SplitSelection(TextSplitMode.Paragraph));
            registry.MapUiAction(Id, "uniformSize", FeatureRouteOptions.Feature(FeatureIds.UniformSize, "统一大小"), _ => _form.OpenUniformSize());
            registry.MapUiAction(Id, "cropExtra", FeatureRouteOptions.Feature(FeatureIds.CropExtra, "裁剪多余"), _ => _form.CropExtra());
            registry.MapUiAction(Id, "snapshot", FeatureRouteOptions.Feature(FeatureIds.Snapshot, "页面快照"), _ => _form.CopyPageSnapshot());
            registry.MapUiAction(Id, "dreamina", FeatureRouteOptions.DeveloperFeature(FeatureIds.Dreamina, "即梦创作", trackUsage: false), _ => _form.OpenDreaminaPanel());
        }
    }

    private sealed class ShortcutModule : IPluginModule
    {
        private readonly MainForm _form;

        public ShortcutModule(MainForm form) => _form = form;

        public string Id => "shortcut";

        public void Register(PluginModuleRegistry registry)
        {
            registry.MapUiAction(Id, "settings", FeatureRouteOptions.Interaction(FeatureIds.ShortcutSettings, "快捷键设置"), _ => _form.ShowSettingsPanelFromTray());
        }
    }

    private sealed class ExperimentalModule : IPluginModule
    {
        private readonly MainForm _form;

        public ExperimentalModule(MainForm form) => _form = form;

        public string Id => "experimental";

        public void Register(PluginModuleRegistry registry)
        {
            registry.MapUiAction(Id, "adaptiveTouchKeyboard", FeatureRouteOptions.DeveloperFeature(FeatureIds.AdaptiveTouchKeyboard, "自适应触控键盘", trackUsage: false),
                _ => _form.OpenAdaptiveTouchKeyboard());
            registry.MapUiAction(Id, "materialExpress", FeatureRouteOptions.DeveloperFeature(FeatureIds.MaterialExpress, "素材快递", trackUsage: false), _ => _form.OpenMaterialExpress());
        }
    }
}

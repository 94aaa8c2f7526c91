/*
 * Holds a selection operation's outcome for the ribbon UI: success and found flags, a count and
 * two text fields, all plain settable properties.
 */
namespace AlvoMex.PptAddIn.Core
{
    /// <summary>在 Office 主线程写入选区后返回给 Ribbon/UI 的结果契约。</summary>
    internal sealed class SimilarSelectResult
    {
        public bool Success { get; set; }
        public bool FoundSimilar { get; set; }
        public int Count { get; set; }
        public string Mode { get; set; }
        public string Label { get; set; }
    }
}

namespace SyvaRix.Services;

// Progress and state of the image-text extraction that MainForm runs picture by picture.
// Recognition needs the OCR service's credentials; none are configured in this build, so the
// service reports itself as not configured and MainForm refuses to start an extraction.
internal sealed class BaiduOcrService
{
    private readonly object _sync = new();
    private readonly Action _stateChanged;
    private BaiduOcrClientState _state = new(false, false, "服务暂不可用", string.Empty, 0, 0, string.Empty, 0, 0, 0, 0, 0, false, []);
    private bool _powerPointConnected;

    public BaiduOcrService(Action stateChanged)
    {
        _stateChanged = stateChanged;
        Directory.CreateDirectory(TempDirectory);
    }

    public string TempDirectory { get; } = Path.Combine(Path.GetTempPath(), "AlvoMex", "ocr");

    public BaiduOcrClientState GetClientState()
    {
        lock (_sync)
        {
            return _state;
        }
    }

    public BaiduOcrClientState UpdatePowerPointConnection(bool connected)
    {
        lock (_sync)
        {
            _powerPointConnected = connected;
            if (!_state.Busy)
            {
                _state = _state with { Status = !_state.Configured ? "服务暂不可用" : connected ? "已连接 PowerPoint" : "未连接到 PowerPoint" };
            }
        }
        return Publish();
    }

    public void ReportError(string error) => Update(state => state with { Busy = false, Status = error, LastError = error });

    public void BeginExtraction(string scopeKey, int total) =>
        Update(state => state with
        {
            Busy = true,
            Status = $"正在识别 0/{total}",
            LastError = string.Empty,
            Scope = scopeKey,
            TotalImages = total,
            ProcessedImages = 0,
            SuccessImages = 0,
            FailedImages = 0,
            CurrentSlideIndex = 0,
            CancelRequested = false,
            Failures = []
        });

    public void ReportProgress(int completed, int total, int processed, int failed, int inserted, int slideIndex, List<string> failures) =>
        Update(state => state with
        {
            Status = $"正在识别 {completed}/{total}",
            TotalImages = total,
            ProcessedImages = completed,
            SuccessImages = processed,
            FailedImages = failed,
            LastTextBlockCount = inserted,
            CurrentSlideIndex = slideIndex,
            Failures = failures.ToArray()
        });

    public void CompleteExtraction(int total, int processed, int failed, int inserted, List<string> failures, bool cancelled) =>
        Update(state => state with
        {
            Busy = false,
            Status = cancelled ? "已取消图文提取" : $"完成：{processed} 张图片识别成功，插入 {inserted} 个文本框" + (failed > 0 ? $"，{failed} 张失败" : string.Empty),
            LastImageCount = total,
            LastTextBlockCount = inserted,
            TotalImages = total,
            ProcessedImages = processed + failed,
            SuccessImages = processed,
            FailedImages = failed,
            CancelRequested = cancelled,
            Failures = failures.ToArray()
        });

    private void Update(Func<BaiduOcrClientState, BaiduOcrClientState> change)
    {
        lock (_sync)
        {
            _state = change(_state);
        }
        Publish();
    }

    private BaiduOcrClientState Publish()
    {
        _stateChanged();
        return GetClientState();
    }
}

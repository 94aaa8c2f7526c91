using System.Net.Http;
using System.Text.Json;

namespace SyvaRix.Services;

// The image-text extraction: recognition by the OCR service at the address the settings name
// (ImageTextExtract.ServiceUrl; Baidu's general OCR interface: POST rest/2.0/ocr/v1/general with the
// picture as base64 "image", answered with words_result), and the progress MainForm reports while it
// runs picture by picture. Without an address the service is not configured and MainForm refuses to start.
internal sealed class BaiduOcrService
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly object _sync = new();
    private readonly Action _stateChanged;
    private readonly Uri? _serviceUri;
    private BaiduOcrClientState _state;

    public BaiduOcrService(string? serviceUrl, Action stateChanged)
    {
        _stateChanged = stateChanged;
        _serviceUri = Uri.TryCreate(serviceUrl, UriKind.Absolute, out var uri) ? uri : null;
        _state = new(_serviceUri is not null, false, _serviceUri is null ? "服务暂不可用" : "就绪", string.Empty, 0, 0, string.Empty, 0, 0, 0, 0, 0, false, []);
        Directory.CreateDirectory(TempDirectory);
    }

    public async Task<BaiduOcrRecognitionResult> RecognizeAsync(string imagePath, CancellationToken cancellationToken)
    {
        if (_serviceUri is null)
        {
            return new BaiduOcrRecognitionResult(false, [], "服务暂不可用，请稍后重试", string.Empty, false, false);
        }
        try
        {
            var form = new FormUrlEncodedContent([new KeyValuePair<string, string>("image", Convert.ToBase64String(File.ReadAllBytes(imagePath)))]);
            using var response = await SharedHttp.PostAsync(new Uri(_serviceUri, "rest/2.0/ocr/v1/general"), form, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            var logId = root.TryGetProperty("log_id", out var log) ? log.ToString() : string.Empty;
            if (root.TryGetProperty("error_code", out var code))
            {
                var message = root.TryGetProperty("error_msg", out var detail) ? detail.GetString() ?? string.Empty : string.Empty;
                return new BaiduOcrRecognitionResult(false, [], "识别失败：" + message, logId, (int)response.StatusCode >= 500, false);
            }
            var blocks = root.TryGetProperty("words_result", out var words) && words.ValueKind == JsonValueKind.Array
                ? words.EnumerateArray().Select(ReadBlock).ToArray()
                : [];
            return new BaiduOcrRecognitionResult(true, blocks, string.Empty, logId, false, false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new BaiduOcrRecognitionResult(false, [], "已取消", string.Empty, false, true);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            return new BaiduOcrRecognitionResult(false, [], "识别服务无响应：" + exception.Message, string.Empty, true, false);
        }
    }

    private static BaiduOcrTextBlock ReadBlock(JsonElement item)
    {
        var location = item.GetProperty("location");
        var confidence = item.TryGetProperty("probability", out var probability) && probability.TryGetProperty("average", out var average) ? average.GetDouble() : 1;
        return new BaiduOcrTextBlock(
            item.GetProperty("words").GetString() ?? string.Empty,
            location.GetProperty("left").GetDouble(),
            location.GetProperty("top").GetDouble(),
            location.GetProperty("width").GetDouble(),
            location.GetProperty("height").GetDouble(),
            confidence);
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

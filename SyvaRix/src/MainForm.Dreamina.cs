using System.Text.Json;
using SyvaRix.Services;

namespace SyvaRix;

// The Dreamina panel's generation queue: each non-empty prompt of a submit becomes a job with the
// selection's pictures as its input and the selection's place on the slide; one worker takes the jobs in
// order, submits each to the command-line tool, polls it and puts its picture onto the slide.
public sealed partial class MainForm
{
    private static readonly TimeSpan DreaminaPollInterval = TimeSpan.FromSeconds(1);

    private void SubmitDreaminaPrompts(JsonElement root)
    {
        var prompts = GetStringList(root, "prompts").Select(prompt => prompt.Trim()).Where(prompt => prompt.Length > 0).ToArray();
        if (prompts.Length == 0)
        {
            SetStatus("即梦：请输入提示词");
            return;
        }
        if (!EnsurePowerPointReady("即梦创作", markReady: true))
        {
            return;
        }
        var placement = _pptFeatures.CapturePicturePlacement().SnapshotForInsert();
        placement.HasCropOffsets = false;
        placement.HasCropGeometry = false;
        var export = _pptFeatures.ExportSelectedShapesAsImages(Path.Combine(_dreamina.GetClientState().OutputDirectory, "input", Guid.NewGuid().ToString("N")));
        _dreaminaInputSourceLabel = export.Files.Count > 0 ? $"PPT 选中对象 {export.Files.Count} 个" : string.Empty;
        lock (_dreaminaTaskSync)
        {
            foreach (var prompt in prompts)
            {
                var request = new DreaminaSubmitRequest(
                    GetString(root, "mode"),
                    prompt,
                    GetString(root, "ratio"),
                    GetString(root, "resolution"),
                    GetString(root, "model"),
                    GetInt(root, "generateNum"),
                    GetInt(root, "duration"),
                    export.Files);
                var taskId = Guid.NewGuid().ToString("N");
                _dreaminaTasks.Add(new DreaminaTaskEntry
                {
                    Id = taskId,
                    Title = prompt.Length > 24 ? prompt.Substring(0, 24) + "…" : prompt,
                    Prompt = prompt,
                    Mode = request.Mode,
                    Status = "排队中",
                    SourceLabel = _dreaminaInputSourceLabel,
                    SourceCount = export.Files.Count,
                    Ratio = request.Ratio,
                    Model = request.Model,
                    Resolution = request.Resolution,
                    GenerateNum = request.GenerateNum,
                    CreatedAtUtc = DateTime.UtcNow
                });
                _dreaminaTaskQueue.Enqueue(new DreaminaGenerationJob(taskId, request, placement));
                // Only the first job replaces a selected picture; the later ones go on its rectangle, over it.
                placement = placement.SnapshotForInsert();
                placement.ReplaceTarget = false;
                placement.ReplacePictureFill = false;
            }
        }
        SetStatus($"即梦：已加入 {prompts.Length} 个生成任务");
        PublishDreaminaState();
        if (Interlocked.Exchange(ref _dreaminaTaskWorkerActive, 1) == 0)
        {
            RunDreaminaTaskWorker();
        }
    }

    private void CancelDreaminaTask(string taskId)
    {
        lock (_dreaminaTaskSync)
        {
            var task = _dreaminaTasks.FirstOrDefault(entry => entry.Id == taskId);
            if (task is null || task.Phase is not ("queued" or "running"))
            {
                return;
            }
            task.Phase = "cancelled";
            task.Status = "任务已取消";
        }
        PublishDreaminaState();
    }

    private async void RunDreaminaTaskWorker()
    {
        while (TakeNextDreaminaJob() is { } job)
        {
            await RunDreaminaJobAsync(job, _pauseCancellationTokenSource.Token).ConfigureAwait(true);
        }
    }

    // The next job, or none: then the worker ends under the same lock that guards the queue.
    private DreaminaGenerationJob? TakeNextDreaminaJob()
    {
        lock (_dreaminaTaskSync)
        {
            if (_dreaminaTaskQueue.Count > 0)
            {
                return _dreaminaTaskQueue.Dequeue();
            }
            _dreaminaTaskWorkerActive = 0;
            return null;
        }
    }

    private async Task RunDreaminaJobAsync(DreaminaGenerationJob job, CancellationToken cancellationToken)
    {
        DreaminaTaskEntry? task;
        lock (_dreaminaTaskSync)
        {
            task = _dreaminaTasks.FirstOrDefault(entry => entry.Id == job.TaskId);
        }
        if (task is null || !AdvanceDreaminaTask(task, "running", "正在提交"))
        {
            return;
        }
        try
        {
            var submitId = await _dreamina.SubmitAsync(job.Request, cancellationToken).ConfigureAwait(true);
            var output = Path.Combine(_dreamina.GetClientState().OutputDirectory, job.TaskId);
            DreaminaQueryResult result;
            do
            {
                await Task.Delay(DreaminaPollInterval, cancellationToken).ConfigureAwait(true);
                result = await _dreamina.QueryAsync(submitId, output, cancellationToken).ConfigureAwait(true);
                if (!AdvanceDreaminaTask(task, "running", "正在生成"))
                {
                    return;
                }
            }
            while (result.Status is not ("succeeded" or "failed"));
            if (result.Status == "failed" || result.Files.Count == 0)
            {
                throw new InvalidOperationException(result.Error.Length > 0 ? result.Error : "即梦没有返回图片");
            }
            task.ResultImages = result.Files;
            task.ResultImage = result.Files[0];
            if (!AdvanceDreaminaTask(task, "applying", "正在插入 PPT"))
            {
                return;
            }
            var inserted = _pptFeatures.InsertOrReplacePicture(task.ResultImage, job.Placement);
            if (!inserted.Success)
            {
                throw new InvalidOperationException("插入 PPT 失败：" + inserted.Error);
            }
            AdvanceDreaminaTask(task, "succeeded", "已插入 PPT");
        }
        catch (OperationCanceledException)
        {
            AdvanceDreaminaTask(task, "cancelled", "任务已取消");
        }
        catch (Exception exception)
        {
            AdvanceDreaminaTask(task, "failed", "生成失败：" + exception.Message);
        }
    }

    // Moves a task on unless it was cancelled meanwhile; the page is sent the new state.
    private bool AdvanceDreaminaTask(DreaminaTaskEntry task, string phase, string status)
    {
        lock (_dreaminaTaskSync)
        {
            if (task.Phase == "cancelled")
            {
                return false;
            }
            task.Phase = phase;
            task.Status = status;
        }
        PublishDreaminaState();
        return true;
    }

    private IReadOnlyList<DreaminaTaskClientState> SnapshotDreaminaTasks()
    {
        lock (_dreaminaTaskSync)
        {
            return _dreaminaTasks.Select(task => new DreaminaTaskClientState(
                task.Id,
                task.Title,
                task.Prompt,
                task.Mode,
                task.Phase,
                task.Status,
                task.SourceLabel,
                task.SourceCount,
                task.Ratio,
                task.Model,
                task.Resolution,
                task.GenerateNum,
                task.ResultImage.Length > 0 ? task.ResultImage : null,
                task.ResultImages,
                task.CreatedAtUtc,
                task.Phase is "queued" or "running")).ToArray();
        }
    }

    private void PublishDreaminaState() => SendDreaminaState(_dreamina.GetClientState());
}

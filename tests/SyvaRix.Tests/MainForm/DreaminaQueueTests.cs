using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using AlvoMex.Presentation;
using Microsoft.Office.Interop.PowerPoint.InMemory;
using SyvaRix.Tests.AddIn;
using Xunit;
using static SyvaRix.Tests.MainForm.WebSurfaceHarness;

namespace SyvaRix.Tests.MainForm;

// Behind the beta gate (the panel is opened past the session's access check): the Dreamina panel's
// messages run the stand-in tool (stubs/DreaminaCli, on PATH through a wrapper that gives it a folder of
// its own) and the worker puts the results onto the slide of the add-in connected in this process.
[Collection(nameof(WebSurfaceCollection))]
public sealed class DreaminaQueueTests : IClassFixture<ConnectedAddIn>
{
    private readonly ConnectedAddIn _addIn;

    public DreaminaQueueTests(ConnectedAddIn addIn) => _addIn = addIn;

    // After the device-code login the submit's non-empty prompts become jobs; the worker runs one at a
    // time, in order, skips the one cancelled while queued and inserts each result in turn.
    [Fact]
    public void TheWorkerRunsTheJobsOneAtATimeInOrderAndSkipsACancelledOne()
    {
        WithPanel((form, page, tool) =>
        {
            Post(page, "1", "{\"type\":\"feature\",\"action\":\"dreamina-login\"}");
            var code = string.Empty;
            Pump(() => (code = State(page).GetProperty("loginUserCode").GetString()!).Length > 0, "user code");
            Process.Start(new ProcessStartInfo(tool, "approve " + code) { UseShellExecute = false, RedirectStandardOutput = true })!.WaitForExit();
            Pump(() => State(page).GetProperty("authorized").GetBoolean(), "login");
            Assert.Equal("剩余积分 100", State(page).GetProperty("creditSummary").GetString());

            Post(page, "2", "{\"type\":\"feature\",\"action\":\"dreamina-submit\",\"prompts\":[\"red fox\",\" \",\"blue whale\",\"green owl\"],\"ratio\":\"16:9\",\"generateNum\":1}");
            Pump(() => Tasks(State(page)).Count == 3, "queue");
            Post(page, "3", "{\"type\":\"feature\",\"action\":\"dreamina-cancel\",\"taskId\":\"" + Tasks(State(page))[1].GetProperty("id").GetString() + "\"}");
            Pump(() => Tasks(State(page)).All(task => task.GetProperty("phase").GetString() is "succeeded" or "cancelled" or "failed"), "jobs");

            var tasks = Tasks(State(page));
            Assert.Equal(new[] { "succeeded", "cancelled", "succeeded" }, tasks.Select(task => task.GetProperty("phase").GetString()));
            Assert.All(States(page), state => Assert.True(Tasks(state).Count(task => task.GetProperty("phase").GetString() is "running" or "applying") <= 1));
            var pictures = _addIn.OnUi(() => _addIn.Application.ActivePresentation.Slides.Item(1).Shapes.Cast<PptShape>()
                .Where(shape => shape.Picture != null).Select(shape => Convert.ToBase64String(shape.Picture)).ToArray());
            Assert.Equal(new[] { tasks[0], tasks[2] }.Select(task => Convert.ToBase64String(File.ReadAllBytes(task.GetProperty("resultImage").GetString()!))), pictures);
        });
    }

    // Prompts that are all empty are refused before anything is queued; a job the tool refuses (here it
    // was never logged in) ends failed with the tool's message and leaves the slide as it was.
    [Fact]
    public void AnEmptySubmitIsRefusedAndAJobTheToolRefusesFailsWithItsMessage()
    {
        WithPanel((form, page, _) =>
        {
            Post(page, "1", "{\"type\":\"feature\",\"action\":\"dreamina-submit\",\"prompts\":[\"\",\"  \"]}");
            Pump(() => form.SessionScaleState.Status == "即梦：请输入提示词", "refusal");
            var shapes = _addIn.OnUi(() => _addIn.Application.ActivePresentation.Slides.Item(1).Shapes.Count);

            Post(page, "2", "{\"type\":\"feature\",\"action\":\"dreamina-submit\",\"prompts\":[\"red fox\"]}");
            Pump(() => State(page) is { ValueKind: JsonValueKind.Object } state && Tasks(state) is { Count: 1 } tasks && tasks[0].GetProperty("phase").GetString() == "failed", "failure");

            Assert.Equal("生成失败：not logged in", Tasks(State(page))[0].GetProperty("status").GetString());
            Assert.Equal(shapes, _addIn.OnUi(() => _addIn.Application.ActivePresentation.Slides.Item(1).Shapes.Count));
        });
    }

    // A session form on the add-in's pipe whose Dreamina panel is opened directly, with a fresh stand-in
    // tool first on PATH.
    private static void WithPanel(Action<SyvaRix.MainForm, string, string> body)
    {
        var folder = Path.Combine(Path.GetTempPath(), "dreamina-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var tool = Path.Combine(folder, "dreamina");
        File.WriteAllText(tool, $"#!/bin/sh\nXDG_DATA_HOME='{folder}' exec '{Path.Combine(PowerPointHostRunTests.RepositoryRoot(), "stubs/DreaminaCli/dreamina")}' \"$@\"\n");
        Process.Start("chmod", "+x " + tool)!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
        try
        {
            RunOnUiThread(() =>
            {
                string? page = null;
                using var form = new SyvaRix.MainForm(false, false, true, CancellationToken.None, PresentationHostKind.PowerPoint, ConnectedAddIn.Pid);
                typeof(SyvaRix.MainForm).GetMethod("OpenDreaminaPanel", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);
                Pump(() => (page = FindPage("dreamina")) is not null, "dreamina page");
                Pump(() => State(page) is { ValueKind: JsonValueKind.Object } state && state.GetProperty("connected").GetBoolean() && !state.GetProperty("busy").GetBoolean(), "version");
                body(form, page!, tool);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(folder, true);
        }
    }

    private static List<JsonElement> States(string page) =>
        Scripts(page).Split('\n').Where(line => line.Contains("setDreaminaState({")).Select(line =>
        {
            var json = line.Substring(line.LastIndexOf("setDreaminaState(", StringComparison.Ordinal) + "setDreaminaState(".Length);
            return JsonDocument.Parse(json.Substring(0, json.LastIndexOf(')'))).RootElement;
        }).ToList();

    private static JsonElement State(string page) => States(page).LastOrDefault();

    private static List<JsonElement> Tasks(JsonElement state) => state.GetProperty("tasks").EnumerateArray().ToList();
}

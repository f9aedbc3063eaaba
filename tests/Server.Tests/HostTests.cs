using System.Net;
using System.Text.Json;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Server.AppInsights;
using Xunit;

namespace Server.Tests;

public class HostTests
{
    [Fact]
    public async Task RealHostAnswersOnAFreeLoopbackPort()
    {
        using var server = TestServer.Start();

        // The host binds to loopback on a port chosen at start; a port of 0 would mean none was
        // picked.
        Assert.StartsWith("http://127.0.0.1:", server.Url);
        Assert.NotEqual(0, new Uri(server.Url).Port);
        var response = await server.Client(null).GetAsync("ui-api/license");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public void StopLineOnTheConsoleIsOneJsonObject()
    {
        // The test uses its own data folder, so the log can still be read after disposal and the
        // folder deleted at the end.
        var dataDir = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
        var server = TestServer.Start(dataDir);
        var console = Console.Out;
        var output = new StringWriter();
        // Console output is process-wide, so it is captured only while disposing, and the line is
        // picked by its text.
        Console.SetOut(output);
        try
        {
            server.Dispose();
        }
        finally
        {
            Console.SetOut(console);
        }

        var line = output.ToString().Split(Environment.NewLine).Single(l => l.Contains("stopped."));
        using var json = JsonDocument.Parse(line);
        // The stop message is one JSON object on one line, with EntryType and Entry.
        Assert.Equal("Info", json.RootElement.GetProperty("EntryType").GetString());
        Assert.EndsWith("stopped.", json.RootElement.GetProperty("Entry").GetString());
        Assert.Contains("Stopping server (test server disposed)", ReadLog(server));
        // The folder is deleted only after the log is read; a failed assertion leaves it behind.
        Directory.Delete(dataDir, true);
    }

    [Fact]
    public void SamplingIsEnabledFromTheEnvironment()
    {
        // The double underscore nests the keys: Percentage becomes 50 and ExcludedCategories[0]
        // becomes "Oblatix". Environment variables are process-wide, so they are cleared in
        // finally.
        Environment.SetEnvironmentVariable("AppInsightsSampling__Percentage", "50");
        Environment.SetEnvironmentVariable("AppInsightsSampling__ExcludedCategories__0", "Oblatix");
        try
        {
            using var server = TestServer.Start();

            var line = ReadLog(server).Split('\n').Single(l => l.Contains("Sampling enabled"));
            // The percentage is a floating-point number, so 50 is logged as 50.0.
            Assert.Contains("\"Percentage\":50.0", line);
            Assert.Contains("\"ExcludedCategories\":[\"Oblatix\"]", line);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AppInsightsSampling__Percentage", null);
            Environment.SetEnvironmentVariable("AppInsightsSampling__ExcludedCategories__0", null);
        }
    }

    [Fact]
    public void ExcludedCategoryIsKeptAtFullPercentage()
    {
        var next = new Recorder();
        // "Oblatix" must match the category "oblatix.ManicTime.Server", so the match is expected
        // to ignore case and compare a prefix.
        var processor = new ExtendedSamplingTelemetryProcessor(next, new[] { "Oblatix" }, null);
        var excluded = new TraceTelemetry("kept") { Properties = { ["CategoryName"] = "oblatix.ManicTime.Server" } };
        var other = new TraceTelemetry("sampled") { Properties = { ["CategoryName"] = "Microsoft.AspNetCore" } };
        ((ISupportSampling)other).SamplingPercentage = 50;

        processor.Process(excluded);
        processor.Process(other);

        // The excluded item is raised to 100 percent, and the other keeps its 50. Both still reach
        // the next processor.
        Assert.Equal(100, ((ISupportSampling)excluded).SamplingPercentage);
        Assert.Equal(50, ((ISupportSampling)other).SamplingPercentage);
        Assert.Equal(2, next.Items.Count);
    }

    private static string ReadLog(TestServer server)
    {
        return File.ReadAllText(Path.Combine(server.DataDir, "Logs", "server.log"));
    }

    private sealed class Recorder : ITelemetryProcessor
    {
        public List<ITelemetry> Items { get; } = new();

        public void Process(ITelemetry item) => Items.Add(item);
    }
}

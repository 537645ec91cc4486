using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace DorteTo.Word.Companion;

/// <summary>
/// Talks to the Node.js citation engine in the output's engine folder: one JSON request per line
/// on its standard input, one JSON answer per line on its standard output. The process starts on
/// the first request, serves one request at a time and ends in Dispose.
/// </summary>
public sealed class EngineClient : IDisposable
{
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
    private readonly SemaphoreSlim gate = new(1, 1);
    private Process? process;

    public Task<List<StyleChoice>> StylesAsync() => SendAsync<List<StyleChoice>>(new { command = "styles" });

    public Task<ImportResult> ImportAsync(string text, string extension) =>
        SendAsync<ImportResult>(new { command = "import", text, extension });

    public Task<RenderPlan> FormatAsync(IEnumerable<Citation> citations, DocumentOptions options) =>
        SendAsync<RenderPlan>(new { command = "format", citations, options });

    /// <summary>
    /// An error the engine answers with is thrown as an InvalidOperationException carrying the
    /// engine's message.
    /// </summary>
    private async Task<T> SendAsync<T>(object request)
    {
        await gate.WaitAsync();
        try
        {
            process ??= Process.Start(new ProcessStartInfo("node")
            {
                ArgumentList = { "engine.js" },
                WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "engine"),
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
                StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false)
            })!;
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, json));
            await process.StandardInput.FlushAsync();
            var line = await process.StandardOutput.ReadLineAsync()
                       ?? throw new InvalidOperationException("The citation engine stopped unexpectedly.");
            using var answer = JsonDocument.Parse(line);
            if (!answer.RootElement.GetProperty("ok").GetBoolean())
                throw new InvalidOperationException(answer.RootElement.GetProperty("error").GetString());
            return answer.RootElement.GetProperty("result").Deserialize<T>(json)!;
        }
        finally { gate.Release(); }
    }

    public void Dispose()
    {
        if (process is not null)
        {
            // Closing standard input ends the engine; one that doesn't end in time is killed.
            process.StandardInput.Close();
            if (!process.WaitForExit(2000)) process.Kill();
            process.Dispose();
        }
        gate.Dispose();
    }
}

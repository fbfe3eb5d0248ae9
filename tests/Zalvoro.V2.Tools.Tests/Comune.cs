using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools.Tests;

/// <summary>Un progetto su una cartella temporanea e la chiamata di uno strumento come la fa il motore.</summary>
internal sealed class ProgettoDiProva : IDisposable
{
    public Project Progetto { get; }
    public string Radice { get; }

    public ProgettoDiProva()
    {
        Radice = Path.Combine(Path.GetTempPath(), "zalvoro-tools-" + Guid.NewGuid().ToString("n"));
        Progetto = new Project("p1", "t1", "Prova", "Cliente", "0", Radice, DateTimeOffset.UtcNow);
        Progetto.Workspace.EnsureCreated();
    }

    public string Scrivi(string area, string rel, string testo)
    {
        var p = Path.Combine(Radice, area, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, testo);
        return p;
    }

    public Task<ToolResult> Esegui(IToolHandler strumento, object argomenti)
    {
        var a = JsonSerializer.SerializeToElement(argomenti);
        return strumento.ExecuteAsync(new ToolExecutionContext(Progetto, "task1", "call1", _ => { }), a, CancellationToken.None);
    }

    public static JsonElement Json(ToolResult r) => JsonDocument.Parse(r.ResultJson).RootElement;

    public void Dispose()
    {
        try { Directory.Delete(Radice, true); } catch (IOException) { }
    }
}

/// <summary>L'orologio di sistema, per gli strumenti che datano cio' che producono.</summary>
internal sealed class Orologio : IClockSource { public DateTimeOffset Now => DateTimeOffset.UtcNow; }

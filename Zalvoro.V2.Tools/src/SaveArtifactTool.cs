/*
 * Saves a model-supplied artifact under the project's artefatti folder, along with the work stage
 * it claims to have reached. The stage is parsed first, so an invalid value fails before anything
 * is written. After the file is written, the hash and size are read back from disk into an
 * Artifact record. That record goes out with the success result, together with a fixed note chosen
 * by stage.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Records an artifact (build log, modified file, report). The tool dichiara lo stato reale
/// dell'artefatto; non lo deduce e non lo vincola a monotonia: ritrattare lo stato è un'azione
/// normale, non un errore.
/// </summary>
public sealed class SaveArtifactTool : IToolHandler
{
    /// <summary>
    /// Used only to stamp CreatedAt.
    /// </summary>
    private readonly IClockSource _clock;

    public SaveArtifactTool(IClockSource clock)
    {
        _clock = clock;
        Definition = new ToolDefinition(
            Name: "salva_artefatto",
            Description: "Salva un risultato nell'area artefatti del progetto, dichiarando a che punto è il lavoro. " +
                         "Lo stato deve essere reale: 'Compiled' significa compilato, non installato e non collaudato.",
            Effect: EffectClass.LocalWrite,
            Parameters: new[]
            {
                new ToolParameter("percorso", "string", "Percorso relativo dentro 'artefatti'.", true),
                new ToolParameter("contenuto", "string", "Contenuto dell'artefatto.", true),
                new ToolParameter("tipo", "string", "Tipo: report, scl, xml, json, elenco, altro.", true),
                new ToolParameter("descrizione", "string", "Cosa contiene e a cosa serve.", true),
                new ToolParameter("stato", "string",
                    "Specified | Proposed | Implemented | Compiled | Simulated | Installed | FieldVerified", true)
            });
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Returns an empty string for every input.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        string? rel = Args.Str(a, "percorso");
        string? content = Args.Str(a, "contenuto");
        string? kind = Args.Str(a, "tipo");
        string? description = Args.Str(a, "descrizione");
        string? stateName = Args.Str(a, "stato");

        // The parse ignores case, and the error lists every WorkStage name. No earlier state of
        // the same artifact is consulted, so any stage can follow any other.
        if (!Enum.TryParse<WorkStage>(stateName, ignoreCase: true, out WorkStage stage))
            return ToolResult.Failure(
                $"Stato '{stateName}' non valido. Valori ammessi: {string.Join(", ", Enum.GetNames<WorkStage>())}. " +
                "Lo stato deve corrispondere a ciò che è realmente avvenuto.");

        // The relative path is joined under artefatti inside the workspace. The same rel is used
        // again for the record and for the reply.
        string full = ctx.Project.Workspace.ResolveInside("artefatti", rel!);
        // Creates any missing parent folders, so nested paths such as reports/run1/log.txt can be
        // written. The call does nothing if the folders already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // Un file che non si riesce a scrivere non è un artefatto salvato.
        await File.WriteAllTextAsync(full, content, ct);

        // Sha256 and Bytes are taken from the file as it lies on disk after the write, not from
        // the content string. A stage with no case in the note switch falls to the default text;
        // Specified and Proposed, which are listed in the parameter description, are such stages.
        var artifact = new Artifact(
            ArtifactId: Guid.NewGuid().ToString("n"),
            ProjectId: ctx.Project.ProjectId,
            TaskId: ctx.TaskId,
            RelativePath: rel!,
            Kind: kind!,
            Sha256: Fingerprint.Sha256File(full),
            Bytes: new FileInfo(full).Length,
            Stage: stage,
            Description: description,
            CreatedAt: _clock.Now);

        // Frasi che non dicono mai "corretto" o "sicuro".
        string nota = stage switch
        {
            WorkStage.Compiled => "Compilato. Non installato, non collaudato in campo.",
            WorkStage.Simulated => "Provato in simulazione. Non è un collaudo di campo.",
            WorkStage.Implemented => "Implementato. Non compilato, non provato.",
            WorkStage.Installed => "Dichiarato installato: verifica che il trasferimento sia realmente avvenuto prima di consegnarlo così.",
            WorkStage.FieldVerified => "Dichiarato verificato in campo: deve esistere la prova dell'osservazione reale.",
            _ => "Documento di proposta o specifica."
        };

        // stato uses the enum's own name, so an input of "compiled" is reported as "Compiled". The
        // path shown to the model carries the artefatti/ prefix, while RelativePath in the record
        // does not.
        return ToolResult.Success(
            new { artefatto = "artefatti/" + rel, sha256 = artifact.Sha256, stato = stage.ToString(), nota },
            artifacts: new[] { artifact });
    }
}

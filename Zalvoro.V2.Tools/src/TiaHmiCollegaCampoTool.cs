/*
 * Writes a new local XML candidate from a fresh export of a WinCC classic screen, in which one
 * existing IOField is bound to a named HMI tag, using HmiCampoXml.Prepara. Both paths are resolved
 * in the lavoro area and must end in .xml. The response reports the hashes and fingerprints of the
 * source and the proposal, whether a binding was created, and the previous tag. It also sets flags
 * stating that nothing was imported, compiled or changed on the PLC.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Prepara un solo binding locale. Non importa, non compila e non afferma l'esistenza del tag.
/// L'importazione resta un passaggio separato con verifica dell'impronta precedente.
/// </summary>
public sealed class TiaHmiCollegaCampoTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "tia_hmi_collega_campo",
        "Prepara un nuovo XML locale da un export fresco di una schermata WinCC classica: collega un IOField esistente al nome esplicito di un tag HMI. Conserva gli altri oggetti, ID e dinamizzazioni; non converte logiche indirette o script. Non prova l'esistenza del tag, non importa e non compila. Prima dell'import verifica il tag con tia_hmi_inventario e usa impronta_precedente restituita da questo strumento.",
        EffectClass.LocalWrite,
        new[]
        {
            new ToolParameter("export_schermata", "string", "Export .xml fresco della schermata, relativo all'area lavoro.", true),
            new ToolParameter("campo", "string", "ObjectName esatto di un solo IOField esistente nell'export.", true),
            new ToolParameter("tag_hmi", "string", "Nome esplicito del tag HMI, senza virgolette esterne. Da verificare nell'inventario HMI.", true),
            new ToolParameter("destinazione", "string", "Nuovo file .xml relativo all'area lavoro; non sovrascrive file esistenti.", true)
        });

    public string TargetFingerprint(Project p, JsonElement a) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // The relative destination is kept because the response reports it with forward
            // slashes after the "lavoro/" prefix.
            var relDestinazione = Args.Str(a, "destinazione");
            var relAttuale = ctx.Project.Workspace.ResolveInside("lavoro", Args.Str(a, "export_schermata"));
            var absDest = ctx.Project.Workspace.ResolveInside("lavoro", relDestinazione);
            // The extension check is case-insensitive and runs on the resolved paths, before any
            // XML is read or written.
            if (!relAttuale.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                || !absDest.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Origine e destinazione devono essere file .xml nell'area lavoro.");
            // The field and tag names are passed on exactly as given. Matching the IOField and
            // writing the file happen inside Prepara.
            var esito = HmiCampoXml.Prepara(relAttuale, absDest, Args.Str(a, "campo"), Args.Str(a, "tag_hmi"));
            // The state is always "Candidato". The proposal's fingerprint is the value a later
            // import compares against, and the tag itself is not checked here.
            return Task.FromResult(ToolResult.Success(new
            {
                export_schermata = "lavoro/" + relDestinazione.Replace('\\', '/'),
                origine = esito.Originale.Nome,
                destinazione = "lavoro/" + relDestinazione.Replace('\\', '/'),
                campo = Args.Str(a, "campo"),
                tag_hmi = Args.Str(a, "tag_hmi"),
                sha256_origine = esito.Sha256Originale,
                impronta_origine = esito.Originale.Impronta,
                sha256_xml = esito.Sha256Proposta,
                impronta_proposta = esito.Proposta.Impronta,
                binding_creato = esito.BindingCreato,
                tag_precedente = esito.TagPrecedente,
                stato = "Candidato",
                comandi_hardware_impliciti = false,
                plc_modificato = false,
                compilate_hmi = false,
                nota = "XML candidato locale. Verifica che il tag esista nel pannello con tia_hmi_inventario; poi importa nella copia TIA usando impronta_precedente. Compila e salva separatamente. Nessun collegamento runtime verificato."
            }));
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException
                                   or ArgumentException or PolicyViolationException)
        { return Task.FromResult(ToolResult.Failure(e.Message)); }
    }
}

using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>Enumerazione locale e confinata per elenco e ricerca.</summary>
internal sealed partial class NavigazioneFile
{
    public List<string> Percorsi { get; } = new();
    public List<object> EsempiEsclusioni { get; } = new();
    public int CollegamentiEsclusi { get; private set; }
    public int ErroriLettura { get; private set; }
    public bool Completa => CollegamentiEsclusi == 0 && ErroriLettura == 0;

    // Un componente esistente ma interrotto, incluso un collegamento finale, è un errore da
    // escludere esplicitamente. Non viene seguito e non è trattato come assenza della cartella.
    public static void VerificaFile(ProjectWorkspace workspace, string area, string percorso)
    {
        var radice = workspace.ResolveInside(area, "");
        workspace.ResolveInside(area, Path.GetRelativePath(radice, percorso));
        if ((File.GetAttributes(percorso) & FileAttributes.ReparsePoint) != 0)
        {
            throw new PolicyViolationException("Il file è diventato un collegamento durante la scansione.");
        }
    }

    public static bool ErroreDiAccesso(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or PolicyViolationException;

    public static string Relativo(string dir, string percorso) =>
        Path.GetRelativePath(dir, percorso).Replace('\\', '/');

    public void RegistraErrore(string dir, string percorso)
    {
        ErroriLettura++;
        AggiungiEsempio(dir, percorso, "non leggibile o non confinato");
    }

    private void RegistraCollegamento(string dir, string percorso)
    {
        CollegamentiEsclusi++;
        AggiungiEsempio(dir, percorso, "collegamento non attraversato");
    }

    private void AggiungiEsempio(string dir, string percorso, string motivo)
    {
        if (EsempiEsclusioni.Count >= 20) return;
        EsempiEsclusioni.Add(new
        {
            percorso = Relativo(dir, percorso),
            motivo,
        });
    }

    public static string? Nota(bool presente, bool completa, int? prossimoOffset)
    {
        // Nota di continuità presente in ogni stato, compresa quella incompleta: una pagina
        // su una scansione parziale resta una pagina.
        var pagina = prossimoOffset is null
            ? null
            : $"Continua con offset {prossimoOffset}, mantenendo gli stessi filtri. Ogni pagina "
              + "rilegge lo stato corrente.";
        if (!completa)
        {
            return "Scansione incompleta: collegamenti esclusi o errori di lettura; totale non "
                   + "determinabile. Gli esempi di esclusione sono limitati a 20. " + pagina;
        }
        return presente ? pagina : "cartella non presente";
    }
}

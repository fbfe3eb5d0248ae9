/*
 * Validates a simulator test plan before it runs. Verifica checks the header, the memory format
 * and CPU article, how AvviaProgramma, the archive and its SHA256 depend on each other, then each
 * step, and finally refuses to mix forced cycles with real-time steps. The first broken rule
 * throws an ArgumentException and stops validation. CompatibilitaPlcsimAdvanced is consulted only
 * when a program starts from cartella_tia memory. LimitiArchivioPlcsim holds the archive limits.
 */
namespace Zalvoro.V2.Plcsim;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

public sealed class PianoPlcsim
{
    public int Formato { get; set; } = 1;
    public string Nome { get; set; } = "";
    public string ArchivioMemoria { get; set; } = "";
    public string FormatoMemoria { get; set; } = "archivio_plcsim";
    public string ArticoloCpu { get; set; } = "";
    public string Sha256Archivio { get; set; } = "";
    public bool AvviaProgramma { get; set; }
    public List<PassoPlcsim> Passi { get; set; } = new();
    /// <summary>
    /// Plan-wide time budget: zero or negative fails, and no step's TimeoutMs or DurataMs may
    /// exceed it.
    /// </summary>
    public int TimeoutMs { get; set; }
    public void Verifica()
    {
        if (Formato != 1 || string.IsNullOrWhiteSpace(Nome)) throw new ArgumentException("Piano: formato 1 e nome obbligatori.");
        if (TimeoutMs <= 0) throw new ArgumentException("Piano: timeoutMs positivo obbligatorio; nessun limite implicito di passi.");
        if (Passi == null || Passi.Count == 0) throw new ArgumentException("Piano privo di passi.");
        if (FormatoMemoria != "archivio_plcsim" && FormatoMemoria != "cartella_tia") throw new ArgumentException("FormatoMemoria: archivio_plcsim oppure cartella_tia (ZIP con SIMATIC_MC).");
        // Nessuna CPU implicita o predefinita: l'articolo esatto di 19 caratteri e obbligatorio con memoria TIA.
        if (!string.IsNullOrEmpty(ArticoloCpu) || (AvviaProgramma && FormatoMemoria == "cartella_tia"))
        {
            // Runs whenever an article is given, and also when a program starts from cartella_tia,
            // where a null or empty article fails the length test. A lower-case letter, or an
            // article of 18 characters, is refused.
            if (ArticoloCpu == null || ArticoloCpu.Length != 19 || !ArticoloCpu.StartsWith("6ES7 ", StringComparison.Ordinal) ||
                ArticoloCpu.Any(c => !((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == ' ' || c == '-')))
                throw new ArgumentException("articoloCpu: articolo Siemens esatto di 19 caratteri, ad esempio 6ES7 511-1AK02-0AB0, obbligatorio per cartella_tia. Nessun tipo CPU generico implicito.");
        }
        // Rifiuto preventivo delle famiglie note incompatibili con PLCSIM Advanced del progetto.
        if (AvviaProgramma && FormatoMemoria == "cartella_tia")
        {
            // By now the article has passed the format check above. An empty reason means
            // accepted, and any other text becomes the exception message.
            var motivo = CompatibilitaPlcsimAdvanced.MotivoRifiuto(ArticoloCpu);
            if (motivo.Length > 0) throw new ArgumentException(motivo);
        }
        // This line and the next bind the archive to AvviaProgramma both ways: starting needs an
        // archive, and an archive without starting is refused.
        if (AvviaProgramma && string.IsNullOrWhiteSpace(ArchivioMemoria)) throw new ArgumentException("AvviaProgramma richiede un archivio memoria PLCSIM identificato dal suo SHA256.");
        if (!AvviaProgramma && !string.IsNullOrEmpty(ArchivioMemoria)) throw new ArgumentException("Una memoria con programma richiede avviaProgramma=true: l'archivio potrebbe avviarsi automaticamente all'accensione.");
        // Uri.IsHexDigit accepts either letter case, so 64 upper- or lower-case hex digits pass.
        if (!string.IsNullOrEmpty(ArchivioMemoria) && (Sha256Archivio == null || Sha256Archivio.Length != 64 || !Sha256Archivio.All(Uri.IsHexDigit))) throw new ArgumentException("Archivio memoria: SHA256 di 64 cifre esadecimali obbligatorio.");
        foreach (var p in Passi)
        {
            // The match is ordinal and case-sensitive, so "Input" is rejected, as is a null step.
            if (p == null || !new[] { "input", "attesa", "asserzione", "cicli", "stop", "run" }.Contains(p.Azione)) throw new ArgumentException("Azione ammessa: input, attesa, asserzione, cicli, stop, run.");
            // Step times must lie within 0 and the plan budget inclusive: with a budget of 5000,
            // 5000 passes and 5001 fails.
            if (p.TimeoutMs < 0 || p.DurataMs < 0 || p.TimeoutMs > TimeoutMs || p.DurataMs > TimeoutMs) throw new ArgumentException("Tempi di passo non validi rispetto al budget del piano.");
            if (new[] { "cicli", "stop", "run" }.Contains(p.Azione) && !AvviaProgramma) throw new ArgumentException("cicli, stop e run richiedono un programma identificato.");
            if (p.Azione == "cicli" && (p.Cicli <= 0 || p.TimeoutMs <= 0)) throw new ArgumentException("cicli richiede numero positivo e timeoutMs positivo.");
            if (p.Azione == "input" || p.Azione == "asserzione")
            {
                // Input steps write only area I, while assertions may read I, Q or M.
                if (p.Azione == "input" && p.Area != "I") throw new ArgumentException("Si scrivono soltanto ingressi I del simulatore proprio.");
                // Each of the 1 to 65536 values must fit a byte. The long cast keeps Offset plus
                // length from overflowing int.
                if (!new[] { "I", "Q", "M" }.Contains(p.Area) || p.Offset < 0 || p.Valori == null || p.Valori.Length == 0 || p.Valori.Length > 65536 || p.Valori.Any(v => v < 0 || v > 255) || (long)p.Offset + p.Valori.Length > uint.MaxValue) throw new ArgumentException("Area I/Q/M, offset e valori byte non validi.");
            }
        }
        // L'abilitazione cicli lascia la CPU in Stop e avanza il tempo con cicli forzati: non
        // accetta quindi passi in tempo reale, che non farebbero avanzare la simulazione.
        if (Passi.Any(p => p.Azione == "cicli") && Passi.Any(p => p.Azione == "attesa" || p.Azione == "stop" || p.Azione == "run" || (p.Azione == "asserzione" && p.TimeoutMs > 0)))
            throw new ArgumentException("Il piano a cicli usa solo input, cicli e asserzioni immediate: le attese di tempo reale non fanno avanzare una CPU congelata.");
    }
}
/// <summary>
/// Holds step data only and has no checks of its own. Numeric fields default to zero, so omitted
/// times pass the timing check, and Verifica decides which fields each Azione needs.
/// </summary>
public sealed class PassoPlcsim { public string Nome { get; set; } = ""; public string Azione { get; set; } = ""; public string Area { get; set; } = "I"; public int Offset { get; set; } public int[] Valori { get; set; } = Array.Empty<int>(); public int DurataMs { get; set; } public int TimeoutMs { get; set; } public int Cicli { get; set; } }
// Unica fonte delle cifre di capacità ammesse per l'archivio compresso e le voci del report.
public static class LimitiArchivioPlcsim
{
    /// <summary>
    /// Inclusive limit: exactly this many decompressed bytes is still allowed.
    /// </summary>
    public const long MassimoByte = 2147483648L;
    public const int MassimoVoci = 100000;

    /// <summary>
    /// Negative counts fail too. For example, 2147483649 bytes or 100001 entries are refused.
    /// </summary>
    public static void Verifica(long byteTotali, int voci)
    {
        if (byteTotali < 0 || byteTotali > MassimoByte || voci < 0 || voci > MassimoVoci)
            throw new ArgumentException("Archivio memoria oltre il limite dichiarato: 2 GiB decompressi, 100000 voci.");
    }
}

// Rifiuto preventivo delle famiglie CPU note incompatibili con PLCSIM Advanced.
public static class CompatibilitaPlcsimAdvanced
{
    // Rifiuta preventivamente le famiglie CPU note incompatibili con PLCSIM Advanced,
    // così evita round-trip inutili.
    public static string MotivoRifiuto(string? articolo)
    {
        // Spaces are stripped and letters upper-cased, so a lower-case or spaced article matches
        // the same prefixes. Null becomes empty and falls through to the last refusal.
        var a = (articolo ?? "").Replace(" ", "").ToUpperInvariant();
        if (a.StartsWith("6ES72", StringComparison.Ordinal))
            return "La CPU S7-1200 non è supportata dal banco PLCSIM Advanced V7 Upd1. Verificare un percorso S7-PLCSIM standard compatibile con TIA e firmware; non cambiare CPU della commessa e non modificare utenti o protezioni per aggirare questa incompatibilità.";
        if (a.StartsWith("6ES73", StringComparison.Ordinal) || a.StartsWith("6ES74", StringComparison.Ordinal))
            return "Questa famiglia CPU non è supportata dal banco PLCSIM Advanced. Verificare il simulatore adatto senza convertire la commessa.";
        // Only these two prefixes return an empty string. Any other article, including an empty
        // one, gets the final refusal.
        if (a.StartsWith("6ES751", StringComparison.Ordinal) || a.StartsWith("6ES767", StringComparison.Ordinal))
            return ""; // S7-1500 e S7-1500(T): famiglie ammesse al simulatore proprio verificato
        return "Articolo CPU non riconosciuto per il banco PLCSIM Advanced: verificare famiglia, firmware e supporto SDK prima dell'export. Nessuna compatibilità presunta.";
    }
}

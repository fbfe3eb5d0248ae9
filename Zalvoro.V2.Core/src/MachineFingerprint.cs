using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Core;

/// <summary>
/// L'IMPRONTA di una macchina: oltre al codice porta da dove l'ha letto e da quale fonte,
/// e se la lettura del seriale è fallita.
/// </summary>
public sealed record Impronta(
    string Codice,
    string Da,
    string Fonte = Impronta.SchedaMadre,
    bool LetturaFallita = false)
{
    public const string SchedaMadre = "scheda madre";
    public const string Windows = "Windows";
    public const string Raspberry = "Raspberry";
    public const string Linux = "Linux";

    /// <summary>
    /// Il codice NON si è potuto ricavare.
    /// </summary>
    public bool Ignota => Codice.Length == 0;
    public bool DaWindows => !Ignota && Fonte == Windows;
    public bool DaLinux => !Ignota && Fonte == Linux;

    /// <summary>Da dove viene il codice, detto a parole.</summary>
    public string FonteDetta =>
        Ignota
            ? ""
            : Fonte switch
            {
                Windows => "dall'identificativo di Windows",
                Linux => "dall'identificativo di installazione di Linux",
                Raspberry => "dal numero di serie del Raspberry",
                _ => "dalla scheda madre",
            };

    /// <summary>L'avvertenza per i codici che vengono da un identificativo di installazione.</summary>
    public string Nota =>
        DaWindows ? ImprontaMacchina.NotaWindows
        : DaLinux ? ImprontaMacchina.NotaLinux
        : "";
}

/// <summary>
/// L'IMPRONTA della macchina a cui è legata una licenza.
///
/// Cambia reinstallando il sistema, perciò è un QUASI-univoco: il cambio della macchina
/// è una disattivazione-e-riattivazione regolata sul portale. Usa il seriale della
/// scheda madre, oppure il seriale del Raspberry quando gira sul Raspberry.
/// </summary>
public static class ImprontaMacchina
{
    private const string Sale = "zalvoro-impronta-v1";
    private const string SaleWindows = "zalvoro-impronta-windows-v1";
    public const string NotaWindows =
        "Questo codice macchina viene dall'identificativo di installazione di Windows, perché la scheda madre di questo PC non dà un numero di serie. Se reinstalli Windows il codice cambia: dal portale annulla l'attivazione sul codice vecchio e attiva il codice nuovo; ogni annullamento conta fra i 3 spostamenti ammessi in dodici mesi, e oltre ci scrivi. Un disco clonato — una macchina virtuale copiata, o un'immagine di Windows installata su più PC — porta con sé lo stesso codice: per il codice sono la stessa macchina.";
    private const string SaleRaspberry = "zalvoro-impronta-raspberry-v1";
    // Un'installazione Linux non ha né il numero di serie del Raspberry né quello della
    // scheda madre, così il seriale vuoto diventava una forma da riparare anche dove il
    // sistema aveva un identificativo stabile. Stessa forma del MachineGuid di Windows:
    // stabile attraverso gli aggiornamenti, nuovo solo dopo una reinstallazione, dove lo
    // stesso annullamento si fa dal portale.
    private const string SaleLinux = "zalvoro-impronta-linux-machine-id-v1";
    public const string NotaLinux =
        "Questo codice macchina viene dall'identificativo di installazione di Linux (/etc/machine-id), perché questa macchina non dà né il numero di serie di un Raspberry né quello della scheda madre. Se reinstalli il sistema il codice cambia: dal portale annulla l'attivazione sul codice vecchio e attiva il codice nuovo; ogni annullamento conta fra i 3 spostamenti ammessi in dodici mesi, e oltre ci scrivi. Un'immagine clonata — una scheda SD o un disco copiato, una macchina virtuale copiata — porta con sé lo stesso codice, a meno che chi la prepara non svuoti /etc/machine-id: per il codice sono la stessa macchina. Un'immagine con /etc in sola lettura o con la radice in un overlay volatile deve avere l'identificativo scritto prima di essere chiusa: altrimenti cambia a ogni avvio, e Quaravia non lo usa.";
    public const int Lunghezza = 24;

    /// <summary>L'impronta da un seriale Raspberry: anche quello può essere un segnaposto senza valore.</summary>
    public static Impronta DaRaspberry(string? seriale, string da = "seriale del Raspberry")
    {
        var parziale = (seriale ?? "").Trim().Trim('\0').Trim().ToLowerInvariant();
        // Il seriale Raspberry è esadecimale: un valore non esadecimale non è un numero di macchina.
        var nella = parziale.TrimStart('0');
        if (parziale.Length == 0 || !parziale.All(Uri.IsHexDigit) || nella.Length < 4 || Segnaposto(nella))
            return new Impronta("", $"{da} non leggibile ({(parziale.Length == 0 ? "vuoto" : parziale)})", Impronta.Raspberry);
        return new Impronta(Codice(SaleRaspberry, nella), da, Impronta.Raspberry);
    }

    /// <summary>
    /// L'impronta dall'identificativo di installazione di Linux (/etc/machine-id):
    /// stabile attraverso gli aggiornamenti, nuova solo dopo una reinstallazione.
    /// </summary>
    public static Impronta DaLinux(string? identificativo, string da = "identificativo di installazione di Linux (/etc/machine-id)")
    {
        var parziale = (identificativo ?? "").Trim().ToLowerInvariant();
        if (parziale.Length != 32 || !parziale.All(Uri.IsHexDigit) || parziale.All(c => c == '0'))
            return new Impronta("", $"{da} non leggibile ({(parziale.Length == 0 ? "vuoto" : parziale)})", Impronta.Linux);
        return new Impronta(Codice(SaleLinux, parziale), da, Impronta.Linux);
    }

    /// <summary>L'impronta dal seriale della scheda madre, o Ignota se il seriale non è leggibile.</summary>
    public static Impronta Da(string? serialeSchedaMadre, string da = "scheda madre")
    {
        var parziale = (serialeSchedaMadre ?? "").Trim();
        if (parziale.Length < 4 || Segnaposto(parziale))
            return new Impronta("", $"{da} non leggibile ({(parziale.Length == 0 ? "vuoto" : parziale)})");
        return new Impronta(Codice(Sale, parziale), da);
    }

    /// <summary>
    /// L'impronta dall'identificativo di installazione di Windows (MachineGuid):
    /// nato il giorno dell'installazione e stabile attraverso gli aggiornamenti di Windows,
    /// è il punto d'aggancio di una macchina senza seriale leggibile.
    /// </summary>
    public static Impronta DaWindows(string? identificativo, string da = "identificativo di Windows (MachineGuid)")
    {
        var parziale = (identificativo ?? "").Trim();
        if (!Guid.TryParse(parziale, out var idMacchina) || idMacchina == Guid.Empty)
            return new Impronta("", $"{da} non leggibile ({(parziale.Length == 0 ? "vuoto" : parziale)})", Impronta.Windows);
        return new Impronta(Codice(SaleWindows, idMacchina.ToString("D")), da, Impronta.Windows);
    }

    /// <summary>
    /// Sceglie l'impronta: il seriale della scheda madre se leggibile; se la lettura del
    /// seriale è fallita, un'impronta Ignota che lo dichiara; altrimenti il MachineGuid di
    /// Windows, e se manca anche quello un'impronta Ignota con entrambi i motivi.
    /// </summary>
    public static Impronta Scegli(string? seriale, string daSeriale, Func<string?> leggiWindows,
        // Una lettura FALLITA torna Ignota invece di ripiegare sul MachineGuid: altrimenti
        // la stessa macchina avrebbe due impronte diverse.
        bool letturaFallita = false)
    {
        var scheda = Da(seriale, daSeriale);
        if (!scheda.Ignota) return scheda;
        if (letturaFallita)
            return new Impronta("", $"{daSeriale}: la lettura del seriale non è riuscita, e questo non dice che il seriale manchi",
                Impronta.SchedaMadre, true);
        string? letto;
        try { letto = leggiWindows(); } catch (Exception) { letto = null; }
        var windows = DaWindows(letto);
        if (!windows.Ignota) return windows;
        return new Impronta("", $"{scheda.Da}; {windows.Da}");
    }

    // Frasi e valori esatti che i produttori scrivono al posto del seriale.
    private static readonly string[] Frasi = ["to be filled", "o.e.m", "default string", "not specified", "not available", "system serial", "chassis serial", "base board serial", "invalid"];
    private static readonly string[] Esatti = ["none", "null", "unknown", "oem", "na", "n/a", "x", "xxxxxxxx", "123456789", "0123456789", "1234567890", "12345678"];

    private static string Codice(string sale, string valore)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{sale}|{valore.ToUpperInvariant()}"));
        var corpo = Base32(hash)[..Lunghezza];
        return string.Join("-", Enumerable.Range(0, 6).Select(i => corpo.Substring(i * 4, 4)));
    }

    /// <summary>Seriali che produttori e rivenditori scrivono quando non sanno cosa scrivere.</summary>
    private static bool Segnaposto(string s)
    {
        foreach (var f in Frasi)
            if (s.Contains(f, StringComparison.OrdinalIgnoreCase)) return true;
        // "0000", "FFFF": un solo carattere ripetuto non è un numero di macchina.
        var nudo = s.Replace("-", "").Replace(" ", "").Trim();
        foreach (var e in Esatti)
            if (string.Equals(nudo, e, StringComparison.OrdinalIgnoreCase)) return true;
        return nudo.Length > 0 && nudo.All(c => c == nudo[0]);
    }

    /// <summary>Solo lettere e numeri, maiuscoli: il codice si copia a mano.</summary>
    public static string Normalizza(string? codice) =>
        new((codice ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// True se i due codici sono la STESSA macchina. Mai per uguaglianza di stringa: "4N9K-ZX2H"
    /// e "4n9k zx2h" sono la stessa macchina scritta diversamente da chi la trascriveva.
    /// </summary>
    public static bool Stessa(string? a, string? b)
    {
        var an = Normalizza(a);
        return an.Length > 0 && an == Normalizza(b);
    }

    /// <summary>
    /// True se il codice, normalizzato, ha la lunghezza giusta ed è fatto solo di caratteri
    /// dell'alfabeto del prodotto.
    /// </summary>
    public static bool CodiceValido(string? codice)
    {
        var n = Normalizza(codice);
        return n.Length == Lunghezza && n.All(c => Alfabeto.Contains(c));
    }

    // Lettere e cifre senza I, L, O, U, 0 e 1: niente da confondere quando si trascrive a mano.
    private const string Alfabeto = "ABCDEFGHJKMNPQRSTVWXYZ23456789";

    private static string Base32(byte[] b)
    {
        var sb = new StringBuilder();
        foreach (var x in b)
            sb.Append(Alfabeto[x % Alfabeto.Length]);
        return sb.ToString();
    }
}

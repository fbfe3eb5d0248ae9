/*
 * Signs and checks update manifests with ECDSA P-256 over the SHA-256 of a canonical text built
 * from the fields, not over the JSON bytes. Difetto decides what may be signed. Firma produces the
 * base64 signature. Controlla rebuilds the canonical text from the parsed fields and verifies the
 * signature against it, and Valida is its boolean form. FirmaFile ties these together for a file:
 * it parses the file, refuses a private key whose public half differs from the verifying key,
 * signs, verifies in memory, rewrites the signature field, rereads the file, and writes the
 * original bytes back if the reread fails. VerificaFile runs the same check without writing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>
/// Plain result record whose Ora and Licenza default to empty strings; the properties restate the
/// positional parameters with init, so copies made with with can change them.
/// </summary>
public sealed record EsitoOraDelPortale(bool Fatta, string Motivo, string Ora = "", string Licenza = "") {
    public bool Fatta { get; init; } = Fatta;
    public string Motivo { get; init; } = Motivo;
    public string Ora { get; init; } = Ora;
    public string Licenza { get; init; } = Licenza;
}

/// <summary>Esito di un giro di firma di un manifesto: scritto e verificato di nuovo, o no.</summary>
public sealed record EsitoFirmaAggiornamento(bool Ok, string Motivo) {
    public bool Ok { get; init; } = Ok;
    public string Motivo { get; init; } = Motivo;
}

/// <summary>
/// Gli aggiornamenti sanno chi li ha scritti.
///
/// Il campo «firma» del manifesto è una ECDSA P-256 sull'impronta
/// SHA-256 DEL TESTO CANONICO, non del JSON come sta sul disco: il
/// canonico è un pezzo di testo scritto a mano, così non dipende da come
/// il file è impaginato. La prima riga è un segno che il testo firmato è
/// quello e non un altro.
/// </summary>
public static class FirmaAggiornamento {
    /// <summary>
    /// L'intestazione del testo firmato: cambiarla vuol dire cambiare
    /// anche questo valore, e una firma fatta su un'intestazione non
    /// torna su un'altra. Non è un segreto: sta nel codice.
    /// </summary>
    public const string Intestazione = "zalvoro-aggiornamento-v1";

    public const string VariabileChiave = "ZALVORO_CHIAVE_AGGIORNAMENTI_FILE";
    /// <summary>
    /// Fixed prefix of every failed VerificaFile message; the specific reason from Controlla is
    /// appended after it in parentheses.
    /// </summary>
    public const string SenzaFirmaValida = "Manifesto senza firma valida: non è verificabile.";

    /// <summary>
    /// Il testo di cui si fa l'impronta perché la firma valga: versione,
    /// impronta del pacchetto, taglia e indirizzo, una riga ciascuno dopo
    /// l'intestazione. L'impronta è minuscola perché quella è la forma in
    /// cui il manifesto la porta: chi firma e chi verifica devono vedere
    /// la stessa, una cifra maiuscola non sarebbe la stessa impronta.
    /// </summary>
    public static string TestoCanonico(Manifesto m) =>
        string.Join('\n',
            Intestazione,
            m.Versione ?? "",
            (m.Sha256 ?? "").ToLowerInvariant(),
            m.Byte.ToString(CultureInfo.InvariantCulture),
            m.Url ?? "");

    /// <summary>
    /// Un campo con dentro un a capo romperebbe il testo firmato in
    /// maniera ambigua: si firmerebbe una cosa e se ne verificherebbe
    /// un'altra. Si rifiuta prima della firma e prima del controllo.
    /// </summary>
    private static bool Canonizzabile(Manifesto m) =>
        !new[] { m.Versione, m.Sha256, m.Url }.Any(c =>
            c == null || c.Any(char.IsControl));

    /// <summary>
    /// null se il manifesto si può firmare: versione valida, impronta di 64
    /// cifre esadecimali, peso dichiarato e indirizzo HTTPS; altrimenti il difetto.
    /// </summary>
    public static string? Difetto(Manifesto m) {
        // The checks run in this order so later ones can rely on earlier ones: once Canonizzabile
        // passes, Sha256 and Url are known to be non-null, so the Length and StartsWith calls
        // below never meet null.
        if (m == null || string.IsNullOrWhiteSpace(m.Versione))
            return "il manifesto non si legge o non dichiara una versione";
        if (!Canonizzabile(m))
            return "versione, sha256 o url contengono caratteri di controllo";
        if (!Aggiornamenti.VersioneValida(m.Versione))
            return $"la versione «{m.Versione}» non è valida";
        // A 64-character digest in upper or mixed case passes, because Uri.IsHexDigit accepts both
        // cases; TestoCanonico lowercases it afterwards, so signer and verifier hash the same
        // text.
        if (m.Sha256.Length != 64 || !m.Sha256.All(Uri.IsHexDigit))
            return "sha256 non è un'impronta di 64 cifre esadecimali";
        // Zero or a negative size is refused; a positive Byte goes into the canonical text in
        // invariant culture, so 1048576 is always those seven digits whatever the machine's
        // locale.
        if (m.Byte <= 0)
            return "byte non dichiara il peso dell'installer";
        if (!m.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "url non è un indirizzo HTTPS";
        return null;
    }

    /// <summary>Firma il manifesto con la chiave privata: è il campo «firma» da copiare nei manifesti.</summary>
    public static string Firma(Manifesto m, string chiavePrivataPem) {
        // A signature is only produced for a manifest that passes every check in Difetto, and the
        // reason for a refusal becomes part of the ArgumentException message.
        if (Difetto(m) is { } difetto)
            throw new ArgumentException($"Il manifesto non si può firmare: {difetto}.");
        using var ec = ECDsa.Create();
        ec.ImportFromPem(LicenzaFirmata.Pem(chiavePrivataPem));
        // Any other key size is refused even if the key imported. For a 256-bit key the
        // fixed-field format gives r and s as two 32-byte halves, 64 bytes in all, which is the
        // length Controlla requires.
        if (ec.KeySize != 256) throw new CryptographicException("La chiave non è ECDSA P-256.");
        // SignData hashes the UTF-8 bytes of the canonical text with SHA-256. The signature format
        // must match the one VerifyData uses in Controlla, or correct signatures would fail to
        // verify.
        var firma = ec.SignData(Encoding.UTF8.GetBytes(TestoCanonico(m)), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Convert.ToBase64String(firma);
    }

    /// <summary>
    /// null se la firma del manifesto torna, con la chiave pubblica data,
    /// sul testo canonico rifatto dai suoi campi; altrimenti il motivo.
    /// Si verifica su quello, non sul JSON così com'è arrivato.
    /// </summary>
    public static string? Controlla(Manifesto m, string chiavePubblicaPem) {
        // Unlike Difetto, this does not check the version, digest format, size or scheme; it only
        // asks whether the signature matches the fields as they stand.
        if (m == null) return "il manifesto non si legge";
        if (string.IsNullOrWhiteSpace(m.Firma)) return "il campo «firma» manca";
        if (!Canonizzabile(m)) return "versione, sha256 o url contengono caratteri di controllo";
        byte[] firma;
        // Whitespace around the stored signature is tolerated; any other non-base64 content ends
        // the check with a reason instead of an exception.
        try { firma = Convert.FromBase64String(m.Firma.Trim()); }
        catch (FormatException) { return "il campo «firma» non è base64"; }
        // Length is checked before any key work, so a signature of any other length, such as a
        // DER-encoded or truncated one, is rejected here with its own reason.
        if (firma.Length != 64) return "il campo «firma» non è una firma ECDSA P-256";
        try {
            using var ec = ECDsa.Create();
            ec.ImportFromPem(chiavePubblicaPem);
            var valida = ec.VerifyData(Encoding.UTF8.GetBytes(TestoCanonico(m)), firma, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return valida ? null : "la firma non torna: il manifesto non è stato firmato con la chiave di Zalvoro, oppure è stato modificato dopo";
        } catch (Exception ex) when (ex is CryptographicException or ArgumentException) {
            // Import and verification failures of these two kinds become a reason string, so
            // callers always get null or a reason instead of such an exception; the message of the
            // innermost exception is kept.
            return "la firma non si è potuta controllare: " + ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// True exactly when Controlla finds no reason.
    /// </summary>
    public static bool Valida(Manifesto m, string chiavePubblicaPem)
        => Controlla(m, chiavePubblicaPem) == null;

    // ——— Impronta delle chiavi ———

    /// <summary>Le prime 32 cifre esadecimali del sha256 della chiave pubblica in DER.</summary>
    private static string Impronta(ECDsa ec)
        => Convert.ToHexString(SHA256.HashData(ec.ExportSubjectPublicKeyInfo())).ToLowerInvariant()[..32];

    // ——— Firmare e controllare un file di manifesto ———
    //
    // Prima di firmare si controlla che la chiave privata sia la gemella
    // della pubblica con cui i programmi verificano: una privata che nessuna
    // copia di Zalvoro riconosce produrrebbe un manifesto rifiutato da tutti.
    // La firma si rifiuta prima di scriverla, con le due impronte, e il file
    // non si tocca. Senza una pubblica indicata vale quella qui sotto.

    private static readonly string ChiavePubblicaPredefinita =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEu+ZRSAYesm1L5+qf64ubDu6TWO4E\n" +
        "Dzl7ASTBHjFgdax8V2B3bb/gsXY4orMeWk7mFTRL+izuc5vJ1eKtO07H0Q==\n" +
        "-----END PUBLIC KEY-----";

    private static readonly JsonSerializerOptions Scrittura = new() {
        WriteIndented = true,
        NewLine = "\n",
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Scrive nel campo «firma» del manifesto quella che la chiave privata
    /// scelta ci mette, e rilegge e ricontrolla quello che è rimasto sul
    /// disco: il file è la prova, non quello che si era intenzionati a
    /// scriverci dentro. Il campo firma è l'unico pezzo che si tocca — il
    /// resto sta tale e quale. Se quello che è rimasto non torna, il file
    /// si rimette com'era e il giro non riesce.
    /// </summary>
    public static EsitoFirmaAggiornamento FirmaFile(
        string percorso, string chiavePrivataPem, string? chiavePubblicaPem = null) {
        // With no public key given, the built-in one is used for the twin-key check and for both
        // verifications below.
        var pubblica = chiavePubblicaPem ?? ChiavePubblicaPredefinita;
        byte[] contenuto;
        JsonObject nodo;
        Manifesto m;
        try {
            // The original bytes are kept so they can be written back if anything after the write
            // fails.
            contenuto = File.ReadAllBytes(percorso);
            var testo = Testo(contenuto);
            // The text is parsed twice: as a JsonObject, so every field other than the signature
            // is written back as parsed, and through Aggiornamenti.Leggi into a Manifesto for the
            // signing checks.
            nodo = JsonNode.Parse(testo) as JsonObject
                ?? throw new JsonException("il manifesto non è un oggetto JSON");
            m = Aggiornamenti.Leggi(testo);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            return new EsitoFirmaAggiornamento(false, $"Il manifesto «{percorso}» non si legge: {ex.Message}");
        }
        // A manifest that Difetto rejects is reported before any key is loaded, and the file is
        // left untouched.
        if (Difetto(m) is { } difetto)
            return new EsitoFirmaAggiornamento(false, $"Il manifesto «{percorso}» non si può firmare: {difetto}. Il file non è stato modificato.");

        string firma;
        try {
            using var privata = ECDsa.Create();
            using var pubblicaEc = ECDsa.Create();
            privata.ImportFromPem(LicenzaFirmata.Pem(chiavePrivataPem));
            pubblicaEc.ImportFromPem(pubblica);
            // Una privata che non è la gemella della pubblica firma senza
            // errore, ma la firma non torna su nessun controllo: il diniego
            // viene prima di scrivere, con le due impronte davanti.
            if (Impronta(privata) != Impronta(pubblicaEc))
                return new EsitoFirmaAggiornamento(false,
                    $"La chiave privata indicata non è la gemella della chiave pubblica con cui i programmi verificano " +
                    $"gli aggiornamenti (impronta della sua pubblica {Impronta(privata)}, attesa {Impronta(pubblicaEc)}). " +
                    $"Un manifesto firmato così verrebbe rifiutato da ogni Zalvoro installato. Il file non è stato modificato.");
            // Firma imports the private key again and repeats the Difetto and key-size checks; an
            // ArgumentException or CryptographicException from it lands in the catch below, before
            // anything is written.
            firma = Firma(m, chiavePrivataPem);
        } catch (Exception ex) when (ex is CryptographicException or ArgumentException) {
            return new EsitoFirmaAggiornamento(false, "La chiave privata non si è potuta usare: deve essere una chiave privata ECDSA P-256 in formato PEM (" + ex.GetBaseException().Message + "). Il file non è stato modificato.");
        }
        // The new signature is verified in memory against the chosen public key before the disk is
        // touched; m with { Firma = firma } makes a copy and leaves m itself unchanged.
        var ricontrollo = Controlla(m with { Firma = firma }, pubblica);
        if (ricontrollo != null)
            return new EsitoFirmaAggiornamento(false, $"La firma appena calcolata non si verifica ({ricontrollo}). Il file non è stato modificato.");
        // An existing key spelled in another case, for example Firma or FIRMA, is reused, so the
        // object never ends up with two signature fields; if there is none, a new lowercase firma
        // field is added.
        var chiaveFirma = nodo.Select(c => c.Key).FirstOrDefault(c => string.Equals(c, "firma", StringComparison.OrdinalIgnoreCase)) ?? "firma";
        nodo[chiaveFirma] = firma;
        // Senza BOM, con l'a capo finale.
        var nuovo = new UTF8Encoding(false).GetBytes(nodo.ToJsonString(Scrittura) + "\n");
        try {
            // After writing, the file is read back from disk and what actually landed there is
            // verified, through the same Leggi and Controlla path that VerificaFile uses.
            File.WriteAllBytes(percorso, nuovo);
            var riletto = Controlla(Aggiornamenti.Leggi(Testo(File.ReadAllBytes(percorso))), pubblica);
            if (riletto != null) {
                // If the reread fails to verify, the original bytes are written back, including
                // any BOM and the original formatting.
                File.WriteAllBytes(percorso, contenuto);
                return new EsitoFirmaAggiornamento(false, $"Il manifesto riletto dopo la firma non si verifica ({riletto}). Il file è stato rimesso com'era.");
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            // A restore is tried after any failure of the write or the reread; if the restore
            // itself fails, its error is dropped and only the first failure is reported.
            try { File.WriteAllBytes(percorso, contenuto); } catch (Exception) { }
            return new EsitoFirmaAggiornamento(false, $"Il manifesto «{percorso}» non si è potuto scrivere e rileggere: {ex.Message}");
        }
        return new EsitoFirmaAggiornamento(true,
            $"Firmato e verificato: versione {m.Versione}, sha256 {m.Sha256.ToLowerInvariant()}, {m.Byte} byte, {m.Url}");
    }

    /// <summary>Il manifesto del file controlla su quella firma e non su un'altra: la stessa verifica del programma.</summary>
    public static EsitoFirmaAggiornamento VerificaFile(string percorso, string? chiavePubblicaPem = null) {
        Manifesto m;
        // Reading goes through Testo, so a leading BOM does not stop the parse.
        try { m = Aggiornamenti.Leggi(Testo(File.ReadAllBytes(percorso))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            return new EsitoFirmaAggiornamento(false, $"Il manifesto «{percorso}» non si legge: {ex.Message}");
        }
        // Ok only when Controlla finds no reason; Difetto's checks on version, digest format, size
        // and HTTPS are not applied here.
        var difetto = Controlla(m, chiavePubblicaPem ?? ChiavePubblicaPredefinita);
        return difetto == null
            ? new EsitoFirmaAggiornamento(true, $"Firma valida: versione {m.Versione}, sha256 {m.Sha256.ToLowerInvariant()}, {m.Byte} byte, {m.Url}")
            : new EsitoFirmaAggiornamento(false, SenzaFirmaValida + " (" + difetto + ")");
    }

    /// <summary>Il testo senza l'eventuale bom: un manifesto che ne porta uno non si legge.</summary>
    private static string Testo(byte[] contenuto) => new UTF8Encoding(false).GetString(contenuto).TrimStart('\uFEFF');
}

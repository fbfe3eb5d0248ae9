using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>
/// Un file accettato nella chat della commessa: <see cref="Percorso"/> è assoluto; <see cref="Nome"/> è quello che resta dopo la pulizia.
/// </summary>
public sealed record AllegatoDiChat(string Nome, string Percorso, long Byte, bool Immagine);

/// <summary>
/// Gli allegati della chat della commessa: li salva dentro la cartella della commessa, uno spazio per conversazione.
/// </summary>
public sealed class AllegatiDiChat
{
    /// <summary>
    /// Il peso massimo di un allegato: 25 MB.
    /// </summary>
    public const long MassimoByte = 25L * 1024 * 1024;

    // Riconosciute dall'estensione: sono le forme in cui un'immagine arriva quando viene incollata o trascinata nella chat.
    private static readonly string[] Immagini = [".png", ".jpg", ".jpeg", ".gif", ".webp"];

    /// <summary>
    /// Dove stanno gli allegati di quella conversazione: sotto <c>allegati/</c> della commessa.
    /// </summary>
    public static string Cartella(Project p, string conversazioneId) => Path.Combine(p.Workspace.WorkPath, "allegati", Pulisci(conversazioneId));

    public static bool SembraImmagine(string nome) => Immagini.Contains(Path.GetExtension(nome).ToLowerInvariant());

    /// <summary>
    /// Salva un file incollato o trascinato nella chat. Il nome è ripulito (restano lettere, cifre, spazi, '-', '.' e '_') e reso libero; una copia oltre il limite viene cancellata e rifiutata.
    /// </summary>
    public AllegatoDiChat Salva(Project p, string conversazioneId, string nomeProposto, Stream contenuto)
    {
        var cartella = Cartella(p, conversazioneId);
        Directory.CreateDirectory(cartella);
        var nome = Libero(cartella, Pulisci(Path.GetFileName(nomeProposto)));
        var percorso = Path.Combine(cartella, nome);
        using (var file = File.Create(percorso)) contenuto.CopyTo(file);
        var byteSalvati = new FileInfo(percorso).Length;
        if (byteSalvati > MassimoByte)
        {
            File.Delete(percorso);
            throw new InvalidOperationException($"«{nome}» pesa {byteSalvati / 1024 / 1024} MB: il limite per un allegato è {MassimoByte / 1024 / 1024} MB. Se serve tutto, importalo come documento della commessa.");
        }
        return new AllegatoDiChat(nome, percorso, byteSalvati, SembraImmagine(nome));
    }

    /// <summary>
    /// Riprende un allegato da un percorso relativo, verificando che stia sotto la cartella della conversazione.
    /// </summary>
    public AllegatoDiChat Risolvi(Project p, string conversazioneId, string relativo)
    {
        var cartella = Path.GetFullPath(Cartella(p, conversazioneId));
        var percorso = Path.GetFullPath(Path.Combine(cartella, relativo.Replace('\\', '/')));
        if (!percorso.StartsWith(cartella + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new PolicyViolationException("Un allegato può stare soltanto nella cartella degli allegati di questa conversazione.");
        if (!File.Exists(percorso)) throw new InvalidOperationException($"L'allegato «{relativo}» non c'è più.");
        var nome = Path.GetFileName(percorso);
        return new AllegatoDiChat(nome, percorso, new FileInfo(percorso).Length, SembraImmagine(nome));
    }

    private static string Pulisci(string nome)
    {
        var ok = new string(nome.Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_' ? c : '-').ToArray()).Trim();
        while (ok.Contains("..")) ok = ok.Replace("..", ".", StringComparison.Ordinal);
        if (ok.Length > 80) ok = ok[^80..];
        var pulito = ok.Trim('.', '-', ' ');
        return pulito.Length == 0 ? "allegato" : pulito;
    }

    private static string Libero(string cartella, string nome)
    {
        if (!File.Exists(Path.Combine(cartella, nome))) return nome;
        var solo = Path.GetFileNameWithoutExtension(nome);
        var estensione = Path.GetExtension(nome);
        for (var i = 2; i < 1000; i++)
        {
            var prova = $"{solo}-{i}{estensione}";
            if (!File.Exists(Path.Combine(cartella, prova))) return prova;
        }
        throw new InvalidOperationException($"Troppi allegati con il nome «{nome}».");
    }
}

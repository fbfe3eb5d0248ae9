using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Le password degli accessi all'area personale, per mezzo di PBKDF2: si tiene sul server solo un'impronta lenta della
/// password, con il sale e il numero di cicli, così una copia rubata del database non basta a leggerci le password.
/// Niente pacchetti aggiuntivi: è quello che c'è nella libreria standard di .NET. Il formato della stringa che si salva è
/// "pbkdf2-sha256$iterazioni$sale$impronta": in questo modo un cambio dei cicli non rompe i conti fatti prima.
/// </summary>
public static class Password
{
    /// <summary>I cicli di PBKDF2 per le impronte nuove.</summary>
    public const int Iterazioni = 210_000;
    private const int ByteSale = 16, ByteImpronta = 32;
    private const string Algoritmo = "pbkdf2-sha256";

    /// <summary>Un'impronta per una password, con un sale nuovo a ogni volta.</summary>
    public static string Impronta(string password)
    {
        var sale = RandomNumberGenerator.GetBytes(ByteSale);
        var impronta = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), sale, Iterazioni,
            HashAlgorithmName.SHA256, ByteImpronta);
        return $"{Algoritmo}${Iterazioni}${Convert.ToBase64String(sale)}${Convert.ToBase64String(impronta)}";
    }

    /// <summary>Se una password corrisponde all'impronta salvata (impronta vuota o illeggibile: no).</summary>
    public static bool Verifica(string password, string impronta)
    {
        if (string.IsNullOrWhiteSpace(impronta)) return false;
        var parti = impronta.Split('$');
        if (parti.Length != 4 || parti[0] != Algoritmo || !int.TryParse(parti[1], out var iterazioni) || iterazioni < 1000)
            return false;
        byte[] sale, attesa;
        try { sale = Convert.FromBase64String(parti[2]); attesa = Convert.FromBase64String(parti[3]); }
        catch (FormatException) { return false; }
        var calcolata = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), sale, iterazioni,
            HashAlgorithmName.SHA256, attesa.Length);
        return CryptographicOperations.FixedTimeEquals(calcolata, attesa);
    }

    /// <summary>
    /// Il motivo per cui il server non accetta una password (almeno dodici caratteri, maiuscole, minuscole, una cifra,
    /// niente parte iniziale dell'email), o null se va bene.
    /// </summary>
    public static string? Controlla(string? password, string? email = null)
    {
        var p = password ?? "";
        if (p.Length < 12) return "La password deve avere almeno 12 caratteri.";
        if (!p.Any(char.IsUpper)) return "La password deve contenere almeno una lettera maiuscola.";
        if (!p.Any(char.IsLower)) return "La password deve contenere almeno una lettera minuscola.";
        if (!p.Any(char.IsDigit)) return "La password deve contenere almeno una cifra.";
        if (!string.IsNullOrWhiteSpace(email) && email!.Split('@')[0] is { Length: >= 3 } parte
            && p.Contains(parte, StringComparison.OrdinalIgnoreCase))
            return "La password non può contenere la tua email.";
        return null;
    }
}

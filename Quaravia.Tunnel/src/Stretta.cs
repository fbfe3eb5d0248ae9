using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Quaravia.Tunnel;

/// <summary>
/// La stretta di mano fra il tecnico e la postazione, sopra il ponte che non deve poter leggere:
/// ciascuno manda una chiave ECDH P-256 di una volta sola; dal segreto comune HKDF-SHA256 ricava
/// le due chiavi AES-GCM del <see cref="CanaleCifrato"/> e il codice di verifica che entrambi
/// mostrano. Se qualcuno si mette in mezzo, i due codici non sono uguali.
/// </summary>
/// <remarks>
/// Un saluto e' fatto cosi': versione (1 byte), ruolo (1 byte), 32 byte casuali, la chiave pubblica
/// (SubjectPublicKeyInfo). Il tecnico saluta per primo, la postazione risponde.
/// </remarks>
public static class Stretta
{
    public sealed record Esito(CanaleCifrato Canale, string CodiceVerifica, byte[] Trascritto);

    private const byte Versione = 1;
    private const byte RuoloTecnico = 1;
    private const byte RuoloPostazione = 2;
    private const int Casuali = 32;
    private const int SalutoMassimo = 512;

    private static readonly byte[] EtichettaTrascritto = Encoding.ASCII.GetBytes("quaravia-assistenza/1 stretta di mano");
    private static readonly byte[] EtichettaChiavi = Encoding.ASCII.GetBytes("quaravia-assistenza/1 chiavi del canale");
    private static readonly byte[] EtichettaCodice = Encoding.ASCII.GetBytes("quaravia-assistenza/1 codice di verifica");

    /// <summary>Il lato del tecnico: saluta, aspetta il saluto della postazione.</summary>
    public static async Task<Esito> ComeTecnicoAsync(ITrasporto t, CancellationToken ct)
    {
        using var mia = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var saluto = Saluto(RuoloTecnico, mia);
        await t.InviaAsync(saluto, ct);
        var risposta = await t.RiceviAsync(ct) ?? throw new ProtocolloViolatoException(
            "la postazione ha chiuso durante la stretta di mano" + Perche(t));
        return Concludi(mia, saluto, risposta, RuoloPostazione, tecnico: true, t);
    }

    /// <summary>Il lato della postazione: aspetta il saluto del tecnico, risponde.</summary>
    public static async Task<Esito> ComePostazioneAsync(ITrasporto t, CancellationToken ct)
    {
        var arrivato = await t.RiceviAsync(ct) ?? throw new ProtocolloViolatoException(
            "il tecnico ha chiuso prima della stretta di mano" + Perche(t));
        using var mia = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var saluto = Saluto(RuoloPostazione, mia);
        // Prima si controlla il saluto arrivato, poi si risponde.
        var esito = Concludi(mia, arrivato, saluto, RuoloTecnico, tecnico: false, t);
        await t.InviaAsync(saluto, ct);
        return esito;
    }

    private static string Perche(ITrasporto t) => t.MotivoChiusura is { } m ? ": " + m : "";

    private static byte[] Saluto(byte ruolo, ECDiffieHellman chiave)
    {
        var pubblica = chiave.ExportSubjectPublicKeyInfo();
        var b = new byte[2 + Casuali + pubblica.Length];
        b[0] = Versione;
        b[1] = ruolo;
        RandomNumberGenerator.Fill(b.AsSpan(2, Casuali));
        pubblica.CopyTo(b, 2 + Casuali);
        return b;
    }

    /// <param name="salutoTecnico">Il saluto del tecnico (mandato o ricevuto).</param>
    /// <param name="salutoPostazione">Il saluto della postazione (mandato o ricevuto).</param>
    private static Esito Concludi(ECDiffieHellman mia, byte[] salutoTecnico, byte[] salutoPostazione, byte ruoloAtteso,
        bool tecnico, ITrasporto t)
    {
        var altro = tecnico ? salutoPostazione : salutoTecnico;
        if (altro.Length < 2 + Casuali + 1 || altro.Length > SalutoMassimo || altro[0] != Versione)
            throw new ProtocolloViolatoException("saluto della stretta di mano non valido (versione o lunghezza)");
        if (altro[1] != ruoloAtteso)
            throw new ProtocolloViolatoException("nella stretta di mano l'altra parte si presenta col ruolo sbagliato");

        using var sua = ECDiffieHellman.Create();
        byte[] segreto;
        try
        {
            sua.ImportSubjectPublicKeyInfo(altro.AsSpan(2 + Casuali), out var letti);
            if (letti != altro.Length - 2 - Casuali || !P256(sua))
                throw new ProtocolloViolatoException("la chiave della stretta di mano non e' una chiave P-256");
            segreto = mia.DeriveRawSecretAgreement(sua.PublicKey);
        }
        catch (CryptographicException e)
        {
            throw new ProtocolloViolatoException("chiave della stretta di mano non utilizzabile: " + e.Message);
        }

        var trascritto = Trascritto(salutoTecnico, salutoPostazione);
        var chiavi = HKDF.DeriveKey(HashAlgorithmName.SHA256, segreto, 64, trascritto, EtichettaChiavi);
        var codice = HKDF.DeriveKey(HashAlgorithmName.SHA256, segreto, 8, trascritto, EtichettaCodice);
        CryptographicOperations.ZeroMemory(segreto);
        var versoPostazione = chiavi[..32];
        var versoTecnico = chiavi[32..];
        var canale = tecnico
            ? new CanaleCifrato(t, versoPostazione, versoTecnico)
            : new CanaleCifrato(t, versoTecnico, versoPostazione);
        return new Esito(canale, Codice(codice), trascritto);
    }

    private static bool P256(ECDiffieHellman k)
    {
        if (k.KeySize != 256) return false;
        var curva = k.ExportParameters(false).Curve;
        return curva.IsNamed && (curva.Oid.Value == "1.2.840.10045.3.1.7"
            || curva.Oid.FriendlyName is "nistP256" or "ECDH_P256" or "ECDSA_P256");
    }

    /// <summary>SHA-256 dell'etichetta e dei due saluti, ciascuno preceduto dalla sua lunghezza.</summary>
    private static byte[] Trascritto(byte[] salutoTecnico, byte[] salutoPostazione)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData(EtichettaTrascritto);
        Span<byte> lunghezza = stackalloc byte[4];
        foreach (var s in new[] { salutoTecnico, salutoPostazione })
        {
            BinaryPrimitives.WriteInt32BigEndian(lunghezza, s.Length);
            h.AppendData(lunghezza);
            h.AppendData(s);
        }
        return h.GetHashAndReset();
    }

    /// <summary>Sei cifre in due gruppi da tre, da leggere a voce: «482 913».</summary>
    private static string Codice(byte[] b)
    {
        var n = BinaryPrimitives.ReadUInt64BigEndian(b) % 1_000_000UL;
        return $"{n / 1000:000} {n % 1000:000}";
    }
}

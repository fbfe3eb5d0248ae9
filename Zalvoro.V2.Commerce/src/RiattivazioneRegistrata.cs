namespace Zalvoro.V2.Commerce;

/// <summary>Una licenza sospesa rimessa in piedi: quando, da chi, da quando era sospesa e perché.</summary>
public sealed record RiattivazioneRegistrata(string LicenzaId, DateTimeOffset RiattivataIl, string Da,
    DateTimeOffset SospesaDal, string MotivoSospensione, string Nota);

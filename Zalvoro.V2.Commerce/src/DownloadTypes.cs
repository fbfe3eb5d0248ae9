using System;

namespace Zalvoro.V2.Commerce;

/// <summary>Una voce del catalogo: ciò che si può scaricare. <c>Tipo</c> è «installer» o «libreria»; <c>ToltaIl</c> vuoto = in catalogo.</summary>
public sealed record VoceDownload(string VoceId, string Tipo, string Prodotto, string Titolo, string Versione, string Note, string NomeFile, string File, long Byte, string Sha256, DateTimeOffset AggiuntaIl, string AggiuntaDa, DateTimeOffset? ToltaIl)
{
    public const string Installer = "installer", Libreria = "libreria";
    public bool NelCatalogo => ToltaIl == null;
}

/// <summary>Una riga del registro di consegna: chi (<c>Email</c>) ha preso quale pezzo (<c>VoceId</c>), per quale conto (<c>ContoId</c>), quando, con che esito.</summary>
public sealed record ScaricamentoRegistrato(long N, string VoceId, string ContoId, string Email, DateTimeOffset Quando, string Esito, long Byte);

/// <summary>Se si può prendere il pezzo: (<c>Si</c>, <c>Concesso</c>) oppure (<c>No</c>, <c>Motivo</c>) e il caso del registro (<c>Caso</c>).</summary>
public sealed record DirittoDownload(bool Si, string Motivo, string Caso)
{
    public static readonly DirittoDownload Concesso = new(true, "", "");
}

/// <summary>L'esito dell'aggiunta al catalogo: la voce (se fatta) oppure il motivo del rifiuto.</summary>
public sealed record EsitoAggiunta(VoceDownload? Voce, string Motivo)
{
    public bool Fatta => Voce != null;
}

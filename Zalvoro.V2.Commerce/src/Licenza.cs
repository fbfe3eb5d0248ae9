using System;
using System.Collections.Generic;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// La LICENZA: dice per chi, per quale prodotto e quali moduli sono attivi, su quante
/// postazioni, emessa e scadenza.
///
/// Valori immutabili: oggetto di confronto e di valore - due licenze con gli stessi
/// campi sono la stessa licenza.
/// </summary>
/// <param name="ContoId">di CHI è la licenza: il conto che l'ha richiesta («aruba:C7091» oppure «PI:IT12345»).</param>
/// <param name="Postazioni">quante postazioni copre la licenza.</param>
/// <param name="Prova">se la licenza è di prova.</param>
/// <param name="LimiteProgetti">Un tetto sulla licenza: quanti progetti si possono tenere - <c>0</c> niente tetto.</param>
/// <param name="Edizione">La variante del prodotto: vuota per l'intero, «touch» o «scatola».</param>
/// <param name="LimitePlc">Un tetto come LimiteProgetti: quanti PLC la licenza tiene in gestione - <c>0</c> niente tetto.</param>
/// <param name="LimiteTag">Un tetto come LimiteProgetti: quanti «tag» la licenza tiene in gestione - <c>0</c> niente tetto.</param>
public sealed record Licenza(

    string LicenzaId, string Prodotto, string Intestatario,
    DateTimeOffset EmessaIl, DateTimeOffset? ScadeIl, int TolleranzaGiorni,
    DateTimeOffset? VerificataIl, string VerificataCome,
    DateTimeOffset? RevocataIl, string MotivoRevoca,
    IReadOnlyList<string> Moduli,
    string ContoId = "",
    int Postazioni = 1,
    bool Prova = false,
    int LimiteProgetti = 0,
    string Edizione = "",
    int LimitePlc = 0,
    int LimiteTag = 0)
{
    public const string ProdottoZalvoro = "Zalvoro";
    public const string ProdottoQuaravia = "Quaravia";

    /// <summary>La licenza dell'edizione «touch».</summary>
    public bool Touch => string.Equals(Edizione, "touch", StringComparison.Ordinal);

    /// <summary>La licenza dell'edizione «scatola», per la scatola di teleassistenza.</summary>
    public bool Scatola => string.Equals(Edizione, "scatola", StringComparison.Ordinal);

    /// <summary>Il nome intero da mostrare: il prodotto (nessuna edizione), «prodotto touch» (touch), «prodotto per la scatola di teleassistenza» (scatola).</summary>
    public string NomeCompleto => Touch ? Prodotto + " touch"
        : Scatola ? Prodotto + " per la scatola di teleassistenza" : Prodotto;

    /// <summary>La licenza è sospesa: revocata con un motivo che comincia con «sospesa: ». Solo una lettura della revoca.</summary>
    public bool Sospesa => RevocataIl != null && MotivoRevoca.StartsWith("sospesa: ", StringComparison.Ordinal);

    /// <summary>La versione minima di Quaravia richiesta dall'edizione della licenza: «2.26.0» per touch, «2.28.0» per scatola, nessuna altrimenti.</summary>
    public string? VersioneMinimaQuaravia => Touch ? "2.26.0" : Scatola ? "2.28.0" : null;
}

/// <summary>La licenza non si può modificare.</summary>
public sealed class LicenzaNonModificabile(string messaggio) : InvalidOperationException(messaggio);

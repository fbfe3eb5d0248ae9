using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// L'agenda delle mail di servizio ai conti: la prova in scadenza, la scatola scaduta, il pagamento non
/// riuscito, la disdetta. Non le manda: le accoda nella tabella <c>avvisi_email</c>, e chi spedisce le
/// legge con <see cref="DaMandare"/>, le chiude con <see cref="Segna"/> o <see cref="TentativoFallito"/>.
///
/// <para><b>CHIAVE UNICA per evento</b>: ri-scandire non duplica — <see cref="ChiaveDisdetta"/> (id
/// dell'abbonamento + fine-periodo), <see cref="ChiavePagamento"/> (id della fattura) e le chiavi di
/// <see cref="Raccogli"/> stanno nella tabella, e <c>ON CONFLICT DO NOTHING</c> scarta il secondo.
/// </para>
/// </summary>
public sealed partial class AvvisiDiServizio
{
    /// <summary>Per quanto tempo dopo la scadenza di una scatola l'avviso resta valido.</summary>
    public static readonly TimeSpan FinestraScatola = TimeSpan.FromDays(30);

    /// <summary>Accoda gli avvisi di scatola scaduta.</summary>
    private void RaccogliScatole(DateTimeOffset oggi)
    {
        // LE SCATOLE SCADUTE: dentro la FinestraScatola dopo la scadenza, e solo se c'è un conto da avvisare.
        foreach (var l in _commercio.Licenze.Tutte("Quaravia"))
        {
            if (!l.Scatola) continue;
            if (l.RevocataIl != null || l.ScadeIl is not { } scade) continue;
            if (l.ContoId.Length == 0) continue;
            if (oggi < scade || oggi > scade + FinestraScatola) continue;

            var ferma = scade.AddDays(Math.Max(0, l.TolleranzaGiorni));
            Accoda("scatola-scaduta|" + l.LicenzaId + "|" + Iso(scade),
                "scatola-scaduta", l.ContoId, l.LicenzaId,
                new Dictionary<string, string> { ["scade"] = Iso(scade), ["ferma"] = Iso(ferma), ["intestatario"] = l.Intestatario },
                scade + FinestraScatola); // oltre la finestra non c'è più nulla a cui legarla
        }
    }

    /// <summary>Perché un avviso di scatola scaduta non va più mandato; <c>null</c> se va ancora mandato.</summary>
    private (string Stato, string Motivo)? PercheNonPiuScatola(AvvisoDiServizio a, DateTimeOffset oggi)
    {
        switch (a.Tipo)
        {
            case "scatola-scaduta":
                var s = _commercio.Licenze.PerId(a.Riferimento);
                if (s == null || s.RevocataIl != null) return ("superato", "la licenza è stata revocata");
                if (s.ScadeIl is not { } fine3 || fine3 > oggi || (a.Data("scade") is { } scadeAvviso && fine3 != scadeAvviso))
                    return ("superato", "la licenza è stata rinnovata");
                return null;
            default:
                return null;
        }
    }
}

using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Gli avvisi di rinnovo che uscirebbero adesso, e il registro di quelli gia usciti.
/// </summary>
/// <remarks>
/// <para>Il registro ha una chiave sola, abbonamento piu <c>fine_periodo</c>, e non tiene conto di quando
/// l'avviso e stato mandato: se il giro passa due volte nella stessa finestra, il secondo passaggio non
/// trova nulla da mandare.</para>
/// </remarks>
public sealed class AvvisiDiRinnovo
{
    /// <summary>Con quanto anticipo si avvisa del rinnovo: trenta giorni.</summary>
    public static readonly TimeSpan Anticipo = TimeSpan.FromDays(30);

    /// <summary>Quanto e larga la finestra entro cui deve cadere la fine periodo: poco piu dell'anticipo.</summary>
    public static readonly TimeSpan Finestra = TimeSpan.FromDays(31);

    // solo questi stati contano come abbonamenti in corso.
    private static readonly HashSet<string> StatiAttivi = new(StringComparer.Ordinal) { "active", "trialing" };

    private readonly ZalvoroStore _store;

    private readonly IClock _clock;

    private readonly Commercio _commercio;

    public AvvisiDiRinnovo(ZalvoroStore store, IClock clock, Commercio commercio)
    {
        _store = store;
        _clock = clock;
        _commercio = commercio;
    }

    /// <summary>
    /// Gli avvisi che uscirebbero adesso: un abbonamento annuale attivo, non disdetto, non ancora avvisato
    /// per quella fine periodo, con un conto dietro, e la fine periodo entro la <see cref="Finestra"/>.
    /// </summary>
    /// <remarks>
    /// <para>Non scrive nulla: registrare e un'operazione a parte, e questa si puo rifare quanto si
    /// vuole senza che la lista cambi.</para>
    /// </remarks>
    public IReadOnlyList<AvvisoDaMandare> DaMandare()
    {
        var adesso = _clock.Now;
        var vendite = _commercio.Vendite;
        var fuori = new List<AvvisoDaMandare>();
        foreach (var a in vendite.AbbonamentiDi(null))
        {
            if (!StatiAttivi.Contains(a.Stato) || a.Disdetto)
            {
                continue;
            }

            if (a.FinePeriodo is not { } fine || fine <= adesso || fine - adesso > Finestra)
            {
                continue;
            }

            var voce = vendite.Listino.Voce(a.Codice);
            if (voce is null || voce.Intervallo != "anno")
            {
                continue;
            }

            if (GiaMandato(a.AbbonamentoId, fine))
            {
                continue;
            }

            if (_commercio.Conti.PerId(a.ContoId) is not { } conto)
            {
                continue;
            }

            // il prezzo del cliente, non quello di listino.
            var prezzo = vendite.Prezzo(voce, a.Postazioni, _commercio.ClienteDi(a.ContoId), false);
            fuori.Add(new AvvisoDaMandare(a, voce, conto.Email, fine, prezzo));
        }
        return fuori;
    }

    /// <summary>Se quel rinnovo e gia stato registrato.</summary>
    public bool GiaMandato(string abbonamentoId, DateTimeOffset finePeriodo)
    {
        return _store.InLettura(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM avvisi_rinnovo WHERE abbonamento_id=$a AND fine_periodo=$f;";
            cmd.Parameters.AddWithValue("$a", abbonamentoId);
            cmd.Parameters.AddWithValue("$f", finePeriodo.ToUniversalTime().ToString("O"));
            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        });
    }

    /// <summary>Registra un avviso col suo esito, una sola volta per abbonamento e fine periodo.</summary>
    /// <remarks>
    /// <para>La clausola e <c>DO NOTHING</c> su tutta la coppia: la prima registrazione resta, qualunque
    /// sia il suo esito.</para>
    /// </remarks>
    public void Registra(AvvisoDaMandare a, string esito)
    {
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO avvisi_rinnovo (abbonamento_id, fine_periodo, conto_id, email, mandato_il, esito)
VALUES ($a, $f, $c, $e, $q, $x) ON CONFLICT(abbonamento_id, fine_periodo) DO NOTHING;";
            cmd.Parameters.AddWithValue("$a", a.Abbonamento.AbbonamentoId);
            cmd.Parameters.AddWithValue("$f", a.FinePeriodo.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$c", a.Abbonamento.ContoId);
            cmd.Parameters.AddWithValue("$e", a.Email);
            cmd.Parameters.AddWithValue("$q", _clock.Now.ToString("O"));
            cmd.Parameters.AddWithValue("$x", esito);
            return cmd.ExecuteNonQuery();
        });
    }

    /// <summary>Quali sono gia usciti, dal piu recente.</summary>
    public IReadOnlyList<(string Abbonamento, DateTimeOffset FinePeriodo, string Email, DateTimeOffset MandatoIl, string Esito)> Mandati(int quante = 200)
    {
        return _store.InLettura(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT abbonamento_id, fine_periodo, email, mandato_il, esito FROM avvisi_rinnovo ORDER BY mandato_il DESC LIMIT $n;";
            cmd.Parameters.AddWithValue("$n", quante);
            using var r = cmd.ExecuteReader();
            var fuori = new List<(string, DateTimeOffset, string, DateTimeOffset, string)>();
            while (r.Read())
            {
                fuori.Add((r.GetString(0), DateTimeOffset.Parse(r.GetString(1)), r.GetString(2), DateTimeOffset.Parse(r.GetString(3)), r.GetString(4)));
            }
            return fuori;
        });
    }
}

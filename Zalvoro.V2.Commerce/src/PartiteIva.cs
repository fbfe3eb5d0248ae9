using System.Data.Common;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>Lo stato di verifica di una partita IVA.</summary>
/// <param name="Paese">Il codice ISO dello stato UE di emissione.</param>
/// <param name="Numero">La partita IVA, senza il prefisso del paese.</param>
/// <param name="Esito">«valida», «non-valida», «in-attesa» o «fuori-ue».</param>
/// <param name="Fonte">Chi ha dato l'esito: «cifra-di-controllo», «vies» o «nessuna».</param>
/// <param name="Dettaglio">Una nota sull'esito, o quello che il VIES restituisce.</param>
/// <param name="VerificataIl">L'ultima risposta definitiva.</param>
/// <param name="Tentativi">I tentativi fatti sul VIES.</param>
/// <param name="ProssimoTentativo">Quando è previsto il prossimo tentativo, se la verifica è in attesa.</param>
public sealed record PartitaIvaVerificata(
    string ContoId, string Paese, string Numero, string Esito, string Fonte, string Dettaglio,
    DateTimeOffset? VerificataIl, int Tentativi, DateTimeOffset? ProssimoTentativo, DateTimeOffset AggiornataIl)
{
    /// <summary>True se la partita IVA è riconosciuta, per un motivo o per l'altro.</summary>
    public bool Valida => Esito == PartiteIva.Valida;
}

/// <summary>
/// La verifica della partita IVA di un cliente azienda: la cifra di controllo, prima, e poi il servizio VIES
/// dell'Unione europea, fatta dal server con tentativi a imbuto. Senza una conferma valida e recente del VIES non si
/// applica l'inversione contabile (vedi PercheNoInversione).
/// </summary>
public sealed class PartiteIva
{
    private readonly ZalvoroStore store;
    private readonly IClock clock;

    /// <summary>Apre il servizio sul magazzino dati.</summary>
    public PartiteIva(ZalvoroStore store, IClock clock)
    {
        this.store = store;
        this.clock = clock;
    }

    /// <summary>La verifica registrata per un conto, o null se non ce n'è una.</summary>
    public PartitaIvaVerificata? Di(string contoId) => store.InLettura(cn =>
    {
        using var c = cn.CreateCommand();
        c.CommandText = """
                        SELECT conto_id, paese, numero, esito, fonte, dettaglio, verificata_il, tentativi, prossimo_tentativo, aggiornata_il
                        FROM partite_iva WHERE conto_id=$c;
                        """;
        c.Parameters.AddWithValue("$c", contoId);
        using var r = c.ExecuteReader();
        return r.Read() ? Leggi(r) : null;
    });

    /// <summary>
    /// La verifica di una partita IVA, ma solo se si riferisce proprio alla partita IVA dei dati di fatturazione di questo
    /// cliente: una partita IVA cambiata vale per un'altra azienda, e quella verifica non si porta dietro.
    /// </summary>
    public PartitaIvaVerificata? Per(string contoId, DatiCliente? cliente)
    {
        if (cliente is null || !cliente.Azienda || string.IsNullOrWhiteSpace(cliente.PartitaIva)) return null;
        var (paese, numero) = Chiave(cliente);
        var v = Di(contoId);
        return v is not null && v.Paese == paese && v.Numero == numero ? v : null;
    }

    /// <summary>
    /// Mette la partita IVA dei dati di fatturazione in coda per la verifica (cifra di controllo subito, VIES dopo), se
    /// è cambiata la partita IVA di fatturazione o se non c'è ancora una registrazione.
    /// </summary>
    public void Assicura(string contoId, DatiCliente cliente)
    {
        if (!cliente.Azienda || string.IsNullOrWhiteSpace(cliente.PartitaIva) || Per(contoId, cliente) is not null) return;
        store.InTransazione((cn, tx) => { AggiornaIn(cn, tx, contoId, cliente); return 0; });
    }

    /// <summary>
    /// Registra la partita IVA dei dati di fatturazione: la rimuove, se non c'è o se il cliente non è un'azienda, e la mette
    /// in verifica se la sua identità (paese e numero) è cambiata rispetto all'ultima. Per l'Italia l'esito è subito
    /// definitivo; negli altri paesi dell'Unione si parte da «in-attesa» e sarà il VIES a dirlo.
    /// </summary>
    internal void AggiornaIn(SqliteConnection cn, SqliteTransaction tx, string contoId, DatiCliente cliente)
    {
        if (!cliente.Azienda || string.IsNullOrWhiteSpace(cliente.PartitaIva))
        {
            using var d = cn.CreateCommand();
            d.Transaction = tx;
            d.CommandText = "DELETE FROM partite_iva WHERE conto_id=$c;";
            d.Parameters.AddWithValue("$c", contoId);
            d.ExecuteNonQuery();
            return;
        }
        var (paese, numero) = Chiave(cliente);
        var ora = clock.Now;
        // Per l'Italia l'esito è quello della cifra di controllo: definitivo, niente VIES. VIES non serve per le aliquote
        // italiane ma per il RC (reverse charge) sulle altre partite IVA, cioè negli altri stati UE.
        string esito, fonte, dettaglio;
        DateTimeOffset? quando = null;
        if (paese == "IT")
        {
            esito = Valida;
            fonte = CifraDiControllo;
            dettaglio = "cifra di controllo corretta";
            quando = ora;
        }
        else if (Anagrafiche.PaesiUe.Contains(paese))
        {
            // Una verifica già registrata per la stessa (paese, numero) non si riapre.
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "SELECT COUNT(*) FROM partite_iva WHERE conto_id=$c AND paese=$p AND numero=$n AND esito<>$fuori;";
            c.Parameters.AddWithValue("$c", contoId);
            c.Parameters.AddWithValue("$p", paese);
            c.Parameters.AddWithValue("$n", numero);
            c.Parameters.AddWithValue("$fuori", FuoriUe);
            if (Convert.ToInt64(c.ExecuteScalar()) > 0) return;
            esito = InAttesa;
            fonte = Nessuna;
            dettaglio = "da verificare sul VIES";
        }
        else
        {
            esito = FuoriUe;
            fonte = Nessuna;
            dettaglio = "fuori dall'Unione europea: nessun servizio di verifica";
        }
        using var u = cn.CreateCommand();
        u.Transaction = tx;
        u.CommandText = """
                        INSERT INTO partite_iva (conto_id, paese, numero, esito, fonte, dettaglio, verificata_il, tentativi,
                                                 ultimo_tentativo, prossimo_tentativo, aggiornata_il)
                        VALUES ($c, $p, $n, $e, $f, $d, $v, 0, '', $q, $q)
                        ON CONFLICT(conto_id) DO UPDATE SET paese=excluded.paese, numero=excluded.numero, esito=excluded.esito,
                            fonte=excluded.fonte, dettaglio=excluded.dettaglio, verificata_il=excluded.verificata_il, tentativi=0,
                            ultimo_tentativo='', prossimo_tentativo=excluded.prossimo_tentativo, aggiornata_il=excluded.aggiornata_il;
                        """;
        u.Parameters.AddWithValue("$c", contoId);
        u.Parameters.AddWithValue("$p", paese);
        u.Parameters.AddWithValue("$n", numero);
        u.Parameters.AddWithValue("$e", esito);
        u.Parameters.AddWithValue("$f", fonte);
        u.Parameters.AddWithValue("$d", dettaglio);
        u.Parameters.AddWithValue("$v", quando?.ToString("O") ?? "");
        u.Parameters.AddWithValue("$q", ora.ToString("O"));
        u.ExecuteNonQuery();
    }

    /// <summary>
    /// Fa un giro della verifica: chiede al VIES la partita IVA registrata. Se il VIES non risponde resta «in-attesa» e si
    /// ritenta con l'imbuto di Attesa. «nessuna-risposta» non è un no definitivo.
    /// </summary>
    /// <param name="subito">
    /// Se false, una verifica in attesa si fa solo quando il prossimo tentativo è dovuto o il dato è scaduto; se true si
    /// fa subito.
    /// </param>
    public async System.Threading.Tasks.Task<PartitaIvaVerificata?> VerificaAsync(
        string contoId, DatiCliente? cliente, IVerificaVies vies, System.Threading.CancellationToken ct,
        bool subito = true)
    {
        if (cliente is not null) Assicura(contoId, cliente);
        var v = Per(contoId, cliente);
        if (v is null) return null;
        var scaduta = Scaduta(v);
        if (v.Esito != InAttesa && !scaduta) return v;
        if (!subito && !scaduta && v.ProssimoTentativo is { } prossimo && prossimo > clock.Now) return v;

        var risposta = await vies.VerificaAsync(v.Paese, v.Numero, ct);
        var adesso = clock.Now;
        store.InTransazione((cn, tx) =>
        {
            using (var h = cn.CreateCommand())
            {
                h.Transaction = tx;
                h.CommandText = """
                                INSERT INTO verifiche_vies (verifica_id, conto_id, paese, numero, esito, data_vies, dettaglio, chiesta_il)
                                VALUES ($id, $c, $p, $n, $e, $dv, $d, $q);
                                """;
                h.Parameters.AddWithValue("$id", "vies_" + Guid.NewGuid().ToString("n"));
                h.Parameters.AddWithValue("$c", contoId);
                h.Parameters.AddWithValue("$p", v.Paese);
                h.Parameters.AddWithValue("$n", v.Numero);
                h.Parameters.AddWithValue("$e", risposta.Esito switch { EsitoVies.Valida => Valida, EsitoVies.NonValida => NonValida, _ => "nessuna-risposta" });
                h.Parameters.AddWithValue("$dv", risposta.DataVies?.ToString("O") ?? "");
                h.Parameters.AddWithValue("$d", risposta.Dettaglio);
                h.Parameters.AddWithValue("$q", adesso.ToString("O"));
                h.ExecuteNonQuery();
            }
            using var c2 = cn.CreateCommand();
            c2.Transaction = tx;
            var t = (scaduta ? 0 : v.Tentativi) + 1;
            if (risposta.Esito == EsitoVies.NonRisponde)
            {
                c2.CommandText = """
                                 UPDATE partite_iva SET esito=$attesa, fonte=CASE WHEN esito=$attesa THEN fonte ELSE $nessuna END,
                                     tentativi=$t, ultimo_tentativo=$q, prossimo_tentativo=$pr, dettaglio=$d, aggiornata_il=$q
                                 WHERE conto_id=$c AND paese=$p AND numero=$n AND esito=$prima;
                                 """;
                c2.Parameters.AddWithValue("$pr", (adesso + Attesa(t)).ToString("O"));
                c2.Parameters.AddWithValue("$nessuna", Nessuna);
            }
            else
            {
                c2.CommandText = """
                                 UPDATE partite_iva SET esito=$e, fonte=$f, verificata_il=$q, tentativi=$t, ultimo_tentativo=$q,
                                     prossimo_tentativo='', dettaglio=$d, aggiornata_il=$q
                                 WHERE conto_id=$c AND paese=$p AND numero=$n AND esito=$prima;
                                 """;
                c2.Parameters.AddWithValue("$e", risposta.Esito == EsitoVies.Valida ? Valida : NonValida);
                c2.Parameters.AddWithValue("$f", Vies);
            }
            c2.Parameters.AddWithValue("$t", t);
            c2.Parameters.AddWithValue("$q", adesso.ToString("O"));
            c2.Parameters.AddWithValue("$d", risposta.Dettaglio);
            c2.Parameters.AddWithValue("$c", contoId);
            c2.Parameters.AddWithValue("$p", v.Paese);
            c2.Parameters.AddWithValue("$n", v.Numero);
            c2.Parameters.AddWithValue("$attesa", InAttesa);
            // La guardia: l'identità potrebbe essere cambiata nel frattempo.
            c2.Parameters.AddWithValue("$prima", v.Esito);
            return c2.ExecuteNonQuery();
        });
        return Di(contoId);
    }

    /// <summary>Rimette in attesa una partita IVA «non-valida», per un nuovo giro della verifica.</summary>
    public bool RimettiInAttesa(string contoId) => store.InTransazione((cn, tx) =>
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
                        UPDATE partite_iva SET esito=$attesa, fonte=$nessuna, prossimo_tentativo=$q, aggiornata_il=$q
                        WHERE conto_id=$c AND esito=$no;
                        """;
        c.Parameters.AddWithValue("$attesa", InAttesa);
        c.Parameters.AddWithValue("$nessuna", Nessuna);
        c.Parameters.AddWithValue("$q", clock.Now.ToString("O"));
        c.Parameters.AddWithValue("$c", contoId);
        c.Parameters.AddWithValue("$no", NonValida);
        return c.ExecuteNonQuery() > 0;
    });

    /// <summary>I conti la cui partita IVA è in attesa e il prossimo tentativo è dovuto, o è stata confermata dal VIES ma il dato è più vecchio di trenta giorni.</summary>
    public IReadOnlyList<string> DaRiprovare() => store.InLettura(cn =>
    {
        using var c = cn.CreateCommand();
        c.CommandText = "SELECT conto_id, prossimo_tentativo, esito, verificata_il FROM partite_iva WHERE esito=$e OR (esito=$v AND fonte=$f);";
        c.Parameters.AddWithValue("$e", InAttesa);
        c.Parameters.AddWithValue("$v", Valida);
        c.Parameters.AddWithValue("$f", Vies);
        using var r = c.ExecuteReader();
        var adesso = clock.Now;
        var esiti = new List<string>();
        while (r.Read())
        {
            if (r.GetString(2) == Valida)
            {
                var verificata = r.GetString(3);
                if (verificata.Length == 0 || adesso - DateTimeOffset.Parse(verificata) > ValiditaVies) esiti.Add(r.GetString(0));
                continue;
            }
            var prossimo = r.GetString(1);
            if (prossimo.Length == 0 || DateTimeOffset.Parse(prossimo) <= adesso) esiti.Add(r.GetString(0));
        }
        return (IReadOnlyList<string>)esiti;
    });

    /// <summary>Quanto resta un dato confermato dal VIES prima di dover essere riverificato.</summary>
    public static readonly TimeSpan ValiditaVies = TimeSpan.FromDays(30);

    /// <summary>True se una conferma del VIES è più vecchia di ValiditaVies, o non ha una data.</summary>
    public bool Scaduta(PartitaIvaVerificata v)
    {
        if (v.Esito != Valida || v.Fonte != Vies) return false;
        return v.VerificataIl is not { } quando || clock.Now - quando > ValiditaVies;
    }

    /// <summary>Perché la fattura non può andare in inversione contabile, o null se la verifica VIES lo consente.</summary>
    public string? PercheNoInversione(PartitaIvaVerificata? v, DatiCliente cliente)
    {
        var (paese, numero) = Chiave(cliente);
        if (v is null || v.Paese != paese || v.Numero != numero)
            return $"la partita IVA {paese} {numero} dei dati di fatturazione non ha una verifica VIES registrata";
        if (v.Esito != Valida || v.Fonte != Vies)
            return $"la partita IVA {paese} {numero} non è confermata dal VIES (esito «{v.Esito}», fonte «{v.Fonte}»)";
        if (Scaduta(v))
            return $"la verifica VIES della partita IVA {paese} {numero} è del {v.VerificataIl:dd/MM/yyyy}, più vecchia di {(int)ValiditaVies.TotalDays} giorni";
        return null;
    }

    private static PartitaIvaVerificata Leggi(SqliteDataReader r)
    {
        static DateTimeOffset? Data(string s) => s.Length == 0 ? null : DateTimeOffset.Parse(s);
        return new PartitaIvaVerificata(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
            Data(r.GetString(6)), r.GetInt32(7), Data(r.GetString(8)), DateTimeOffset.Parse(r.GetString(9)));
    }

    /// <summary>Quanto manca al prossimo tentativo sul VIES, dopo quello numero: un minuto, poi cinque, un quarto d'ora, mezz'ora e poi un'ora.</summary>
    public static TimeSpan Attesa(int tentativi) => tentativi switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2 => TimeSpan.FromMinutes(5),
        3 => TimeSpan.FromMinutes(15),
        4 => TimeSpan.FromMinutes(30),
        _ => TimeSpan.FromHours(1),
    };

    /// <summary>La partita IVA dei dati di fatturazione, con il paese e il numero a parte e quelli che il VIES vuole.</summary>
    public static (string Paese, string Numero) Chiave(DatiCliente c)
    {
        var paese = (c.Nazione ?? "").Trim().ToUpperInvariant();
        var (_, numero) = ViesRest.PerIlVies(paese, c.PartitaIva ?? "");
        return (paese, numero);
    }

    // - Gli esiti e le fonti ---------------------------------------------------------------------------------

    /// <summary>Riconosciuta.</summary>
    public const string Valida = "valida";
    /// <summary>Non riconosciuta dal VIES.</summary>
    public const string NonValida = "non-valida";
    /// <summary>Non ancora verificata: il VIES non ha risposto finora.</summary>
    public const string InAttesa = "in-attesa";
    /// <summary>Di un paese fuori dell'Unione europea: nessun controllo da fare.</summary>
    public const string FuoriUe = "fuori-ue";
    /// <summary>Riconosciuta dalla cifra di controllo italiana.</summary>
    public const string CifraDiControllo = "cifra-di-controllo";
    /// <summary>Riconosciuta dal VIES: la strada per i paesi dell'UE diversi dall'Italia.</summary>
    public const string Vies = "vies";
    /// <summary>Nessuna fonte di verifica ha dato un esito definitivo.</summary>
    public const string Nessuna = "nessuna";
}

/*
 * Records consumers' withdrawal requests, one per purchase, in a table keyed by acquisto_id that
 * holds the whole record as JSON. Registra checks that the purchase is the account's own and has
 * been paid, then builds the request with a fixed declaration text. It inserts the request only if
 * none exists and queues service notices only on that first insert. It then reads the stored row
 * back through Per, so a repeated call returns the original request.
 */
namespace Zalvoro.V2.Commerce;

public sealed record RichiestaRecesso(string AcquistoId,string ContoId,string Nome,string Email,
    string Prodotto,DateTimeOffset RicevutaIl,string Dichiarazione);

public sealed class Recessi
{
    private readonly Zalvoro.V2.Engine.ZalvoroStore store; private readonly Zalvoro.V2.Engine.IClock clock;
    public Recessi(Zalvoro.V2.Engine.ZalvoroStore store,Zalvoro.V2.Engine.IClock clock)
    {
        this.store=store;this.clock=clock;
        store.InTransazione((cn,tx)=>{using var c=cn.CreateCommand();c.Transaction=tx;
            c.CommandText="CREATE TABLE IF NOT EXISTS recessi_consumatori (acquisto_id TEXT PRIMARY KEY, conto_id TEXT NOT NULL, ricevuta_il TEXT NOT NULL, dati_json TEXT NOT NULL);";
            return c.ExecuteNonQuery();});
    }
    /// <summary>
    /// Returns null when the purchase has no recorded withdrawal.
    /// </summary>
    public RichiestaRecesso? Per(string acquistoId)=>store.InLettura(cn=>{using var c=cn.CreateCommand();
        c.CommandText="SELECT dati_json FROM recessi_consumatori WHERE acquisto_id=$id";c.Parameters.AddWithValue("$id",acquistoId);
        return c.ExecuteScalar() is string s?System.Text.Json.JsonSerializer.Deserialize<RichiestaRecesso>(s):null;});
    public IReadOnlyList<RichiestaRecesso> Elenco()=>store.InLettura(cn=>{using var c=cn.CreateCommand();
        // ricevuta_il holds round-trip date strings, so descending text order lists the newest
        // requests first.
        c.CommandText="SELECT dati_json FROM recessi_consumatori ORDER BY ricevuta_il DESC";using var r=c.ExecuteReader();var a=new List<RichiestaRecesso>();
        while(r.Read())a.Add(System.Text.Json.JsonSerializer.Deserialize<RichiestaRecesso>(r.GetString(0))!);return a;});
    public RichiestaRecesso Registra(Acquisto acquisto,Conto conto,string nome,IEnumerable<string> titolari)
    {
        // Rejects a purchase from another account or one with no payment date.
        if(acquisto.ContoId!=conto.ContoId || acquisto.PagatoIl is null)
            throw new ArgumentException("Il recesso deve riferirsi a un tuo acquisto pagato.");
        if(string.IsNullOrWhiteSpace(nome) || nome.Length>200)throw new ArgumentException("Indica nome e cognome dell'intestatario.");
        var richiesta=new RichiestaRecesso(acquisto.AcquistoId,conto.ContoId,nome.Trim(),conto.Email,acquisto.Codice,clock.Now,
            "Comunico il recesso dal contratto relativo all'acquisto indicato, concluso come consumatore.");
        // On a duplicate acquisto_id, DO NOTHING makes ExecuteNonQuery return 0, so the notices
        // below are queued only for the first request.
        store.InTransazione((cn,tx)=>{using var c=cn.CreateCommand();c.Transaction=tx;c.CommandText=
            "INSERT INTO recessi_consumatori VALUES ($id,$conto,$data,$json) ON CONFLICT(acquisto_id) DO NOTHING";
            c.Parameters.AddWithValue("$id",richiesta.AcquistoId);c.Parameters.AddWithValue("$conto",conto.ContoId);
            c.Parameters.AddWithValue("$data",richiesta.RicevutaIl.ToString("O"));
            c.Parameters.AddWithValue("$json",System.Text.Json.JsonSerializer.Serialize(richiesta));
            if(c.ExecuteNonQuery()==1)
            {
                var dati=new Dictionary<string,string>{["nome"]=richiesta.Nome,["email"]=conto.Email,["acquisto"]=acquisto.AcquistoId,
                    ["prodotto"]=acquisto.Codice,["ricevuta"]=richiesta.RicevutaIl.ToString("O"),["dichiarazione"]=richiesta.Dichiarazione};
                // The buyer's notice uses the key "recesso:" plus the purchase id. Each other
                // holder gets its own key ending in the holder's id.
                AvvisiDiServizio.Accoda(cn,tx,"recesso:"+acquisto.AcquistoId,"recesso-ricevuto",conto.ContoId,acquisto.AcquistoId,dati,clock.Now);
                // Skips the buyer, who was already notified, and drops repeated holder ids.
                foreach(var t in titolari.Where(x=>x!=conto.ContoId).Distinct())
                    AvvisiDiServizio.Accoda(cn,tx,"recesso-titolare:"+acquisto.AcquistoId+":"+t,"recesso-ricevuto",t,acquisto.AcquistoId,dati,clock.Now);
            }
            return 0;});
        // Returns the row as stored. If a request already existed, this is the earlier one with
        // its original name and time, not the arguments just passed.
        return Per(acquisto.AcquistoId)!;
    }
}

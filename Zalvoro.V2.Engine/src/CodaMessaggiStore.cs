/*
 * Keeps a per-conversation queue of outgoing messages in SQLite, with each row holding the whole
 * message as JSON, plus a per-conversation pause flag and its reason. Every method takes the
 * shared gate lock before touching the connection. Because C# locks are reentrant, Inserisci and
 * Recupera can call Tutti, Aggiorna and ImpostaPausa while already holding it. Recupera is the
 * reopening step: it turns messages caught mid-send into uncertain ones and can pause the queue
 * until someone resumes it explicitly.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

public sealed class CodaMessaggiStore
{
    private readonly SqliteConnection cn;
    /// <summary>
    /// Lock object supplied by the caller; every method here holds it for the whole of its work on
    /// cn.
    /// </summary>
    private readonly object gate;
    public CodaMessaggiStore(SqliteConnection cn, object gate) { this.cn = cn; this.gate = gate; }
    public IReadOnlyList<MessaggioInCoda> Tutti(string conversazioneId)
    {
        lock (gate)
        {
            using var c = cn.CreateCommand();
            c.CommandText = "SELECT dati FROM coda_messaggi WHERE conversation_id=$c ORDER BY progressivo";
            c.Parameters.AddWithValue("$c", conversazioneId);
            using var r = c.ExecuteReader();
            var lista = new List<MessaggioInCoda>();
            while (r.Read()) lista.Add(JsonSerializer.Deserialize<MessaggioInCoda>(r.GetString(0), JsonOpts.Default)!);
            return lista;
        }
    }
    /// <summary>
    /// Loads the entire conversation and filters in memory, so the cost grows with queue length.
    /// </summary>
    public MessaggioInCoda? Trova(string conversazioneId, string id) => Tutti(conversazioneId).FirstOrDefault(m => m.Id == id);
    public MessaggioInCoda Inserisci(MessaggioInCoda m)
    {
        lock (gate)
        {
            // Idempotent insert: an existing message with the same id, text, intensity and
            // attachments is returned as stored instead of inserted again.
            var p = Trova(m.ConversazioneId, m.Id);
            if (p != null)
            {
                // Attachments must match element by element and in the same order; any difference
                // means the id was reused for another message.
                if (p.Testo != m.Testo || p.Intensita != m.Intensita || !p.Allegati.SequenceEqual(m.Allegati))
                    throw new InvalidOperationException("Questo identificativo appartiene già a un messaggio diverso.");
                return p;
            }
            using var c = cn.CreateCommand();
            c.CommandText = @"INSERT INTO coda_messaggi(conversation_id,id,dati) VALUES($c,$i,$d)";
            c.Parameters.AddWithValue("$c", m.ConversazioneId); c.Parameters.AddWithValue("$i", m.Id);
            c.Parameters.AddWithValue("$d", JsonSerializer.Serialize(m, JsonOpts.Default));
            c.ExecuteNonQuery(); return m;
        }
    }
    public void Aggiorna(MessaggioInCoda m)
    {
        lock (gate)
        {
            using var c = cn.CreateCommand();
            c.CommandText = "UPDATE coda_messaggi SET dati=$d WHERE conversation_id=$c AND id=$i";
            c.Parameters.AddWithValue("$c", m.ConversazioneId); c.Parameters.AddWithValue("$i", m.Id);
            c.Parameters.AddWithValue("$d", JsonSerializer.Serialize(m, JsonOpts.Default));
            // One row must match conversation and id; zero rows means the message was never
            // inserted.
            if (c.ExecuteNonQuery() != 1) throw new InvalidOperationException("Messaggio della coda non trovato.");
        }
    }
    public (bool Pausa, string Motivo) Pausa(string conversazioneId)
    {
        lock (gate)
        {
            using var c = cn.CreateCommand(); c.CommandText = "SELECT sospesa,motivo FROM stato_coda_messaggi WHERE conversation_id=$c";
            c.Parameters.AddWithValue("$c", conversazioneId); using var r = c.ExecuteReader();
            // With no state row yet, the queue counts as not paused and the reason is empty.
            return r.Read() ? (r.GetBoolean(0), r.GetString(1)) : (false, "");
        }
    }
    public void ImpostaPausa(string conversazioneId, bool sospesa, string motivo)
    {
        lock (gate)
        {
            using var c = cn.CreateCommand();
            // Upsert, so each conversation keeps exactly one state row and the last call wins.
            c.CommandText = @"INSERT INTO stato_coda_messaggi(conversation_id,sospesa,motivo) VALUES($c,$s,$m)
ON CONFLICT(conversation_id) DO UPDATE SET sospesa=excluded.sospesa,motivo=excluded.motivo";
            c.Parameters.AddWithValue("$c", conversazioneId); c.Parameters.AddWithValue("$s", sospesa);
            c.Parameters.AddWithValue("$m", motivo); c.ExecuteNonQuery();
        }
    }
    public void Recupera(string conversazioneId, bool turnoSospeso)
    {
        lock (gate)
        {
            var tutti = Tutti(conversazioneId);
            // A message still in sending state may or may not have been delivered, so it becomes
            // uncertain rather than being resent.
            foreach (var m in tutti.Where(m => m.Stato == StatoMessaggioInCoda.InInvio))
                Aggiorna(m with { Stato = StatoMessaggioInCoda.Incerto, Dettaglio = "Il servizio si è interrotto durante l'invio. Il messaggio potrebbe essere arrivato: verifica prima di riprovare." });
            // The check reads the snapshot taken at entry. It pauses when the turn was suspended
            // or any message is still queued or uncertain.
            if (turnoSospeso || tutti.Any(m => m.Stato is StatoMessaggioInCoda.InCoda or StatoMessaggioInCoda.Incerto))
                ImpostaPausa(conversazioneId, true, "Coda conservata dopo la riapertura. Riprendila esplicitamente dopo aver verificato il lavoro precedente.");
        }
    }
}

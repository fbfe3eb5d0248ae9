/*
 * Lists the consent modes and what each lets the agent do alone, and stores the chosen mode for
 * each project in a SQLite table. Automatiche filters the classes a mode allows, and
 * ModalitaDiProgetto reads and writes one row per project through the store's read and transaction
 * helpers.
 */
namespace Zalvoro.V2.Local;

using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

/// <summary>I regimi di assenso e che cosa ciascuno lascia fare all'agente da solo.</summary>
public static partial class Modalita
{
  /// <summary>
  /// The effect class that is never run without asking, in any mode.
  /// </summary>
  public const EffectClass MaiAutomatica = EffectClass.Externo;

  public static readonly IReadOnlyList<EffectClass> MaiAutomatiche = [MaiAutomatica];

  /// <summary>
  /// Takes the classes Consentite allows for the mode and drops every one in MaiAutomatiche, so
  /// Externo stays excluded even if a mode allows it.
  /// </summary>
  public static IReadOnlyList<EffectClass> Automatiche(ModalitaAssenso m) =>
    [.. Consentite(m).Where(c => !MaiAutomatiche.Contains(c))];

  /// <summary>Una sola riga per regime.</summary>
  public static string Descrizione(ModalitaAssenso m) => m switch
  {
    ModalitaAssenso.Manuale => "Chiede prima di ogni cosa che non sia lettura.",
    ModalitaAssenso.ModificheAiFile => "Lavora da solo sui file del progetto. Chiede per l'impianto.",
    ModalitaAssenso.Auto => "Lavora da solo, comprese le letture dalla CPU dichiarata. Chiede per le manovre.",
    ModalitaAssenso.Tutto => "Prosegue senza conferme anche con gli import nella copia TIA. Le operazioni sul PLC restano da autorizzare.",
    ModalitaAssenso.Officina => "Il banco di casa: un sì per blocco invece di un sì per giro. Le manovre e gli OB restano da autorizzare ogni volta.",
    _ => "",
  };
}

public sealed class ModalitaDiProgetto
{
  private readonly ZalvoroStore _store;
  private readonly IClock _clock;

  public ModalitaDiProgetto(ZalvoroStore store, IClock clock)
  {
    _store = store;
    _clock = clock;
    // The table is created when the object is built, so Per and Imposta can run right away; IF NOT
    // EXISTS makes building it again harmless.
    _store.InTransazione((cn, tx) =>
    {
      using var c = cn.CreateCommand();
      c.Transaction = tx;
      c.CommandText = """
        CREATE TABLE IF NOT EXISTS modalita_assenso (
            project_id TEXT PRIMARY KEY,
            modalita TEXT NOT NULL,
            impostata_il TEXT NOT NULL
        );
        """;
      c.ExecuteNonQuery();
      return 0;
    });
  }

  public ModalitaAssenso Per(string projectId) => _store.InLettura(cn =>
  {
    using var cmd = cn.CreateCommand();
    cmd.CommandText = "SELECT modalita FROM modalita_assenso WHERE project_id=$p;";
    cmd.Parameters.AddWithValue("$p", projectId);
    // A missing row, or stored text that does not parse as a mode, gives Manuale, which asks
    // before anything that is not reading.
    return cmd.ExecuteScalar() is string s && Enum.TryParse<ModalitaAssenso>(s, out var m)
      ? m : ModalitaAssenso.Manuale;
  });

  public void Imposta(string projectId, ModalitaAssenso modalita) => _store.InTransazione((cn, tx) =>
  {
    using var cmd = cn.CreateCommand();
    cmd.Transaction = tx;
    // An upsert keyed on project_id, so there is one row per project and a second call replaces
    // both the mode and the time.
    cmd.CommandText = """
      INSERT INTO modalita_assenso (project_id, modalita, impostata_il) VALUES ($p, $m, $q)
      ON CONFLICT(project_id) DO UPDATE SET modalita=$m, impostata_il=$q;
      """;
    cmd.Parameters.AddWithValue("$p", projectId);
    cmd.Parameters.AddWithValue("$m", modalita.ToString());
    // Writes the injected clock's time in the round-trip "o" format.
    cmd.Parameters.AddWithValue("$q", _clock.Now.ToString("o"));
    cmd.ExecuteNonQuery();
    return 0;
  });
}

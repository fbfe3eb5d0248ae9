/*
 * Adds the edition and its caps to licenze. edizione is either '' or «touch», the two values named
 * in the script. limite_plc and limite_tag hold the caps.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// L'edizione e i limiti dell'edizione touch.
///
/// «touch» è un'edizione di Quaravia, non un prodotto a parte: la licenza di una macchina da
/// controllo la emette il PORTALE sulla stessa chiave e sullo stesso diagramma. Perciò la
/// riga non nasce «fuori catalogo» come le cedole di Zalvoro: una licenza touch vale qualcosa
/// soltanto entro i limiti che porta scritti, e a portarli deve essere chi la FIRMA, non chi
/// la usa.
///
/// I limiti sono quelli oltre cui il runtime non va. Possono stare sotto quelli del
/// tipo di macchina, mai sopra — lo dice
/// il portale quando emette, e il runtime lo ripete quando la riceve.
/// </summary>
public sealed class M014EdizioneTouch : MigrazioneSql
{
    public override int Numero => 14;
    public override string Nome => "edizione touch di Quaravia: edizione e limiti di PLC e tag";

    /// <summary>
    /// All three columns are NOT NULL with defaults, so every existing licence becomes edizione ''
    /// with both limits 0, which the script treats as no limit. A touch licence issued with, for
    /// example, limite_plc 2 and limite_tag 500 keeps those two numbers on its own row. No CHECK
    /// ties the limits to the edition.
    /// </summary>
    protected override string Sql =>
        "-- Vuota = Quaravia completo o Zalvoro; «touch» = il runtime dei pannelli.\n" +
        "ALTER TABLE licenze ADD COLUMN edizione TEXT NOT NULL DEFAULT '';\n" +
        "-- 0 = nessun limite. Una touch porta i limiti del giorno in cui è stata emessa.\n" +
        "ALTER TABLE licenze ADD COLUMN limite_plc INTEGER NOT NULL DEFAULT 0;\n" +
        "ALTER TABLE licenze ADD COLUMN limite_tag INTEGER NOT NULL DEFAULT 0;";
}

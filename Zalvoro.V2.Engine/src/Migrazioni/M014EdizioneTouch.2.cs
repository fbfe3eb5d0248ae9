namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// La colonna «edizione» e i due limiti di runtime dell'edizione touch di Quaravia: il numero di
/// PLC e il numero di tag.
///
/// Le licenze gia' emesse prendono i valori predefiniti: edizione vuota e limiti a zero, cioe'
/// nessun limite.
/// </summary>
public sealed class M014EdizioneTouch : MigrazioneSql
{
    public override int Numero => 14;
    public override string Nome => "edizione touch di Quaravia: edizione e limiti di PLC e tag";

    protected override string Sql => """
        -- Vuota = Quaravia completo o Zalvoro; «touch» = il runtime dei pannelli.
        ALTER TABLE licenze ADD COLUMN edizione TEXT NOT NULL DEFAULT '';
        -- 0 = nessun limite. Una touch porta i limiti del giorno in cui è stata emessa.
        ALTER TABLE licenze ADD COLUMN limite_plc INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE licenze ADD COLUMN limite_tag INTEGER NOT NULL DEFAULT 0;
        """;
}

namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Il costruttore dei PLC della commessa.
///
/// Una colonna per la commessa, NOT NULL con default 'siemens' per le commesse gia' create.
/// </summary>
public sealed class M015Costruttore : MigrazioneSql
{
    public override int Numero => 15;
    public override string Nome => "costruttore dei PLC della commessa";

    protected override string Sql => """
        ALTER TABLE projects ADD COLUMN costruttore TEXT NOT NULL DEFAULT 'siemens';
        """;
}

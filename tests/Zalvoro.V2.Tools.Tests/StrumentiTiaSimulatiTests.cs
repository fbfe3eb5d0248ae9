/*
 * Drives the TIA tools against SimulatedTiaEnvironment, set up with two open sessions: pid 22384
 * on the working copy under copie and pid 16528 on a different project path. Attaching needs a pid
 * and a project path that belong together. Compiling is allowed only on a working-copy session.
 * Snapshots of the software can be compared only when both come from the same CPU.
 */
namespace Zalvoro.V2.Tools.Tests;

public class StrumentiTiaSimulatiTests
{
    [Fact]
    public async Task Collega_elenca_i_blocchi_e_compila_la_copia_di_lavoro()
    {
        using var p = new ProgettoDiProva();
        var copia = Path.Combine(p.Radice, "copie", "Copia_Lavoro.ap20");
        var env = SimulatedTiaEnvironment.WithTwoOpenSessions(copia, "20");
        // With one failure armed, the first compile reports 2 errors and the next one succeeds
        // with 0 errors and the state Compiled.
        env.FailCompilesBeforeSuccess = 1;

        var sessioni = ProgettoDiProva.Json(await p.Esegui(new TiaListSessionsTool(env), new { }));
        Assert.True(sessioni.GetProperty("simulato").GetBoolean());

        var collega = await p.Esegui(new TiaAttachTool(env), new { pid = 22384, percorso_progetto = copia });
        Assert.True(collega.Ok, collega.Error);

        var blocchi = await p.Esegui(new TiaListBlocksTool(env), new { id_dispositivo = "CPU_A", tipo = "FC" });
        Assert.True(blocchi.Ok, blocchi.Error);
        var nomi = ProgettoDiProva.Json(blocchi).GetProperty("blocchi").EnumerateArray().Select(b => b.GetProperty("name").GetString()).ToList();
        Assert.Equal(new[] { "FC_MOTOR_OUTPUTS", "FC_VALVE_OUTPUTS" }, nomi);

        var prima = ProgettoDiProva.Json(await p.Esegui(new TiaCompileTool(env), new { id_dispositivo = "CPU_A" }));
        Assert.Equal(2, prima.GetProperty("errori").GetInt32());
        var seconda = ProgettoDiProva.Json(await p.Esegui(new TiaCompileTool(env), new { id_dispositivo = "CPU_A" }));
        Assert.Equal(0, seconda.GetProperty("errori").GetInt32());
        Assert.Equal("Compiled", seconda.GetProperty("statoDelLavoro").GetString());
    }

    [Fact]
    public async Task Non_compila_la_sessione_che_non_e_copia_di_lavoro_e_non_collega_pid_e_percorso_discordi()
    {
        using var p = new ProgettoDiProva();
        var copia = Path.Combine(p.Radice, "copie", "Copia_Lavoro.ap20");
        var env = SimulatedTiaEnvironment.WithTwoOpenSessions(copia, "20");

        // Pid 16528 belongs to the other session, so pairing it with the working-copy path is
        // refused.
        var discordi = await p.Esegui(new TiaAttachTool(env), new { pid = 16528, percorso_progetto = copia });
        Assert.False(discordi.Ok);

        // The original session's real path is read back from the environment, so this attach
        // succeeds and only the compile check is left to fail.
        var originale = env.Sessioni().Single(s => s.Pid == 16528);
        Assert.True((await p.Esegui(new TiaAttachTool(env), new { pid = 16528, percorso_progetto = originale.ProjectPath })).Ok);
        var compila = await p.Esegui(new TiaCompileTool(env), new { id_dispositivo = "CPU_A" });
        Assert.False(compila.Ok);
        Assert.Contains("copia di lavoro", compila.Error);
    }
}

public class FotografieTiaTests
{
    [Fact]
    public async Task Due_fotografie_della_stessa_cpu_si_confrontano_e_una_cpu_diversa_no()
    {
        using var p = new ProgettoDiProva();
        var copia = Path.Combine(p.Radice, "copie", "Copia_Lavoro.ap20");
        var env = SimulatedTiaEnvironment.WithTwoOpenSessions(copia, "20");
        Assert.True((await p.Esegui(new TiaAttachTool(env), new { pid = 22384, percorso_progetto = copia })).Ok);
        var foto = new TiaFotografaSoftwareTool(env, new Orologio());
        // The snapshot result gives a path starting with "prove/"; the range slice drops that
        // prefix before the path is handed to the compare tool.
        string Manifest(Zalvoro.V2.Core.ToolResult r) => ProgettoDiProva.Json(r).GetProperty("fotografia").GetString()!["prove/".Length..];

        var a = await p.Esegui(foto, new { id_dispositivo = "CPU_A" });
        var b = await p.Esegui(foto, new { id_dispositivo = "CPU_A" });
        var c = await p.Esegui(foto, new { id_dispositivo = "CPU_B" });
        Assert.True(a.Ok && b.Ok && c.Ok);

        var confronto = await p.Esegui(new TiaConfrontaFotografieTool(), new { prima = Manifest(a), dopo = Manifest(b) });
        Assert.True(confronto.Ok, confronto.Error);
        var j = ProgettoDiProva.Json(confronto);
        Assert.True(j.GetProperty("confrontoCompleto").GetBoolean());
        // Two snapshots of CPU_A taken one after the other must compare as complete, with every
        // entry invariato.
        Assert.All(j.GetProperty("pagina").EnumerateArray(), x => Assert.Equal("invariato", x.GetProperty("esito").GetString()));

        var altraCpu = await p.Esegui(new TiaConfrontaFotografieTool(), new { prima = Manifest(a), dopo = Manifest(c) });
        Assert.False(altraCpu.Ok);
    }
}

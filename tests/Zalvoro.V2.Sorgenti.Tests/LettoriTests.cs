/*
 * Tests the PLC source readers and helpers. An L5X routine produced by the generator must read
 * back as a single ST routine with no observations. A CODESYS POU is split into declaration and
 * implementation and recombined without change, and malformed POUs are refused with a reason. The
 * tests also parse GVL variable declarations, read positions in CODESYS messages, and check text
 * in RLL rungs and Control Expert ST sections.
 */
using Zalvoro.V2.Sorgenti;
using Zalvoro.V2.Sorgenti.Codesys;
using Zalvoro.V2.Sorgenti.ControlExpert;
using Zalvoro.V2.Sorgenti.Logix;

namespace Zalvoro.V2.Sorgenti.Tests;

public class LettoriTests
{
    [Fact]
    public void UnaRoutineGenerataSiRileggeDalLettoreL5x()
    {
        var ctx = new ContestoL5x { Controller = "Linea1", RevisioneSoftware = "37.00", Autore = "test", Quando = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero) };
        var l5x = GeneratoreL5x.Routine(ctx, "MainProgram",
            new RoutineSt { Nome = "Conteggio", Descrizione = "conta", Corpo = "IF Avvio THEN\n  Pezzi := Pezzi + 1;\nEND_IF;\n" });

        var lettore = new LettoreL5x();
        var d = Assert.Single(lettore.Dichiarazioni(l5x));
        Assert.Equal(("ROUTINE", "Conteggio", "ST"), (d.Tipo, d.Nome, d.Linguaggio));
        Assert.Empty(lettore.Osservazioni(l5x));
    }

    [Fact]
    public void UnaPouCodesysSiDivideESiRicomponeUguale()
    {
        const string sorgente = "FUNCTION_BLOCK FB_Nastro EXTENDS FB_Base\nVAR_INPUT\n  bAvvio : BOOL;\nEND_VAR\n\n(* corpo *)\nIF bAvvio THEN\n  nPezzi := nPezzi + 1;\nEND_IF\nEND_FUNCTION_BLOCK\n";

        var lettore = new LettoreStCodesys();
        Assert.Equal("FB_Nastro", Assert.Single(lettore.Dichiarazioni(sorgente)).Nome);
        Assert.Empty(lettore.Osservazioni(sorgente));

        var pou = StCodesys.Dividi(sorgente);
        Assert.Equal("FUNCTION_BLOCK", pou.Tipo);
        // The declaration ends at `END_VAR`. The blank line after it belongs to neither part.
        Assert.Equal("FUNCTION_BLOCK FB_Nastro EXTENDS FB_Base\nVAR_INPUT\n  bAvvio : BOOL;\nEND_VAR", pou.Dichiarazione);
        Assert.Equal(6, pou.RigaImplementazione);
        Assert.StartsWith("(* corpo *)\nIF bAvvio", pou.Implementazione);
        // The closing `END_FUNCTION_BLOCK` is kept out of the implementation.
        Assert.EndsWith("END_IF", pou.Implementazione);

        // Round trip: composing the two parts and splitting again must give back exactly the same
        // declaration and implementation.
        var ricomposto = StCodesys.Dividi(StCodesys.Componi(pou.Dichiarazione, pou.Implementazione, "FunctionBlock"));
        Assert.Equal((pou.Dichiarazione, pou.Implementazione), (ricomposto.Dichiarazione, ricomposto.Implementazione));
    }

    [Theory]
    [InlineData("FUNCTION_BLOCK FB_A\nVAR\n  x : INT;\nEND_VAR\nx := 1;\nMETHOD M : BOOL\n", "METHOD")]
    [InlineData("PROGRAM P\nVAR\n  x : INT;\nx := 1;\n", "END_VAR")]
    [InlineData("FUNCTION F\nVAR_INPUT\n a : INT;\nEND_VAR\nF := a;\n", "tipo di ritorno")]
    [InlineData("PROGRAM P\nIF x THEN\n  y := 1;\nEND_PROGRAM\n", "END_IF")]
    public void UnaPouMalformataNonSiImporta(string sorgente, string motivo)
    {
        var pou = StCodesys.Dividi(sorgente);
        Assert.False(pou.Importabile);
        Assert.Contains(pou.Osservazioni, o => o.Contains(motivo));
    }

    [Fact]
    public void LeVariabiliDiUnaGvlPortanoIndirizzoTipoECommento()
    {
        var v = VariabiliSt.Leggi("{attribute 'qualified_only'}\nVAR_GLOBAL\n  // pulsante di marcia\n  bMarcia AT %IX0.0 : BOOL;\n  a, b : ARRAY[1..2] OF INT := [1, 2]; (* coppia *)\n  sNome : STRING(20) := 'x;y';\nEND_VAR\n");

        // `a, b` yields two variables. The `;` inside `'x;y'` does not end the `sNome`
        // declaration.
        Assert.Equal(new[] { "bMarcia", "a", "b", "sNome" }, v.Select(x => x.Nome));
        Assert.Equal(("BOOL", "%IX0.0", "pulsante di marcia"), (v[0].Tipo, v[0].Indirizzo, v[0].Commento));
        // Index 2 is `b`. It shares the type of `a`, drops the `:= [1, 2]` initializer, has no
        // `AT` address, and takes the block comment after the declaration.
        Assert.Equal(("ARRAY[1..2] OF INT", "", "coppia"), (v[2].Tipo, v[2].Indirizzo, v[2].Commento));
        Assert.Equal("STRING(20)", v[3].Tipo);
    }

    [Fact]
    public void LaPosizioneDiUnMessaggioDaRigaColonnaEParte()
    {
        PosizioneCodesys.Leggi("Line 12, Column 5 (Impl)", out var riga, out var colonna, out var oggetto);
        Assert.Equal((12, 5, "Impl"), (riga, colonna, oggetto));
        PosizioneCodesys.Leggi("", out riga, out colonna, out _);
        // An empty message yields no line and no column instead of failing.
        Assert.Equal((null, null), (riga, colonna));
    }

    [Fact]
    public void UnaParolaFuoriDaUnIstruzioneInUnRungSiSegnala()
    {
        Assert.Empty(LettoreRll.Controlla("XIC(Avvio) OTE(Motore)"));
        // The bare word `Avvio` before the first instruction is reported.
        Assert.Contains(LettoreRll.Controlla("Avvio XIC(Avvio)OTE(Motore)"), e => e.StartsWith("testo fuori"));
    }

    [Fact]
    public void UnaSezioneControlExpertConBlocchiVarVieneRifiutata()
    {
        Assert.Empty(StControlExpert.Controlla("IF a THEN\n  b := 1;\nEND_IF;\n"));
        Assert.Contains(StControlExpert.Controlla("VAR\n  b : INT;\nEND_VAR\nb := 1;\n"), e => e.StartsWith("riga 1: «VAR»"));
    }
}

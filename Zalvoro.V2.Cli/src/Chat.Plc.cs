/*
 * Handles the /plc command: it shows the declared PLC, removes it, declares one from a JSON file,
 * or runs a read-only test from such a file.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Cli;

public sealed partial class Chat
{
    /// <summary>
    /// /plc: senza argomenti mostra il PLC dichiarato; «configura file.json» lo dichiara per la
    /// commessa aperta, «rimuovi» lo toglie, «test file.json [indirizzo tipo]» prova il
    /// collegamento in sola lettura senza dichiarare nulla.
    /// </summary>
    private async Task Plc(Comando c, CancellationToken ct)
    {
        // Every verb needs an open project, including test, which passes the project id.
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        var verbo = (c.Arg(0) ?? "").ToLowerInvariant();
        switch (verbo)
        {
            case "":
                MostraCpu(silenzioso: false);
                return;
            case "rimuovi":
                _wb.RimuoviPlc(_progetto.ProjectId);
                _term.Riga(_p.Tinta(Grigio, "  Connessione PLC rimossa. Nessuna lettura reale configurata."));
                return;
            case "configura":
            case "test":
                break;
            default:
                Avviso("Serve: /plc [configura file.json | rimuovi | test file.json [indirizzo tipo]]");
                return;
        }
        // Only configura and test reach this point, and both need a non-empty file path.
        if (c.Arg(1) is not { Length: > 0 } file) { Avviso($"Serve: /plc {verbo} file.json"); return; }
        try
        {
            // The file is read with JsonSerializer's default options, not JsonOpts.Default. A file
            // containing JSON null becomes an ArgumentException, which the catch below reports.
            var configurazione = JsonSerializer.Deserialize<ConfigurazionePlc>(File.ReadAllText(file))
                ?? throw new ArgumentException("Il file non contiene una configurazione PLC.");
            if (verbo == "configura")
            {
                var dichiarata = _wb.DichiaraPlc(_progetto.ProjectId, configurazione, _progetto.Costruttore);
                _term.Riga(_p.Tinta(Verde, "  PLC dichiarato: " + dichiarata.Bersaglio().Bersaglio.Describe()));
                _term.Riga(_p.Tinta(Grigio, "  dichiararlo non autorizza a leggerlo: la lettura resta una lettura dal campo e chiede il tuo assenso"));
                return;
            }
            // A missing address or type is passed as an empty string.
            var esito = await _wb.ProvaPlcAsync(configurazione, c.Arg(2) ?? "", c.Arg(3) ?? "", ct, _progetto.ProjectId);
            // The result is serialized with JsonOpts.Default, then re-indented, and each line is
            // cut to fit the terminal.
            foreach (var r in Testo.JsonIndentato(JsonSerializer.Serialize(esito, JsonOpts.Default), _term.Larghezza - 4))
                _term.Riga("  " + r);
        }
        catch (Exception e) when (e is IOException or JsonException or ArgumentException or UnauthorizedAccessException)
        {
            // Only file, JSON, argument and access errors are shown as warnings, and any other
            // exception propagates.
            Avviso(e.Message);
        }
    }
}

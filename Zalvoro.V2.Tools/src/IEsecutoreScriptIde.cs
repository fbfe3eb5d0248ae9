/*
 * Runs a named operation with string fields in a working folder, under a wait limit and a write
 * flag, returning JSON. It also exposes NomeIde and a Congelato flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Zalvoro.V2.Tools;

public interface IEsecutoreScriptIde
{
    string NomeIde { get; }
    bool Congelato { get; }
    JsonElement Esegui(string operazione, IReadOnlyDictionary<string, string> campi, string cartellaEsecuzione, TimeSpan attesa, bool scrittura);
}

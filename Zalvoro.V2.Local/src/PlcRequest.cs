/*
 * Request bodies carrying a PLC configuration, one of them with explicit test authorisation.
 */
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

public sealed record PlcRequest(string Costruttore, ConfigurazionePlc Configurazione);
public sealed record TestPlcRequest(ConfigurazionePlc Configurazione, bool AutorizzoTest, string? Indirizzo = null, string? Tipo = null);

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalvoro.V2.Codex;

namespace Zalvoro.V2.Local;

/// <summary>
/// File da dare a una conversazione con la chat, con la sua dimensione e se è un'immagine.
/// </summary>
public sealed record AllegatoDiChat(string Nome, string Percorso, long Byte, bool Immagine);

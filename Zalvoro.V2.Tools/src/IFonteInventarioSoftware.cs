/*
 * Source for a software inventory: platform checks, special and PATH folders, cancellable registry
 * hints and subfolder searches by pattern, and observations of single files.
 */
namespace Zalvoro.V2.Tools;
using System; using System.Collections.Generic; using System.Threading;
public interface IFonteInventarioSoftware{ bool Windows{get;}string Piattaforma{get;}string Cartella(Environment.SpecialFolder tipo);IReadOnlyList<string> CartellePath();IEnumerable<IndizioRegistroSoftware> Registro(CancellationToken ct);IEnumerable<string> Sottocartelle(string radice,string modello,CancellationToken ct);FileSoftwareOsservato File(string percorso);}

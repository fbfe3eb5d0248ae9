namespace Zalvoro.V2.Tools;

/// <summary>Marca gli strumenti che trasferiscono verso il PLC (download su CPU).</summary>
public interface ITrasferimentoVersoIlPlc
{
}

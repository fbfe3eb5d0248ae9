// Stand-in for a PLC (a device): one program holding I/Q/M/DB memory, the CPU RUN/STOP state and a few
// named tags, listening on 127.0.0.1 and serving the client stand-ins in stubs/: S7 (Sharp7),
// Modbus TCP (FluentModbus, real Modbus TCP), OPC UA and EtherNet/IP (libplctag).
//
//   PlcFinto [--s7 PORTA] [--modbus PORTA] [--opcua PORTA] [--eip PORTA] [--opcua-utente nome:password]
//
// A protocol is served only when its port is given; port 0 lets the system choose one. When all
// listeners are up it prints one line: «PRONTO s7=… modbus=… opcua=… eip=…».
using System.Net;
using System.Net.Sockets;
using PlcFinto;

var porte = new Dictionary<string, int>();
(string, string)? utente = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var nome = args[i].TrimStart('-');
    if (nome == "opcua-utente" && args[i + 1].Split(':', 2) is [var u, var p]) { utente = (u, p); continue; }
    if (nome is not ("s7" or "modbus" or "opcua" or "eip") || !int.TryParse(args[i + 1], out var porta) || porta is < 0 or > 65535)
    {
        Console.Error.WriteLine("Uso: PlcFinto [--s7 PORTA] [--modbus PORTA] [--opcua PORTA] [--eip PORTA] [--opcua-utente nome:password]");
        return 2;
    }
    porte[nome] = porta;
}
if (porte.Count == 0)
{
    Console.Error.WriteLine("Nessuna porta indicata: uso PlcFinto --s7 PORTA --modbus PORTA --opcua PORTA --eip PORTA.");
    return 2;
}

var memoria = new Memoria();
var s7 = new ServerS7(memoria);
var modbus = new ServerModbus(memoria);
var opcua = new ServerOpcUa(memoria, utente);
var eip = new ServerEtherNetIp(memoria);
var servizi = new List<Task>();
var pronto = new List<string>();
foreach (var (nome, porta) in porte)
{
    var ascolto = new TcpListener(IPAddress.Loopback, porta);
    ascolto.Start();
    var reale = ((IPEndPoint)ascolto.LocalEndpoint).Port;
    if (nome == "opcua") opcua.Porta = reale;
    Func<TcpClient, Task> servi = nome switch
    {
        "s7" => s7.ServiAsync,
        "modbus" => modbus.ServiAsync,
        "opcua" => opcua.ServiAsync,
        _ => eip.ServiAsync,
    };
    servizi.Add(AccettaAsync(ascolto, servi));
    pronto.Add($"{nome}={reale}");
}
Console.WriteLine("PRONTO " + string.Join(' ', pronto));
Console.Out.Flush();
await Task.WhenAll(servizi);
return 0;

static async Task AccettaAsync(TcpListener ascolto, Func<TcpClient, Task> servi)
{
    while (true)
    {
        var tcp = await ascolto.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            try { await servi(tcp); }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        });
    }
}

using System.Net.WebSockets;
using System.Threading.Channels;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Zalvoro.V2.Local;

public static partial class Servizio
{
    static ModelloLocale CreaModelloLocale(IServiceProvider sp, int timeoutLocaleSecondi, int? contestoLocale)
        => new ModelloLocale(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("zalvoro-modello-locale"),
            () => sp.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "",
            TimeSpan.FromSeconds(timeoutLocaleSecondi),
            contestoLocale,
            c => sp.GetRequiredService<AiLocaleInstallazione>().GettonePer(c));
}

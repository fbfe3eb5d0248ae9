/*
 * Builds the web application around an already constructed workbench and agent composition,
 * registering both as singletons and serializing enums as strings in HTTP JSON. When root contains
 * a wwwroot folder, it is served with default documents and with the no-cache hook on every static
 * file. Without that folder, no static files are served.
 */
using Microsoft.Extensions.FileProviders;

namespace Zalvoro.V2.Local;

/// <summary>
/// L'applicazione web di <see cref="Servizio.Avvio"/>: il banco e l'agente già costruiti,
/// e l'interfaccia servita dalla cartella <c>root</c>.
/// </summary>
public static class AppWeb
{
    public static WebApplication Crea(Workbench w, ComposizioneAgente c, string root)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = root });
        builder.Services.AddSingleton(w);
        builder.Services.AddSingleton(c);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
        var app = builder.Build();
        var cartella = Path.Combine(root, "wwwroot");
        if (Directory.Exists(cartella))
        {
            var file = new PhysicalFileProvider(cartella);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = file });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = file, OnPrepareResponse = Servizio.NienteCacheSuiFileStatici });
        }
        return app;
    }
}

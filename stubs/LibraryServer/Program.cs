// Stand-in for the library's web server (book PDFs, the app-update manifest and its installer are
// all plain files): serves the files of a folder over HTTP.
// Usage: dotnet LibraryServer.dll --root <folder> --urls http://127.0.0.1:<port>
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.GetFullPath(builder.Configuration["root"] ?? ".")),
    ServeUnknownFileTypes = true
});
app.Run();

/*
 * Starts a library server as a separate dotnet process on a free loopback port, serving a temp
 * folder, then saves settings that point the library database at it. The download and update tests
 * put files into that served folder, call the app's services with the database, and check both the
 * returned results and what the database records afterwards. The constructor polls until the
 * server answers, so no test starts before it is reachable. Dispose kills the server before the
 * temp library is deleted.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ObsaRex.Models;
using ObsaRex.Services;
using Xunit;

namespace ObsaRex.Tests;

/// <summary>
/// The cloud library and the app update, as the app calls them, against the stand-in library
/// server on 127.0.0.1, with the settings pointing the app at it.
/// </summary>
[Collection(nameof(PdfFolderTests))]
public sealed class CloudLibraryTests : IDisposable
{
    private readonly TestLibrary _lib = new();
    private readonly string _served;
    private readonly string _pdfFolder;
    private readonly string _baseUrl;
    private readonly Process _server;

    public CloudLibraryTests()
    {
        // Files written to _served are fetched at the base URL plus their file name, because the
        // server is started with this folder as its root; _pdfFolder is the local folder the app
        // is told to keep PDFs in.
        _served = Directory.CreateDirectory(Path.Combine(_lib.Folder, "served")).FullName;
        _pdfFolder = Directory.CreateDirectory(Path.Combine(_lib.Folder, "PDF")).FullName;

        // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so the
        // server process can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _baseUrl = $"http://127.0.0.1:{port}";
        // The server DLL path comes from the build metadata recorded in the test assembly. Its
        // standard output is redirected and drained asynchronously on the next line so that its
        // logging cannot fill the pipe.
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{TestLibrary.BuildPath("LibraryServerDll")}\" --root \"{_served}\" --urls {_baseUrl}") { RedirectStandardOutput = true })!;
        _server.BeginOutputReadLine();
        using var http = new HttpClient();
        // Any HTTP response ends the wait. A refused connection surfaces from Wait() as an
        // AggregateException and is retried every 100 ms while i is below 100. On the attempt
        // where i is 100 the exception escapes and the constructor fails.
        for (int i = 0; ; i++)
        {
            try { http.GetAsync(_baseUrl).Wait(); break; }
            catch (AggregateException) when (i < 100) { Thread.Sleep(100); }
        }

        // These three settings are how the tests steer the services: the cloud base URL, the
        // update manifest URL on the same server, and the local PDF folder that downloads go to.
        _lib.Database.SaveSetting("CloudLibraryBaseUrl", _baseUrl);
        _lib.Database.SaveSetting("AppUpdateManifestUrl", _baseUrl + "/app-update.json");
        _lib.Database.SaveSetting("PdfFolderPath", _pdfFolder);
    }

    public void Dispose()
    {
        // The process is waited on after Kill so that it has exited before the temp library
        // folder, which holds the served files, is removed.
        _server.Kill();
        _server.WaitForExit();
        _lib.Dispose();
    }

    [Fact]
    public async Task MissingPdfsAreFetchedByFileNameOrIdAndTheirPathsSaved()
    {
        // None of these stored paths exist. The first book is served under its original file name,
        // the second only as its id plus .pdf, and the third under neither name.
        var byName = _lib.AddBook("الف", path: "/old/books/الف کتاب.pdf");
        var byId = _lib.AddBook("ب", path: "/old/books/ب.pdf");
        var missing = _lib.AddBook("ج", path: "/old/books/ج.pdf");
        File.WriteAllText(Path.Combine(_served, "الف کتاب.pdf"), "%PDF first");
        File.WriteAllText(Path.Combine(_served, $"{byId.Id}.pdf"), "%PDF second");

        var summary = await CloudflareLibraryService.DownloadBooksBatchAsync(new List<Book> { byName, byId, missing }, _lib.Database);

        // The expected figures are: 3 requested, 2 downloaded, 1 failed, 0 skipped. The single
        // error names the book with no served file.
        Assert.Equal((3, 2, 1, 0), (summary.TotalRequested, summary.Downloaded, summary.Failed, summary.SkippedAlreadyLocal));
        Assert.Equal(missing.Id, Assert.Single(summary.Errors).Book.Id);
        string first = Path.Combine(_pdfFolder, "الف کتاب.pdf"), second = Path.Combine(_pdfFolder, $"{byId.Id}.pdf");
        Assert.Equal("%PDF first", File.ReadAllText(first));
        Assert.Equal("%PDF second", File.ReadAllText(second));
        // Each downloaded book has its Path rewritten to the copy in the PDF folder. The failed
        // book keeps its old path.
        Assert.Equal(first, _lib.Database.GetBookById(byName.Id).Path);
        Assert.Equal(second, _lib.Database.GetBookById(byId.Id).Path);
        Assert.Equal("/old/books/ج.pdf", _lib.Database.GetBookById(missing.Id).Path);

        // A second run finds them in the PDF folder and fetches nothing.
        var again = await CloudflareLibraryService.DownloadBooksBatchAsync(new List<Book> { byName, byId }, _lib.Database);
        // Both books are now counted as already local, and none are downloaded.
        Assert.Equal((2, 0), (again.SkippedAlreadyLocal, again.Downloaded));
    }

    [Fact]
    public void UploadManifestListsEveryBookWithItsFileName()
    {
        // Two books share the file name same.pdf and one has no path at all.
        var a = _lib.AddBook("الف", path: "/x/same.pdf");
        var b = _lib.AddBook("ب", path: "/y/same.pdf");
        var c = _lib.AddBook("ج", path: "");
        string output = Path.Combine(_lib.Folder, "upload.json");

        // The return value is the number of books written to the manifest, here 3.
        Assert.Equal(3, CloudflareLibraryService.ExportUploadManifestJson(_lib.Database, output));

        var items = JsonDocument.Parse(File.ReadAllText(output)).RootElement.EnumerateArray()
            .Select(e => (e.GetProperty("id").GetInt32(), e.GetProperty("name").GetString(), e.GetProperty("fileName").GetString(),
                          e.GetProperty("remoteId").GetString(), e.GetProperty("duplicateSafe").GetBoolean()))
            .ToList();
        // The first two books keep same.pdf as fileName with duplicateSafe true. The pathless book
        // falls back to its id plus .pdf with duplicateSafe false. Every remoteId is the id plus
        // .pdf, which keeps the two same.pdf books apart.
        Assert.Equal(new[]
        {
            (a.Id, "الف", "same.pdf", $"{a.Id}.pdf", true),
            (b.Id, "ب", "same.pdf", $"{b.Id}.pdf", true),
            (c.Id, "ج", $"{c.Id}.pdf", $"{c.Id}.pdf", false)
        }, items);
    }

    [Fact]
    public async Task UpdateIsOfferedOnlyForANewerVersionAndItsInstallerIsFetched()
    {
        // The installer is copied into the served folder so that the manifest's downloadUrl
        // resolves on this server.
        File.Copy(TestLibrary.BuildPath("InstallerExe"), Path.Combine(_served, "MaktabaIlmOAdabSetup.exe"));
        string manifest = Path.Combine(_served, "app-update.json");
        // With $$, interpolation needs double braces, so the JSON's single braces stay literal.
        // The version v99.1, leading v included, is expected to count as newer.
        File.WriteAllText(manifest, $$"""{ "version": "v99.1", "downloadUrl": "{{_baseUrl}}/MaktabaIlmOAdabSetup.exe", "releaseNotes": "نیا" }""");

        var info = await AppUpdateService.CheckForUpdateAsync(_lib.Database);
        Assert.NotNull(info);
        // The version and release notes come from the manifest; the silent installer arguments are
        // expected to be --silent.
        Assert.Equal(("v99.1", "نیا", "--silent"), (info.Version, info.ReleaseNotes, info.SilentArgs));

        string installer = (await AppUpdateService.DownloadInstallerAsync(info.DownloadUrl))!;
        Assert.Equal("MaktabaIlmOAdabSetup.exe", Path.GetFileName(installer));
        // A byte-for-byte comparison with the built installer shows the download is complete. The
        // saved file keeps the name taken from the URL.
        Assert.Equal(File.ReadAllBytes(TestLibrary.BuildPath("InstallerExe")), File.ReadAllBytes(installer));

        // A manifest with version 0.9.5 and no release notes is expected to give null, meaning no
        // update is offered.
        File.WriteAllText(manifest, $$"""{ "version": "0.9.5", "downloadUrl": "{{_baseUrl}}/MaktabaIlmOAdabSetup.exe" }""");
        Assert.Null(await AppUpdateService.CheckForUpdateAsync(_lib.Database));
    }
}

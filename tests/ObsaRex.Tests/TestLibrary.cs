using System.Reflection;
using ObsaRex.Database;
using ObsaRex.Models;
using Xunit;

namespace ObsaRex.Tests;

/// <summary>
/// A temp copy of the shipped Velvivio.db, opened as the app opens it.
/// </summary>
public sealed class TestLibrary : IDisposable
{
    public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obsarex-" + Guid.NewGuid().ToString("N"))).FullName;
    public string DbPath { get; }
    public VelvivioDatabase Database { get; }

    public TestLibrary()
    {
        DbPath = Path.Combine(Folder, "Velvivio.db");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Velvivio.db"), DbPath);
        Database = new VelvivioDatabase(DbPath);
    }

    /// <summary>
    /// A path the test project's build records (InstallerExe, LibraryServerDll).
    /// </summary>
    public static string BuildPath(string key) => Path.GetFullPath(typeof(TestLibrary).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!);

    public Book AddBook(string name, string author = "مصنف", int? folderId = null, string category = "فقہ", string path = "")
    {
        var book = new Book { Name = name, Author = author, Category = category, FolderId = folderId, Path = path };
        book.Id = Database.AddBook(book);
        return book;
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>
/// PdfPathHelper caches one PDF folder for the whole process, so the tests that look up PDFs in
/// their own folders take turns.
/// </summary>
[CollectionDefinition(nameof(PdfFolderTests))]
public sealed class PdfFolderTests;

using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace ObsaRex.Tests;

/// <summary>
/// Runs the built installer as its users do, under Mono on an Xvfb display of its own.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    private static readonly string InstallerExe = TestLibrary.BuildPath("InstallerExe");

    private readonly Process _xvfb;
    private readonly string _display;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "obsarex-install-" + Guid.NewGuid().ToString("N"));

    public InstallerTests()
    {
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true })!;
        _display = ":" + _xvfb.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        _xvfb.Kill();
        _xvfb.WaitForExit();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void SilentUpdateUnpacksTheAppAndKeepsTheExistingDatabase()
    {
        using var payload = Assembly.LoadFile(InstallerExe).GetManifestResourceStream("Velvivio_Portable.zip")!;
        using var zip = new ZipArchive(payload);
        var files = zip.Entries.Where(e => e.Name != "").ToList();
        Assert.Contains(files, e => e.FullName == "ObsaRex.exe");

        RunInstallerUntil(() => files.All(IsWritten));
        Assert.True(Directory.Exists(Path.Combine(_dir, "PDF")));

        string db = Path.Combine(_dir, "Velvivio.db");
        File.WriteAllText(db, "the user's library");
        foreach (var entry in files.Where(e => e.Name != "Velvivio.db"))
            File.Delete(Path.Combine(_dir, entry.FullName));

        // Entries are written in order, so once the last one is back the database entry has had its turn.
        RunInstallerUntil(() => files.Where(e => e.Name != "Velvivio.db").All(IsWritten));
        Assert.Equal("the user's library", File.ReadAllText(db));
    }

    private bool IsWritten(ZipArchiveEntry entry)
    {
        var file = new FileInfo(Path.Combine(_dir, entry.FullName));
        return file.Exists && file.Length == entry.Length;
    }

    /// <summary>
    /// After unpacking, the installer starts ObsaRex.exe, a Windows program: here that fails with an
    /// error box, so the installer is ended here once its files are in place.
    /// </summary>
    private void RunInstallerUntil(Func<bool> done)
    {
        var psi = new ProcessStartInfo("mono", $"\"{InstallerExe}\" --silent --dir \"{_dir}\"");
        psi.Environment["DISPLAY"] = _display;
        using var installer = Process.Start(psi)!;
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "the installer did not unpack the app in time");
                Thread.Sleep(200);
            }
        }
        finally
        {
            if (!installer.HasExited) installer.Kill();
            installer.WaitForExit();
        }
    }
}

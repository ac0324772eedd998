/*
 * Downloads book PDFs from a remote library on demand and records where they were saved.
 * GetCandidateUrls builds an ordered list of URLs under the configured base URL, and
 * DownloadBookStreamingAsync tries them in turn, streaming the first success to a ".part" file,
 * moving it into the PDF folder and writing the new path to the database. DownloadBooksBatchAsync
 * skips books already on disk and downloads the rest one at a time with combined progress. The
 * static _preferIdNaming flag carries over between calls and reorders URLs after each successful
 * download. ExportUploadManifestJson separately writes a JSON listing of every book and its file
 * name.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using ObsaRex.Database;
using ObsaRex.Models;

namespace ObsaRex.Services;

/// <summary>
/// Progress data for batch PDF downloads.
/// </summary>
public class BookDownloadProgress
{
    /// <summary>
    /// 1-based within the books still to download, not within the whole selection; it is 0 with
    /// TotalCount 0 when nothing needs downloading.
    /// </summary>
    public int CurrentIndex { get; set; }
    public int TotalCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public Book? CurrentBook { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    /// <summary>
    /// Bytes of the current book only; reset to 0 when a new book starts.
    /// </summary>
    public long BytesReceived { get; set; }
    public long? TotalBytes { get; set; }
    /// <summary>
    /// Null while a book is in progress; set to its outcome in the last report for that book.
    /// </summary>
    public bool? CurrentBookSucceeded { get; set; }
}

/// <summary>
/// Result for a single book PDF download.
/// </summary>
public class BookDownloadResult
{
    public bool Success { get; set; }
    public string? LocalPath { get; set; }
    public string? ErrorMessage { get; set; }
}

public class BulkDownloadSummary
{
    /// <summary>
    /// TotalRequested equals Downloaded + SkippedAlreadyLocal + Failed when the batch runs to the
    /// end without cancellation.
    /// </summary>
    public int TotalRequested { get; set; }
    public int Downloaded { get; set; }
    public int SkippedAlreadyLocal { get; set; }
    public int Failed { get; set; }
    public bool Cancelled { get; set; }
    /// <summary>
    /// One entry per failed book with its error text; a book interrupted by cancellation gets no
    /// entry.
    /// </summary>
    public List<(Book Book, string Error)> Errors { get; } = new();
}

/// <summary>
/// On-demand book PDF retrieval from the Cloudflare Pages library.
/// </summary>
public static class CloudflareLibraryService
{
    public const string DefaultBaseUrl = "https://library.example";

    /// <summary>
    /// Every download goes through this client; pooled connections are recycled after 10 minutes,
    /// and gzip or deflate responses are decompressed automatically.
    /// </summary>
    private static readonly HttpClient _httpClient = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    })
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    // After first successful download, remember which URL pattern works:
    // true = /{id}.pdf, false = /{escaped-original-filename}.pdf
    private static bool? _preferIdNaming;

    /// <summary>
    /// Base URL for remote PDF library: the CloudLibraryBaseUrl setting, else the Cloudflare library site.
    /// </summary>
    public static string GetBaseUrl(VelvivioDatabase database)
    {
        // A null database or a blank setting gives DefaultBaseUrl; any set value is trimmed.
        var fromSettings = database?.GetSetting("CloudLibraryBaseUrl");
        return string.IsNullOrWhiteSpace(fromSettings) ? DefaultBaseUrl : fromSettings.Trim();
    }

    /// <summary>
    /// Example: a base ending in "/lib/", Id 42, Path "D:\Books\a b.pdf" and Category "Fiqh" give
    /// ".../lib/a%20b.pdf", ".../lib/42.pdf" and ".../lib/Fiqh/a%20b.pdf" in that order, with the
    /// first two swapped once _preferIdNaming is true.
    /// </summary>
    public static List<string> GetCandidateUrls(Book book, string baseUrl)
    {
        var candidates = new List<string>();
        // Trailing slashes are removed so every candidate has exactly one slash after the base.
        var normalizedBase = baseUrl.Trim().TrimEnd('/');
        var fileById = $"{normalizedBase}/{book.Id}.pdf";

        // Only the file-name part of the stored path is used; its local folders never reach the
        // URL.
        string originalFile = !string.IsNullOrWhiteSpace(book.Path)
            ? Path.GetFileName(book.Path)
            : string.Empty;

        // The name is escaped whole, so spaces and non-ASCII letters are percent-encoded and no
        // ".pdf" is added; a book with no stored path gets only the ID URL and no category URL.
        string? urlByOriginalName = !string.IsNullOrWhiteSpace(originalFile)
            ? $"{normalizedBase}/{Uri.EscapeDataString(originalFile)}"
            : null;

        string? urlByCategoryPath = null;
        if (!string.IsNullOrWhiteSpace(book.Category) && !string.IsNullOrWhiteSpace(originalFile))
        {
            // Escaping turns any "/" in the category into %2F, so the category is always one path
            // segment.
            var escapedCategory = Uri.EscapeDataString(book.Category.Trim());
            urlByCategoryPath = $"{normalizedBase}/{escapedCategory}/{Uri.EscapeDataString(originalFile)}";
        }

        // Default: original filenames first, then ID names; category path last.
        if (_preferIdNaming == true)
        {
            candidates.Add(fileById);
            if (urlByOriginalName != null)
                candidates.Add(urlByOriginalName);
        }
        else
        {
            if (urlByOriginalName != null)
                candidates.Add(urlByOriginalName);
            candidates.Add(fileById);
        }

        // The Contains check keeps the list free of duplicate entries.
        if (urlByCategoryPath != null && !candidates.Contains(urlByCategoryPath))
            candidates.Add(urlByCategoryPath);

        return candidates;
    }

    public static string GetLocalDestinationPath(Book book, string targetFolder, bool usedIdUrl = false)
    {
        // The ID name is used whenever the file came from the ID URL, so the local name matches
        // the remote one; otherwise the stored file name is kept, and the ID name is the fallback.
        string fileName = usedIdUrl
            ? $"{book.Id}.pdf"
            : (!string.IsNullOrWhiteSpace(book.Path)
                ? Path.GetFileName(book.Path)
                : $"{book.Id}.pdf");

        // Path.GetFileName returns "" for a path that ends in a separator, which lands here.
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = $"{book.Id}.pdf";

        // Each character that is invalid in a file name becomes "_".
        foreach (var invalid in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(invalid, '_');

        // E.g. "notes.txt" becomes "notes.txt.pdf", while "Book.PDF" is left as it is.
        if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            fileName += ".pdf";

        return Path.Combine(targetFolder, fileName);
    }

    /// <summary>
    /// Downloads a book PDF with progress reporting and partial-download cleanup.
    /// </summary>
    public static async Task<BookDownloadResult> DownloadBookStreamingAsync(
        Book book,
        VelvivioDatabase database,
        IProgress<(long BytesReceived, long? TotalBytes)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (book == null)
            return new BookDownloadResult { Success = false, ErrorMessage = "کتاب کی معلومات موجود نہیں ہیں۔" };

        var targetFolder = PdfPathHelper.GetTargetPdfFolder(database);
        Directory.CreateDirectory(targetFolder);

        // A PDF that already resolves on disk returns success without any network request, so a
        // batch counts it as downloaded.
        var existingResolvedPath = PdfPathHelper.ResolvePdfPath(book, database);
        if (!string.IsNullOrEmpty(existingResolvedPath) && File.Exists(existingResolvedPath))
        {
            return new BookDownloadResult { Success = true, LocalPath = existingResolvedPath };
        }

        var baseUrl = GetBaseUrl(database);
        var candidateUrls = GetCandidateUrls(book, baseUrl);
        string? lastError = null;

        foreach (var url in candidateUrls)
        {
            // Decides the local file name and the learned URL preference; an original file that is
            // itself named "{Id}.pdf" also counts as the ID URL, which gives the same local name
            // either way.
            bool isIdUrl = url.EndsWith($"/{book.Id}.pdf", StringComparison.OrdinalIgnoreCase);
            string destPath = GetLocalDestinationPath(book, targetFolder, isIdUrl);
            string tempPath = destPath + ".part";

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk instead of being buffered in memory.
                using var response = await _httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

                // A 404 or any other failure status records a reason and moves on to the next
                // candidate; if every candidate fails, only the last reason is returned.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    lastError = "فائل سرور پر موجود نہیں (404): " + Path.GetFileName(url);
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    lastError = $"سرور کی خرابی ({(int)response.StatusCode})";
                    continue;
                }

                long? totalBytes = response.Content.Headers.ContentLength;
                await using var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var localStream = new FileStream(
                    tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

                var buffer = new byte[81920];
                long totalRead = 0;
                int read;
                while ((read = await remoteStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await localStream.WriteAsync(buffer, 0, read, cancellationToken);
                    totalRead += read;
                    progress?.Report((totalRead, totalBytes));
                }
                // Closed before the move so the ".part" file is no longer locked; the later await
                // using disposal is harmless.
                await localStream.DisposeAsync();

                // Replaces any file already at the destination, since File.Move fails when the
                // destination exists.
                if (File.Exists(destPath))
                    File.Delete(destPath);
                File.Move(tempPath, destPath);

                // Remembers which URL pattern worked, so later calls in this process try that
                // pattern first.
                _preferIdNaming = isIdUrl;
                book.Path = destPath;
                // Both the in-memory book and its database row get the new path, and the resolver
                // cache is cleared so later lookups see the new file.
                database.UpdateBookPathsBatch(new List<(int Id, string Path)> { (book.Id, destPath) });
                PdfPathHelper.ClearCache();

                return new BookDownloadResult { Success = true, LocalPath = destPath };
            }
            catch (OperationCanceledException)
            {
                // Cancellation removes the partial file and is rethrown, which stops the loop
                // instead of trying the next URL.
                TryDeleteFile(tempPath);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure (network, file I/O or the database update) removes the partial
                // file and falls through to the next candidate.
                TryDeleteFile(tempPath);
                lastError = ex.Message;
            }
        }

        return new BookDownloadResult
        {
            Success = false,
            ErrorMessage = lastError ?? "ڈاؤن لوڈ ناکام رہا۔"
        };
    }

    /// <summary>
    /// Downloads multiple book PDFs sequentially with aggregated progress reporting.
    /// </summary>
    public static async Task<BulkDownloadSummary> DownloadBooksBatchAsync(
        IReadOnlyList<Book> books,
        VelvivioDatabase database,
        IProgress<BookDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Example: 5 books with 2 already on disk give SkippedAlreadyLocal 2 and a pending list of
        // 3, reported as "1 / 3" through "3 / 3".
        var summary = new BulkDownloadSummary { TotalRequested = books.Count };
        var targetFolder = PdfPathHelper.GetTargetPdfFolder(database);
        Directory.CreateDirectory(targetFolder);

        // The same dictionary goes to every availability check in this batch; its keys compare
        // case-insensitively.
        var existBuffer = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var pending = new List<Book>();

        foreach (var book in books)
        {
            if (PdfPathHelper.IsBookPdfAvailableFast(book, targetFolder, existBuffer))
            {
                summary.SkippedAlreadyLocal++;
            }
            else
            {
                pending.Add(book);
            }
        }

        // When nothing is pending, one report with TotalCount 0 is sent, and the summary returns
        // with only SkippedAlreadyLocal set.
        if (pending.Count == 0)
        {
            progress?.Report(new BookDownloadProgress
            {
                CurrentIndex = 0,
                TotalCount = 0,
                SuccessCount = 0,
                FailedCount = 0,
                StatusMessage = "تمام منتخب کتب پہلے سے ہی مکتبہ میں موجود ہیں۔"
            });
            return summary;
        }

        for (int i = 0; i < pending.Count; i++)
        {
            // Cancellation is checked before each book, so a cancel between books stops the loop
            // without an exception.
            if (cancellationToken.IsCancellationRequested)
            {
                summary.Cancelled = true;
                break;
            }

            var book = pending[i];
            int index = i + 1;

            // The start-of-book report resets the byte counts, so progress from the previous book
            // does not carry over.
            progress?.Report(new BookDownloadProgress
            {
                CurrentIndex = index,
                TotalCount = pending.Count,
                SuccessCount = summary.Downloaded,
                FailedCount = summary.Failed,
                CurrentBook = book,
                BytesReceived = 0,
                TotalBytes = null,
                StatusMessage = $"ڈاؤن لوڈ جاری ہے ({index} / {pending.Count}): {book.Name}"
            });

            try
            {
                // A per-book Progress<T> forwards byte updates into the batch reporter; it posts
                // callbacks to the synchronization context captured here, so each callback reads
                // the summary counts current at the time it runs.
                var singleProgress = new Progress<(long BytesReceived, long? TotalBytes)>(p =>
                {
                    progress?.Report(new BookDownloadProgress
                    {
                        CurrentIndex = index,
                        TotalCount = pending.Count,
                        SuccessCount = summary.Downloaded,
                        FailedCount = summary.Failed,
                        CurrentBook = book,
                        BytesReceived = p.BytesReceived,
                        TotalBytes = p.TotalBytes,
                        StatusMessage = $"ڈاؤن لوڈ جاری ہے ({index} / {pending.Count}): {book.Name}"
                    });
                });

                // Download failures come back as a result, not an exception; exceptions thrown
                // outside the method's URL loop are not caught here and end the batch.
                var result = await DownloadBookStreamingAsync(book, database, singleProgress, cancellationToken);
                if (result.Success)
                {
                    summary.Downloaded++;
                }
                else
                {
                    summary.Failed++;
                    summary.Errors.Add((book, result.ErrorMessage ?? "نامعلوم خرابی"));
                }

                progress?.Report(new BookDownloadProgress
                {
                    CurrentIndex = index,
                    TotalCount = pending.Count,
                    SuccessCount = summary.Downloaded,
                    FailedCount = summary.Failed,
                    CurrentBook = book,
                    CurrentBookSucceeded = result.Success,
                    StatusMessage = result.Success
                        ? $"مکمل ({index} / {pending.Count}): {book.Name}"
                        : $"ناکام ({index} / {pending.Count}): {book.Name}"
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a download stops the batch; the interrupted book is counted
                // neither as downloaded nor as failed.
                summary.Cancelled = true;
                break;
            }
        }

        return summary;
    }

    /// <summary>
    /// Errors while deleting are ignored, so cleanup never replaces the original exception or
    /// outcome.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup only
        }
    }

    /// <summary>
    /// Writes book_id → file name mapping for Cloudflare upload.
    /// </summary>
    public static int ExportUploadManifestJson(VelvivioDatabase database, string outputFilePath)
    {
        var books = database.GetAllBooksFlat();

        // File names from stored paths are counted case-insensitively first, so each entry can be
        // flagged when its name is shared.
        var nameCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var book in books)
        {
            var name = !string.IsNullOrWhiteSpace(book.Path) ? Path.GetFileName(book.Path) : string.Empty;
            if (string.IsNullOrEmpty(name)) continue;
            nameCounts[name] = nameCounts.TryGetValue(name, out var c) ? c + 1 : 1;
        }

        var manifestItems = books.Select(b =>
        {
            // Books without a stored path get "{Id}.pdf"; such a name is in nameCounts only if
            // another book's stored file has exactly that name.
            var name = !string.IsNullOrWhiteSpace(b.Path) ? Path.GetFileName(b.Path) : $"{b.Id}.pdf";
            // True when more than one book's stored path ends in this file name, e.g. two books
            // both stored as "index.pdf"; remoteId is "{Id}.pdf" in every case.
            bool hasDuplicate = !string.IsNullOrEmpty(name) && nameCounts.TryGetValue(name, out var count) && count > 1;
            return new
            {
                id = b.Id,
                name = b.Name,
                author = b.Author,
                category = b.Category,
                subcategory = b.Parent,
                fileName = name,
                remoteId = $"{b.Id}.pdf",
                duplicateSafe = hasDuplicate
            };
        }).ToList();

        var options = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        var json = System.Text.Json.JsonSerializer.Serialize(manifestItems, options);
        File.WriteAllText(outputFilePath, json);
        // The count equals the number of books returned by GetAllBooksFlat, since every book gets
        // an entry.
        return manifestItems.Count;
    }
}

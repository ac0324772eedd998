/*
 * Builds the Lucene index from the library's stored page text, queries it, and updates it for one
 * book; it also checks the text normalisation and snippet helpers that search relies on. The index
 * folder is at a fixed path under the app base directory. For that reason SearchTests run in a
 * collection with parallelisation off, and Dispose deletes the folder, retrying while files are
 * still held. BuildIndex comes before Search, and IndexSingleBook later refreshes one book's pages
 * in the existing index.
 */
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.SearchEngine;
using ObsaRex.Services;
using Xunit;

namespace ObsaRex.Tests;

/// <summary>
/// The Lucene index lives beside the executable, so these run alone, after the other tests.
/// </summary>
[CollectionDefinition(nameof(SearchTests), DisableParallelization = true)]
public sealed class SearchCollection;

[Collection(nameof(SearchTests))]
public sealed class SearchTests : IDisposable
{
    private readonly TestLibrary _lib = new();
    /// <summary>
    /// The fixed location of the index, removed after each test.
    /// </summary>
    private readonly string _indexPath = Path.Combine(AppContext.BaseDirectory, "LuceneIndex");

    public void Dispose()
    {
        // A page save may still be indexing its book in the background.
        for (int i = 0; Directory.Exists(_indexPath); i++)
        {
            try { Directory.Delete(_indexPath, true); }
            catch (IOException) when (i < 50) { Thread.Sleep(100); }
        }
        _lib.Dispose();
    }

    [Fact]
    public void IndexFindsAWordOnItsPageAndTakesAChangedPage()
    {
        // Other tests' page saves index their books 1 to 3 in the background; this book comes after them.
        for (int i = 0; i < 4; i++) _lib.AddBook("بھرتی " + i);
        var book = _lib.AddBook("کتاب");
        _lib.Database.SaveBookPagesBulk(book.Id, new Dictionary<int, string>
        {
            [1] = "[[H1]]مقدمہ[[/H1]]",
            [2] = "اس صفحے پر الكتاب کا ذکر ہے",
            [3] = "یہاں کچھ اور ہے"
        });
        var service = new LuceneService();
        var progress = new List<(int, int, string)>();
        // The callback receives the current count, the total and the book name for each book
        // indexed.
        service.BuildIndex(_lib.DbPath, (current, total, name) => progress.Add((current, total, name)));
        Assert.True(service.IndexExists());
        // Books with no stored page are left out.
        Assert.Equal((1, 1, "کتاب"), Assert.Single(progress));

        var books = new List<Book> { book };
        // Light-10 strips the article, and ك is read as ک.
        var hit = Assert.Single(service.Search("کتاب", books, 10));
        // The snippet is the whole page because the page is short.
        Assert.Equal((book.Id, 2, "اس صفحے پر الكتاب کا ذکر ہے"), (hit.Book.Id, hit.Page, hit.Snippet));
        Assert.Single(service.Search("مقدمہ", books, 10), r => r.Page == 1);
        // An empty book list yields no results.
        Assert.Empty(service.Search("کتاب", new List<Book>(), 10));

        _lib.Database.SaveBookPageText(book.Id, 3, "اب یہاں نماز ہے");
        // Re-indexing the book replaces its old page text, so the word removed from page 3 no
        // longer matches.
        service.IndexSingleBook(_lib.DbPath, book.Id);
        Assert.Equal(3, Assert.Single(service.Search("نماز", books, 10)).Page);
        Assert.Empty(service.Search("کچھ", books, 10));
    }

    [Fact]
    public void ExactIndexMatchesWholeWordsOnly()
    {
        var book = _lib.AddBook("کتاب");
        _lib.Database.SaveBookPageText(book.Id, 1, "الكتاب");
        // This build turns UseLight10 off, so terms are indexed without the stemming that strips
        // the article.
        new LuceneService { UseLight10 = false }.BuildIndex(_lib.DbPath, null);

        // A service left on its default searches and updates as the index was built.
        var service = new LuceneService();
        service.IndexSingleBook(_lib.DbPath, book.Id);
        // Without stemming the article stays on the indexed word, so only the full form matches,
        // with ك read as ک.
        Assert.Empty(service.Search("کتاب", new List<Book> { book }, 10));
        Assert.Single(service.Search("الکتاب", new List<Book> { book }, 10));
    }
}

public class TextRulesTests
{
    [Theory]
    [InlineData("أحمد", "احمد")]
    [InlineData("صَلَاةٌ", "صلاہ")]
    [InlineData("كتاب هذه", "کتاب ہذہ")]
    [InlineData("ـعلىٰ  ", "علی")]
    [InlineData("ABC", "abc")]
    public void ArabicTextIsNormalisedToUrduForms(string input, string expected)
    {
        Assert.Equal(expected, ArabicTextHelper.Normalize(input));
    }

    [Fact]
    public void NormalisedContainsIgnoresDiacriticsAndLetterForms()
    {
        Assert.True(ArabicTextHelper.ContainsNormalized("قال رسولُ اللّٰه", "الله"));
        Assert.False(ArabicTextHelper.ContainsNormalized("", "x"));
        // Search text that is only whitespace never matches.
        Assert.False(ArabicTextHelper.ContainsNormalized("متن", " "));
    }

    [Fact]
    public void SnippetCentresOnTheFirstWordOrFallsBackToTheStart()
    {
        string text = new string('ا', 200) + " نماز " + new string('ب', 200);
        string around = VelvivioDatabase.BuildSearchSnippet(text, "نماز روزہ");
        Assert.StartsWith("...", around);
        Assert.EndsWith("...", around);
        Assert.Contains("نماز", around);
        // Length 156 is a 150-character window around the word plus the three-dot mark at each
        // end.
        Assert.Equal(156, around.Length);

        // When the word is absent, the snippet falls back to the start of the text and newlines
        // become spaces. Text longer than 150 characters is cut to 150 and marked.
        Assert.Equal("سطر ایک سطر دو", VelvivioDatabase.BuildSearchSnippet("سطر ایک\nسطر دو", "غائب"));
        Assert.Equal(new string('ج', 150) + "...", VelvivioDatabase.BuildSearchSnippet(new string('ج', 300), "غائب"));
    }
}

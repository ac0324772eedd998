using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Ar;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Services;

namespace ObsaRex.SearchEngine
{
    /// <summary>
    /// Full-text index of the stored page text, one document per page, in the LuceneIndex folder
    /// beside the executable. Text is indexed without the formatting markers and normalised as
    /// ArabicTextHelper does, so Urdu and Arabic spellings of a letter match each other.
    /// </summary>
    public class LuceneService
    {
        private const LuceneVersion Version = LuceneVersion.LUCENE_48;
        private const string ModeKey = "mode";

        /// <summary>
        /// One writer at a time: page saves index their book on pool threads.
        /// </summary>
        private static readonly object WriteLock = new();

        private readonly string _indexPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LuceneIndex");

        /// <summary>
        /// Light-10 stemming (Arabic prefixes and suffixes are stripped) when true, else exact
        /// words. It applies to BuildIndex; the index records it, and searches and single-book
        /// updates use the mode the index was built with.
        /// </summary>
        public bool UseLight10 { get; set; } = true;

        public bool IndexExists()
        {
            using var dir = FSDirectory.Open(_indexPath);
            return DirectoryReader.IndexExists(dir);
        }

        /// <summary>
        /// Rebuilds the whole index from the database, reporting (book number, book count, book
        /// name) after each book.
        /// </summary>
        public void BuildIndex(string dbPath, Action<int, int, string> progress)
        {
            var database = new VelvivioDatabase(dbPath);
            var withText = database.GetBookIdsWithUnicode();
            var books = database.GetAllBooksFlat().Where(b => withText.Contains(b.Id)).ToList();

            lock (WriteLock)
            {
                using var dir = FSDirectory.Open(_indexPath);
                using var writer = new IndexWriter(dir, new IndexWriterConfig(Version, CreateAnalyzer(UseLight10)) { OpenMode = OpenMode.CREATE });
                for (int i = 0; i < books.Count; i++)
                {
                    AddBookPages(writer, database, books[i].Id);
                    progress?.Invoke(i + 1, books.Count, books[i].Name);
                }
                writer.SetCommitData(new Dictionary<string, string> { [ModeKey] = UseLight10 ? "light10" : "exact" });
                writer.Commit();
            }
        }

        /// <summary>
        /// Replaces one book's pages in an existing index. Without an index it does nothing, since
        /// search falls back to the database until an index is built.
        /// </summary>
        public void IndexSingleBook(string dbPath, int bookId)
        {
            lock (WriteLock)
            {
                if (!IndexExists()) return;
                var database = new VelvivioDatabase(dbPath);
                using var dir = FSDirectory.Open(_indexPath);
                using var writer = new IndexWriter(dir, new IndexWriterConfig(Version, CreateAnalyzer(IsLight10Index(dir))) { OpenMode = OpenMode.APPEND });
                writer.DeleteDocuments(new Term("bookId", bookId.ToString()));
                AddBookPages(writer, database, bookId);
                writer.Commit();
            }
        }

        /// <summary>
        /// Pages holding all the words of the query, best first, among the given books.
        /// </summary>
        public List<SearchResult> Search(string query, List<Book> allBooks, int maxResults)
        {
            var results = new List<SearchResult>();
            string normalized = ArabicTextHelper.Normalize(query);
            if (normalized.Length == 0 || allBooks == null || !IndexExists()) return results;

            var bookMap = allBooks.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());
            using var dir = FSDirectory.Open(_indexPath);
            using var reader = DirectoryReader.Open(dir);
            var searcher = new IndexSearcher(reader);
            var parser = new QueryParser(Version, "content", CreateAnalyzer(IsLight10Index(dir))) { DefaultOperator = Operator.AND };
            var parsed = parser.Parse(QueryParserBase.Escape(normalized));

            foreach (var hit in searcher.Search(parsed, maxResults).ScoreDocs)
            {
                var doc = searcher.Doc(hit.Doc);
                if (!bookMap.TryGetValue(int.Parse(doc.Get("bookId")), out var book)) continue;
                results.Add(new SearchResult
                {
                    Book = book,
                    Page = doc.GetField("page").GetInt32Value() ?? 1,
                    Snippet = VelvivioDatabase.BuildSearchSnippet(doc.Get("text"), query)
                });
            }
            return results;
        }

        private static void AddBookPages(IndexWriter writer, VelvivioDatabase database, int bookId)
        {
            var pages = database.GetAllBookPages(bookId);
            for (int i = 0; i < pages.Count; i++)
            {
                string text = WordDocumentService.StripFormattingMarkers(pages[i]);
                if (string.IsNullOrWhiteSpace(text)) continue;
                writer.AddDocument(new Document
                {
                    new StringField("bookId", bookId.ToString(), Field.Store.YES),
                    new StoredField("page", i + 1),
                    new StoredField("text", text),
                    new TextField("content", ArabicTextHelper.Normalize(text), Field.Store.NO)
                });
            }
        }

        private static bool IsLight10Index(Lucene.Net.Store.Directory dir)
        {
            var commit = DirectoryReader.ListCommits(dir).Last();
            return !commit.UserData.TryGetValue(ModeKey, out var mode) || mode != "exact";
        }

        private static Analyzer CreateAnalyzer(bool light10) =>
            light10 ? new ArabicAnalyzer(Version) : new StandardAnalyzer(Version, CharArraySet.Empty);
    }
}

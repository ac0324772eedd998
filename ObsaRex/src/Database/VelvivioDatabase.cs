/*
 * Stores and reads all of a book library's local data in one SQLite file: recently opened books,
 * shelf status and favourites, settings, author biographies, a folder tree, per-book page-text
 * tables named B plus the book id, tables of contents, search history, saved searches, notes,
 * bookmarks and tags. Methods that touch the database build a short-lived connection from the one
 * connection string, so no connection stays open between calls. The constructor runs
 * InitializeTables before anything else, creating missing tables and applying column migrations.
 * Every change to page text ends by queueing a background Lucene reindex of that book.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dapper;
using ObsaRex.Models;
using ObsaRex.SearchEngine;
using ObsaRex.Services;

namespace ObsaRex.Database
{
    /// <summary>
    /// Most methods fall into two groups by how they handle failure: shelf, recent-book and setting
    /// methods swallow exceptions and return a default, while folder, page, note and bookmark
    /// methods let exceptions reach the caller.
    /// </summary>
    public class VelvivioDatabase
    {
        /// <summary>
        /// Row shape for SearchHistory. Dapper fills it by column name in GetSearchHistory. Scope
        /// starts as "All", the same value as the column default.
        /// </summary>
        public class SearchHistoryItem
        {
            public int Id { get; set; }
            public string Query { get; set; } = "";
            public string Scope { get; set; } = "All";
            public DateTime SearchedAt { get; set; }
        }

        /// <summary>
        /// One row of SavedSearches. ResultsJson holds the list of SavedResultEntry that
        /// SaveSearchResults writes and ParseSavedSearchResults reads back.
        /// </summary>
        public class SavedSearchItem
        {
            public int Id { get; set; }
            public string Title { get; set; } = "";
            public string Query { get; set; } = "";
            public string ResultsJson { get; set; } = "";
            public int ResultCount { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Compact JSON form of one saved hit. It keeps only BookId, not the whole Book, so on load
        /// the hits are rebuilt against the current book list and entries for books no longer in
        /// that list are dropped.
        /// </summary>
        private class SavedResultEntry
        {
            public int BookId { get; set; }
            public int Page { get; set; }
            public string Snippet { get; set; } = "";
            public string SearchQuery { get; set; } = "";
            /// <summary>
            /// This initial label matches the fallback in SaveSearchResults, so an entry
            /// deserialized without a MatchType property still carries it.
            /// </summary>
            public string MatchType { get; set; } = "متن";
        }

        /// <summary>
        /// Built once in the constructor; every connection in the class is opened from this string.
        /// </summary>
        private readonly string connectionString;
        /// <summary>
        /// Kept public and handed to LuceneService.IndexSingleBook by the background reindex after
        /// page edits.
        /// </summary>
        public string DbPath { get; }

        /// <summary>
        /// Runs once per process, before any SqliteConnection of this type is made, to set up the
        /// SQLitePCL native provider. Any exception is swallowed, so type initialisation cannot
        /// fail at this step.
        /// </summary>
        static VelvivioDatabase()
        {
            try
            {
                SQLitePCL.Batteries_V2.Init();
            }
            catch { }
        }

        public VelvivioDatabase(string dbPath)
        {
            DbPath = dbPath;
            // Only Data Source is set, so Microsoft.Data.Sqlite uses its default open mode, which
            // creates the file if it does not exist yet.
            connectionString = $"Data Source={dbPath};";
            // The schema is prepared inside the constructor, so the tables exist before any other
            // method runs. Exceptions that InitializeTables does not catch propagate out of the
            // constructor.
            InitializeTables();
        }

        /// <summary>
        /// The order of steps matters. Tables are created first with CREATE TABLE IF NOT EXISTS.
        /// Column migrations follow, each inside a try block that fails quietly once the column
        /// exists. Then folders are seeded from ARABICBOOK, and last the ParentId and FolderId
        /// links are backfilled from the seeded names. Running it again on the same file changes
        /// only rows that are still unlinked.
        /// </summary>
        private void InitializeTables()
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();

            // One row per book, keyed by BookId, so SaveRecentBook can upsert on that key.
            // LastOpened gives the newest-first order used by GetRecentBooks.
            string createRecentQuery = @"
                    CREATE TABLE IF NOT EXISTS RecentBooks (
                        BookId INTEGER PRIMARY KEY,
                        BookName TEXT NOT NULL,
                        AuthorName TEXT,
                        BookPath TEXT NOT NULL,
                        LastPage INTEGER NOT NULL,
                        LastOpened DATETIME NOT NULL
                    )";
            connection.Execute(createRecentQuery);

            // IsFavorite and Status are independent. A row can be a favourite while its Status is
            // Reading, and ToggleFavorite relies on that to decide whether to delete the row or
            // only flip the flag.
            string createShelfQuery = @"
                    CREATE TABLE IF NOT EXISTS BookShelves (
                        BookId INTEGER PRIMARY KEY,
                        IsFavorite INTEGER NOT NULL DEFAULT 1,
                        Status TEXT NOT NULL DEFAULT 'Favorite',
                        AddedDate DATETIME NOT NULL,
                        LastUpdated DATETIME NOT NULL,
                        Notes TEXT
                    )";
            connection.Execute(createShelfQuery);

            // Drop an old Notes table whose schema references the Books table
            try
            {
                // Reads the stored CREATE statement text of any existing Notes table from
                // sqlite_master. The result is null when the table does not exist.
                var tableInfo = connection.QueryFirstOrDefault<string>("SELECT sql FROM sqlite_master WHERE type='table' AND name='Notes'");
                // Because && binds tighter than ||, this reads as (exists and references Books) or
                // (exists and references main.Books). The table is dropped only in that case and
                // is then recreated below without the reference, with no rows.
                if (tableInfo != null && tableInfo.Contains("REFERENCES Books") || tableInfo != null && tableInfo.Contains("REFERENCES main.Books"))
                {
                    connection.Execute("DROP TABLE IF EXISTS Notes");
                }
            }
            catch { }

            // Notes Table
            string createNotesQuery = @"
                      CREATE TABLE IF NOT EXISTS Notes (
                          Id INTEGER PRIMARY KEY AUTOINCREMENT,
                          BookId INTEGER NOT NULL,
                          PageNumber INTEGER NOT NULL,
                          Content TEXT NOT NULL,
                          Tags TEXT,
                          Color TEXT,
                          CreatedDate DATETIME NOT NULL,
                          UpdatedDate DATETIME NOT NULL
                      )";
            // The new Notes table has no foreign key. Rows whose book has left ARABICBOOK stay in
            // the table, but the note queries below join on ARABICBOOK and so leave them out.
            connection.Execute(createNotesQuery);

            // Bookmarks Table
            string createBookmarksQuery = @"
                      CREATE TABLE IF NOT EXISTS Bookmarks (
                          Id INTEGER PRIMARY KEY AUTOINCREMENT,
                          BookId INTEGER NOT NULL,
                          PageNumber INTEGER NOT NULL,
                          Title TEXT NOT NULL,
                          Tags TEXT,
                          Color TEXT,
                          CreatedDate DATETIME NOT NULL
                      )";
            // Same layout as Notes minus UpdatedDate. Bookmark edits change only title, tags and
            // colour.
            connection.Execute(createBookmarksQuery);

            // Safe database schema migration for AuthorName column
            try
            {
                // On a table just created above, the column already exists, so the ALTER throws
                // and is ignored. It adds the column only to older RecentBooks tables.
                connection.Execute("ALTER TABLE RecentBooks ADD COLUMN AuthorName TEXT;");
            }
            catch { }
            // Plain key/value store used by GetSetting and SaveSetting. Key is the primary key, so
            // SaveSetting can upsert on it.
            string createAppSettingsQuery = @"
                    CREATE TABLE IF NOT EXISTS AppSettings (
                        Key TEXT PRIMARY KEY,
                        Value TEXT
                    )";
            connection.Execute(createAppSettingsQuery);

            // Authors Table (for local storage and addition of biography)
            string createAuthorsQuery = @"
                    CREATE TABLE IF NOT EXISTS Authors (
                        Name TEXT PRIMARY KEY,
                        Biography TEXT
                    )";
            // Keyed by the exact author name string, which is also how SaveAuthorBiography and
            // GetAuthorBiography look rows up.
            connection.Execute(createAuthorsQuery);

            // Local Library Folders Table (for custom library organization)
            string createLibraryFoldersQuery = @"
                    CREATE TABLE IF NOT EXISTS LibraryFolders (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Name TEXT NOT NULL,
                        ParentName TEXT,
                        ParentId INTEGER,
                        SortOrder INTEGER NOT NULL,
                        IsMainFolder INTEGER NOT NULL DEFAULT 0
                    )";
            // Folders link to parents in two ways. ParentName is a name link filled only by the
            // seeding step below. ParentId is the numeric link the tree builders and folder
            // methods use. The seeding insert does not set ParentId; the backfill UPDATE further
            // down fills it.
            connection.Execute(createLibraryFoldersQuery);

            // Local TOC Table (for custom book TOC)
            string createTocQuery = @"
                    CREATE TABLE IF NOT EXISTS BookTOC (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        BookId INTEGER NOT NULL,
                        ParentId INTEGER,
                        Title TEXT NOT NULL,
                        PageNumber INTEGER NOT NULL,
                        IsFolder INTEGER NOT NULL DEFAULT 0
                    )";
            // The create statement has no SortOrder column. The migration below adds it, so new
            // and old databases both pass through that ALTER once.
            connection.Execute(createTocQuery);

            // Per-book PDF page mapping settings
            string createBookPageSettingsQuery = @"
                    CREATE TABLE IF NOT EXISTS BookPageSettings (
                        BookId INTEGER PRIMARY KEY,
                        StartPdfPage INTEGER NOT NULL DEFAULT 1
                    )";
            // One row per book holding the PDF page on which its text pages start. Readers treat a
            // missing row as 1.
            connection.Execute(createBookPageSettingsQuery);

            // Search Database Tables
            string createSearchHistoryQuery = @"
                    CREATE TABLE IF NOT EXISTS SearchHistory (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Query TEXT NOT NULL,
                        Scope TEXT NOT NULL DEFAULT 'All',
                        SearchedAt DATETIME NOT NULL
                    )";
            connection.Execute(createSearchHistoryQuery);

            // ResultsJson stores the whole result list as one JSON array, and ResultCount caches
            // its length at save time.
            string createSavedSearchesQuery = @"
                    CREATE TABLE IF NOT EXISTS SavedSearches (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Title TEXT NOT NULL,
                        Query TEXT NOT NULL,
                        ResultsJson TEXT NOT NULL,
                        ResultCount INTEGER NOT NULL DEFAULT 0,
                        CreatedAt DATETIME NOT NULL
                    )";
            connection.Execute(createSavedSearchesQuery);

            // Safe schema migration for existing databases
            try
            {
                // Adds ParentId only to LibraryFolders tables created before that column existed.
                // On newer tables the ALTER throws and is ignored.
                connection.Execute("ALTER TABLE LibraryFolders ADD COLUMN ParentId INTEGER;");
            }
            catch { }

            try
            {
                // The create statement lacks SortOrder, so the first run on any database succeeds
                // here. The following UPDATE runs only on that first success, because later runs
                // throw on the ALTER before reaching it. It gives rows an order of page first,
                // then insertion: PageNumber 3 with Id 17 becomes 300017, which sorts after every
                // row on page 2.
                connection.Execute("ALTER TABLE BookTOC ADD COLUMN SortOrder INTEGER NOT NULL DEFAULT 0;");
                // Initialize SortOrder for existing items
                connection.Execute("UPDATE BookTOC SET SortOrder = (PageNumber * 100000 + Id) WHERE SortOrder = 0;");
            }
            catch { }

            // Initialize main folders: categories & parents from ARABICBOOK if folders are empty
            if (connection.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM LibraryFolders") == 0)
            {
                // Seeding runs only while LibraryFolders has no rows. This query reads ARABICBOOK
                // and is not inside a try block, so the database must already contain that table
                // or the constructor throws. Each distinct non-empty category becomes a top-level
                // folder.
                var categories = connection.Query<string>("SELECT DISTINCT CATEGORY FROM ARABICBOOK WHERE CATEGORY IS NOT NULL AND CATEGORY != ''").AsList();
                int catOrder = 1;
                // Names are numbered 1, 2, 3... in the default string sort order, and that becomes
                // their SortOrder.
                foreach (var cat in categories.OrderBy(c => c))
                {
                    connection.Execute("INSERT INTO LibraryFolders (Name, ParentName, SortOrder) VALUES (@Name, NULL, @Order)", new { Name = cat, Order = catOrder++ });
                }

                // Each distinct (CATEGORY, PARENT) pair becomes a folder named after PARENT with
                // ParentName set to CATEGORY. The same PARENT under two categories gives two
                // folders. A pair with a null CATEGORY gets a null ParentName, so it is treated as
                // top level. The counter runs across all pairs in query order, not per category.
                var pairs = connection.Query("SELECT DISTINCT CATEGORY, PARENT FROM ARABICBOOK WHERE PARENT IS NOT NULL AND PARENT != ''").AsList();
                int parentOrder = 1;
                foreach (var pair in pairs)
                {
                    // Dapper returns dynamic rows here, so the casts to string? give the anonymous
                    // object typed properties for the parameters.
                    connection.Execute("INSERT INTO LibraryFolders (Name, ParentName, SortOrder) VALUES (@Name, @Parent, @Order)", new { Name = (string?)pair.PARENT, Parent = (string?)pair.CATEGORY, Order = parentOrder++ });
                }
            }

            // Safe database schema migration for publisher column
            try
            {
                // Adds the Publisher column that AddBook and UpdateBookMetadata write. It is
                // ignored when the column already exists.
                connection.Execute("ALTER TABLE ARABICBOOK ADD COLUMN Publisher TEXT;");
            }
            catch { }

            // Populate ParentId in LibraryFolders
            try
            {
                // Links each folder with a ParentName to a top-level folder of that name. If
                // several top-level folders share the name, the subquery takes whichever row
                // SQLite returns first. Only rows whose ParentId is still NULL are touched, so
                // folders made later by CreateFolder, which have a NULL ParentName, are left
                // alone.
                connection.Execute(@"
                        UPDATE LibraryFolders 
                        SET ParentId = (SELECT Id FROM LibraryFolders p WHERE p.Name = LibraryFolders.ParentName AND (p.ParentName IS NULL OR p.ParentName = ''))
                        WHERE ParentName IS NOT NULL AND ParentName != '' AND ParentId IS NULL");
            }
            catch { }

            // Add FolderId to ARABICBOOK and populate it
            try
            {
                // The two UPDATEs below share this try block, so they run only when the ALTER
                // succeeds, which happens once per database. Books added later get FolderId from
                // AddBook instead.
                connection.Execute("ALTER TABLE ARABICBOOK ADD COLUMN FolderId INTEGER;");
                // A book with a PARENT goes into the subfolder named PARENT whose parent folder is
                // named CATEGORY. For example, CATEGORY "Fiqh" with PARENT "Hanafi" goes into the
                // Hanafi folder under Fiqh.
                connection.Execute(@"
                        UPDATE ARABICBOOK 
                        SET FolderId = (SELECT f.Id FROM LibraryFolders f 
                                        INNER JOIN LibraryFolders p ON f.ParentId = p.Id 
                                        WHERE f.Name = ARABICBOOK.PARENT AND p.Name = ARABICBOOK.CATEGORY)
                        WHERE PARENT IS NOT NULL AND PARENT != '' AND FolderId IS NULL");
                // A book without a PARENT goes into the top-level folder named after its CATEGORY.
                // A book that matches no folder keeps a NULL FolderId and is shown as a loose book
                // by the tree builders.
                connection.Execute(@"
                        UPDATE ARABICBOOK 
                        SET FolderId = (SELECT Id FROM LibraryFolders WHERE Name = ARABICBOOK.CATEGORY AND ParentId IS NULL)
                        WHERE (PARENT IS NULL OR PARENT = '') AND FolderId IS NULL");
            }
            catch { }
        }

        /// <summary>
        /// Upserts on BookId. Name, author and path are refreshed as well as the page, so a renamed
        /// or moved book shows its current details. Null fields are stored as "Unknown" for the
        /// name and "" for the rest. LastOpened takes local time, and any error is swallowed.
        /// </summary>
        public void SaveRecentBook(Book book, int lastPage)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Open();
                string query = @"
                        INSERT INTO RecentBooks (BookId, BookName, AuthorName, BookPath, LastPage, LastOpened)
                        VALUES (@BookId, @BookName, @AuthorName, @BookPath, @LastPage, @LastOpened)
                        ON CONFLICT(BookId) DO UPDATE SET 
                            LastPage = excluded.LastPage,
                            LastOpened = excluded.LastOpened,
                            BookName = excluded.BookName,
                            AuthorName = excluded.AuthorName,
                            BookPath = excluded.BookPath";
                connection.Execute(query, new
                {
                    BookId = book.Id,
                    BookName = book.Name ?? "Unknown",
                    AuthorName = book.Author ?? "",
                    BookPath = book.Path ?? "",
                    LastPage = lastPage,
                    LastOpened = DateTime.Now
                });
            }
            catch { }
        }

        /// <summary>
        /// Returns the most recently opened books, newest first, at most limit rows. The LEFT JOIN
        /// prefers current ARABICBOOK values and falls back to the copy stored in RecentBooks when
        /// the book row is gone; in that case Category is "". Any error gives an empty list.
        /// </summary>
        public List<RecentBook> GetRecentBooks(int limit = 20)
        {
            try
            {
                // The connection is never opened explicitly here; Dapper opens a closed connection
                // for the call and closes it afterwards.
                using var connection = new SqliteConnection(connectionString);
                string query = @"
                        SELECT 
                            r.BookId,
                            COALESCE(b.NAME, r.BookName) AS BookName,
                            COALESCE(b.AUTHOR, r.AuthorName) AS AuthorName,
                            COALESCE(b.CATEGORY, '') AS Category,
                            COALESCE(b.PATH, r.BookPath) AS BookPath,
                            r.LastPage,
                            r.LastOpened
                        FROM RecentBooks r
                        LEFT JOIN ARABICBOOK b ON r.BookId = b.ID
                        ORDER BY r.LastOpened DESC
                        LIMIT @Limit";
                return connection.Query<RecentBook>(query, new { Limit = limit }).ToList();
            }
            catch
            {
                return new List<RecentBook>();
            }
        }

        /// <summary>
        /// Removes only the recent-list row; shelf, notes and page text for the book are untouched.
        /// Errors are ignored.
        /// </summary>
        public void RemoveRecentBook(int bookId)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Execute("DELETE FROM RecentBooks WHERE BookId = @BookId", new { BookId = bookId });
            }
            catch { }
        }

        public void ClearRecentBooks()
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Execute("DELETE FROM RecentBooks");
            }
            catch { }
        }

        /// <summary>
        /// Returns the favourite state after the toggle. With no shelf row, it inserts a favourite
        /// and returns true. A favourite whose Status is "Favorite" or empty is deleted outright
        /// and false is returned, because the row only existed for the flag. Any other row keeps
        /// its Status and only flips IsFavorite; for example, a Reading favourite becomes a
        /// non-favourite Reading row. Errors return false.
        /// </summary>
        public bool ToggleFavorite(int bookId)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                // SELECT * fills only the BookShelves columns; the properties that come from
                // ARABICBOOK keep their defaults. Only IsFavorite and Status are read below.
                var item = connection.QueryFirstOrDefault<BookShelfItem>("SELECT * FROM BookShelves WHERE BookId = @BookId", new { BookId = bookId });
                if (item == null)
                {
                    const string q = @"
                            INSERT INTO BookShelves (BookId, IsFavorite, Status, AddedDate, LastUpdated)
                            VALUES (@BookId, 1, 'Favorite', @Now, @Now)";
                    connection.Execute(q, new { BookId = bookId, Now = DateTime.Now });
                    return true;
                }
                else
                {
                    bool newFav = !item.IsFavorite;
                    // Example: a row with IsFavorite 1 and Status "Favorite" makes newFav false,
                    // so the row is removed. The same row with Status "Completed" is kept with
                    // IsFavorite 0.
                    if (!newFav && (item.Status == "Favorite" || string.IsNullOrEmpty(item.Status)))
                    {
                        connection.Execute("DELETE FROM BookShelves WHERE BookId = @BookId", new { BookId = bookId });
                        return false;
                    }
                    else
                    {
                        connection.Execute("UPDATE BookShelves SET IsFavorite = @Fav, LastUpdated = @Now WHERE BookId = @BookId", new { Fav = newFav ? 1 : 0, Now = DateTime.Now, BookId = bookId });
                        return newFav;
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Creates or updates the shelf row for a book. When isFavorite is null, a new row is a
        /// favourite only if status is "Favorite", and an existing row keeps its flag. A null notes
        /// value keeps the stored notes through the CASE expression, while an empty string clears
        /// them. AddedDate is written only on insert. Errors are swallowed.
        /// </summary>
        public void SetBookShelfStatus(int bookId, string status, bool? isFavorite = null, string? notes = null)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                var item = connection.QueryFirstOrDefault<BookShelfItem>("SELECT * FROM BookShelves WHERE BookId = @BookId", new { BookId = bookId });
                DateTime now = DateTime.Now;

                if (item == null)
                {
                    bool fav = isFavorite ?? (status == "Favorite");
                    const string q = @"
                            INSERT INTO BookShelves (BookId, IsFavorite, Status, AddedDate, LastUpdated, Notes)
                            VALUES (@BookId, @Fav, @Status, @Now, @Now, @Notes)";
                    connection.Execute(q, new { BookId = bookId, Fav = fav ? 1 : 0, Status = status, Now = now, Notes = notes });
                }
                else
                {
                    bool fav = isFavorite ?? item.IsFavorite;
                    const string q = @"
                            UPDATE BookShelves 
                            SET Status = @Status, 
                                IsFavorite = @Fav, 
                                LastUpdated = @Now,
                                Notes = CASE WHEN @Notes IS NOT NULL THEN @Notes ELSE Notes END
                            WHERE BookId = @BookId";
                    connection.Execute(q, new { BookId = bookId, Status = status, Fav = fav ? 1 : 0, Now = now, Notes = notes });
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the shelf row whatever its status or favourite flag. Errors are ignored.
        /// </summary>
        public void RemoveFromShelf(int bookId)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Execute("DELETE FROM BookShelves WHERE BookId = @BookId", new { BookId = bookId });
            }
            catch { }
        }

        /// <summary>
        /// True only when a shelf row exists with IsFavorite = 1. A missing row or an error gives
        /// false.
        /// </summary>
        public bool IsBookFavorite(int bookId)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                int count = connection.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM BookShelves WHERE BookId = @BookId AND IsFavorite = 1", new { BookId = bookId });
                return count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// The inner JOIN means a shelf row whose book is no longer in ARABICBOOK returns null.
        /// LastPage comes from RecentBooks and is 1 when the book was never opened. Errors return
        /// null.
        /// </summary>
        public BookShelfItem? GetShelfItem(int bookId)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                string query = @"
                        SELECT 
                            s.BookId,
                            b.NAME AS BookName,
                            b.AUTHOR AS AuthorName,
                            COALESCE(b.CATEGORY, '') AS Category,
                            COALESCE(b.PATH, '') AS BookPath,
                            s.IsFavorite,
                            s.Status,
                            s.AddedDate,
                            s.LastUpdated,
                            s.Notes,
                            COALESCE(r.LastPage, 1) AS LastPage
                        FROM BookShelves s
                        JOIN ARABICBOOK b ON s.BookId = b.ID
                        LEFT JOIN RecentBooks r ON s.BookId = r.BookId
                        WHERE s.BookId = @BookId";
                return connection.QueryFirstOrDefault<BookShelfItem>(query, new { BookId = bookId });
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the WHERE clause from whichever filters are set, joined by AND. A null, blank or
        /// "All" value turns a filter off. "Favorite" filters on the IsFavorite flag rather than
        /// Status, matching GetShelfCounts. Only fixed SQL fragments are concatenated; the filter
        /// values go in as parameters.
        /// </summary>
        public List<BookShelfItem> GetShelfItems(string statusFilter = null, string categoryFilter = null, string searchQuery = null)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);

                var filters = new List<string>();
                var parameters = new DynamicParameters();

                if (!string.IsNullOrWhiteSpace(statusFilter) && statusFilter != "All")
                {
                    if (statusFilter == "Favorite")
                    {
                        filters.Add("s.IsFavorite = 1");
                    }
                    else
                    {
                        filters.Add("s.Status = @Status");
                        parameters.Add("@Status", statusFilter);
                    }
                }

                if (!string.IsNullOrWhiteSpace(categoryFilter) && categoryFilter != "All")
                {
                    filters.Add("b.CATEGORY = @Category");
                    parameters.Add("@Category", categoryFilter);
                }

                if (!string.IsNullOrWhiteSpace(searchQuery))
                {
                    filters.Add("(b.NAME LIKE @Search OR b.AUTHOR LIKE @Search OR s.Notes LIKE @Search)");
                    // The trimmed text is wrapped in % for a contains match. Any % or _ inside the
                    // text keeps its LIKE wildcard meaning, and SQLite's LIKE ignores case only
                    // for ASCII letters.
                    parameters.Add("@Search", $"%{searchQuery.Trim()}%");
                }

                // Example: status "Reading" with search "tafsir" gives "WHERE s.Status = @Status
                // AND (b.NAME LIKE @Search OR ...)". With no filters the clause is empty and every
                // shelved book whose row joins to ARABICBOOK is returned.
                string whereClause = filters.Count > 0 ? "WHERE " + string.Join(" AND ", filters) : "";

                string query = $@"
                        SELECT 
                            s.BookId,
                            b.NAME AS BookName,
                            b.AUTHOR AS AuthorName,
                            COALESCE(b.CATEGORY, '') AS Category,
                            COALESCE(b.PATH, '') AS BookPath,
                            s.IsFavorite,
                            s.Status,
                            s.AddedDate,
                            s.LastUpdated,
                            s.Notes,
                            COALESCE(r.LastPage, 1) AS LastPage
                        FROM BookShelves s
                        JOIN ARABICBOOK b ON s.BookId = b.ID
                        LEFT JOIN RecentBooks r ON s.BookId = r.BookId
                        {whereClause}
                        ORDER BY s.LastUpdated DESC";
                // Results come newest-updated first. Any error gives an empty list.
                return connection.Query<BookShelfItem>(query, parameters).ToList();
            }
            catch
            {
                return new List<BookShelfItem>();
            }
        }

        /// <summary>
        /// Lists the distinct categories of shelved books, sorted, for the category filter. Blank
        /// or whitespace-only categories are left out, and books missing from ARABICBOOK drop out
        /// through the JOIN.
        /// </summary>
        public List<string> GetShelfCategories()
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                string query = @"
                        SELECT DISTINCT b.CATEGORY 
                        FROM BookShelves s
                        JOIN ARABICBOOK b ON s.BookId = b.ID
                        WHERE b.CATEGORY IS NOT NULL AND TRIM(b.CATEGORY) != ''
                        ORDER BY b.CATEGORY";
                return connection.Query<string>(query).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// The favourite count overlaps the status counts because it counts the flag. Statuses
        /// other than Reading, PlanToRead and Completed appear only in AllCount. Each count is its
        /// own query, and an error anywhere gives all zeros.
        /// </summary>
        public (int AllCount, int FavoriteCount, int ReadingCount, int PlanToReadCount, int CompletedCount) GetShelfCounts()
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                int total = connection.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM BookShelves");
                int favorites = connection.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM BookShelves WHERE IsFavorite = 1");
                int reading = connection.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM BookShelves WHERE Status = 'Reading'");
                int planToRead = connection.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM BookShelves WHERE Status = 'PlanToRead'");
                int completed = connection.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM BookShelves WHERE Status = 'Completed'");
                return (total, favorites, reading, planToRead, completed);
            }
            catch { return (0, 0, 0, 0, 0); }
        }

        /// <summary>
        /// Updates only an existing shelf row. With no row for the book, nothing changes and no row
        /// is created. Errors are ignored.
        /// </summary>
        public void UpdateShelfNote(int bookId, string notes)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Execute("UPDATE BookShelves SET Notes = @Notes, LastUpdated = @Now WHERE BookId = @BookId",
                    new { Notes = notes, Now = DateTime.Now, BookId = bookId });
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the key is absent or the query fails, so callers need their own
        /// default.
        /// </summary>
        public string GetSetting(string key)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                return connection.QueryFirstOrDefault<string>("SELECT Value FROM AppSettings WHERE Key = @Key", new { Key = key });
            }
            catch { return null; }
        }

        /// <summary>
        /// Upserts on Key, so saving an existing key replaces its value. A null value is stored as
        /// NULL and is read back as null. Errors are ignored.
        /// </summary>
        public void SaveSetting(string key, string value)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                string query = @"
                        INSERT INTO AppSettings (Key, Value)
                        VALUES (@Key, @Value)
                        ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
                connection.Execute(query, new { Key = key, Value = value });
            }
            catch { }
        }

        /// <summary>
        /// Reading as int? tells "no row" apart from a stored value. A missing row or an error
        /// gives 1, while a stored 0 is returned as 0.
        /// </summary>
        public int GetLastPage(int bookId)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Open();
                string query = "SELECT LastPage FROM RecentBooks WHERE BookId = @BookId";
                return connection.QueryFirstOrDefault<int?>(query, new { BookId = bookId }) ?? 1;
            }
            catch { return 1; }
        }

        /// <summary>
        /// Returns null when no row matches the exact name. Unlike the settings methods, exceptions
        /// are not caught here.
        /// </summary>
        public string GetAuthorBiography(string authorName)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection.QueryFirstOrDefault<string>(
                "SELECT Biography FROM Authors WHERE Name = @Name", new { Name = authorName });
        }

        /// <summary>
        /// Looks the name up first, then inserts or updates. The name must match exactly, so names
        /// differing only in spacing or case get separate rows.
        /// </summary>
        public void SaveAuthorBiography(string authorName, string biography)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            var exists = connection.QueryFirstOrDefault<string>(
                "SELECT Name FROM Authors WHERE Name = @Name", new { Name = authorName });
            if (exists == null)
            {
                connection.Execute("INSERT INTO Authors (Name, Biography) VALUES (@Name, @Biography)",
                    new { Name = authorName, Biography = biography });
            }
            else
            {
                connection.Execute("UPDATE Authors SET Biography = @Biography WHERE Name = @Name",
                    new { Name = authorName, Biography = biography });
            }
        }

        /// <summary>
        /// Distinct non-blank author names, sorted by SQLite's default binary collation. They come
        /// from ARABICBOOK, not from the Authors table, so authors without a biography are
        /// included.
        /// </summary>
        public List<string> GetAllAuthors()
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection.Query<string>(
                "SELECT DISTINCT AUTHOR FROM ARABICBOOK WHERE AUTHOR IS NOT NULL AND TRIM(AUTHOR) != '' ORDER BY AUTHOR")
                .AsList();
        }

        /// <summary>
        /// Exact match on the AUTHOR column, ordered by name.
        /// </summary>
        public List<Book> GetAuthorBooksFlat(string authorName)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection.Query<Book>(
                "SELECT * FROM ARABICBOOK WHERE AUTHOR = @Author ORDER BY Name", new { Author = authorName }).ToList();
        }
        /// <summary>
        /// Every book row with no ORDER BY, so the order is whatever SQLite returns.
        /// </summary>
        public List<Book> GetAllBooksFlat()
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection.Query<Book>("SELECT * FROM ARABICBOOK").ToList();
        }

        /// <summary>
        /// Builds a library tree that holds only one author's books. First it collects the folder
        /// ids on the path from each book's folder up to the root. Then it builds a node for each
        /// top-level folder in that set through BuildFilteredFolderNode. Books with no folder, or
        /// with a folder id not in LibraryFolders, are grouped by Category and Parent the same way
        /// GetLibraryTree does. It returns an empty list when the author has no books.
        /// </summary>
        public List<CategoryNode> GetAuthorBooksTree(string authorName)
        {
            var rootNodes = new List<CategoryNode>();
            using var connection = new SqliteConnection(connectionString);
            connection.Open();

            var booksByAuthor = connection.Query<Book>("SELECT * FROM ARABICBOOK WHERE AUTHOR = @Author", new { Author = authorName }).ToList();
            if (booksByAuthor.Count == 0) return rootNodes;

            var allFolders = connection.Query<LibraryFolder>("SELECT * FROM LibraryFolders ORDER BY SortOrder, Name").ToList();

            var relevantFolderIds = new HashSet<int>();
            foreach (var b in booksByAuthor.Where(b => b.FolderId.HasValue))
            {
                int? currentId = b.FolderId;
                // Stops at an id already collected, so shared ancestors are visited once and a
                // loop in ParentId cannot run forever. Example: a book in folder 7, whose parent
                // is top-level folder 2, adds 7, then 2, then stops at a null parent.
                while (currentId.HasValue && !relevantFolderIds.Contains(currentId.Value))
                {
                    relevantFolderIds.Add(currentId.Value);
                    // An id with no matching folder gives a null folder, which ends the walk. That
                    // id stays in the set, but no node is built for it because it is not in
                    // allFolders.
                    var folder = allFolders.FirstOrDefault(x => x.Id == currentId.Value);
                    currentId = folder?.ParentId;
                }
            }

            foreach (var f in allFolders.Where(f => !f.ParentId.HasValue && relevantFolderIds.Contains(f.Id)).ToList())
            {
                rootNodes.Add(BuildFilteredFolderNode(f, allFolders, booksByAuthor, relevantFolderIds));
            }

            var existingFolderIds = new HashSet<int>(allFolders.Select(f => f.Id));
            // A book counts as loose when it has no FolderId or its FolderId names a folder that
            // does not exist. These books are shown under category nodes built from their text
            // fields.
            var looseBooks = booksByAuthor.Where(b => !b.FolderId.HasValue || !existingFolderIds.Contains(b.FolderId.Value)).ToList();
            if (looseBooks.Any())
            {
                // A null Category is grouped under a fixed fallback label. An empty string stays
                // its own group, keyed "". Groups are sorted by key.
                var looseByCategory = looseBooks.GroupBy(b => b.Category ?? "متفرق").OrderBy(g => g.Key);
                foreach (var catGrp in looseByCategory)
                {
                    var catNode = new CategoryNode { Name = catGrp.Key };
                    // Sub-groups come in order of first appearance, not sorted. Books with a null
                    // or empty Parent go directly under the category node, and every other Parent
                    // value gets its own child node.
                    var subGroups = catGrp.GroupBy(b => b.Parent);
                    foreach (var subGrp in subGroups)
                    {
                        if (string.IsNullOrEmpty(subGrp.Key))
                        {
                            foreach (var b in subGrp.OrderBy(b => b.Name))
                            {
                                catNode.Items.Add(new BookNode { Name = b.Name, BookData = b });
                            }
                        }
                        else
                        {
                            var subCatNode = new CategoryNode { Name = subGrp.Key };
                            foreach (var b in subGrp.OrderBy(b => b.Name))
                            {
                                subCatNode.Items.Add(new BookNode { Name = b.Name, BookData = b });
                            }
                            catNode.Items.Add(subCatNode);
                        }
                    }
                    rootNodes.Add(catNode);
                }
            }

            return rootNodes;
        }

        /// <summary>
        /// Recursive builder for GetAuthorBooksTree that descends only into folders in the relevant
        /// set. A node's items come in this order: subfolders by SortOrder, then virtual nodes that
        /// group the folder's books by Parent, then books with no Parent. Unlike BuildFolderNode,
        /// it sets no icon.
        /// </summary>
        private CategoryNode BuildFilteredFolderNode(LibraryFolder folder, List<LibraryFolder> allFolders, List<Book> authorBooks, HashSet<int> relevantFolderIds)
        {
            var node = new CategoryNode
            {
                Id = folder.Id,
                Name = folder.Name,
                IsMainFolder = !folder.ParentId.HasValue
            };

            // allFolders is already sorted by SortOrder and Name, and OrderBy is stable, so
            // folders with equal SortOrder stay in name order.
            foreach (var subFolder in allFolders.Where(f => f.ParentId == folder.Id && relevantFolderIds.Contains(f.Id)).OrderBy(f => f.SortOrder).ToList())
            {
                node.Items.Add(BuildFilteredFolderNode(subFolder, allFolders, authorBooks, relevantFolderIds));
            }

            // Books are sorted by name before grouping, and GroupBy keeps first-appearance order,
            // so the Parent groups appear in the order of their alphabetically first book.
            var directBooks = authorBooks.Where(b => b.FolderId == folder.Id).OrderBy(b => b.Name).ToList();
            var bookGroups = directBooks.Where(b => !string.IsNullOrEmpty(b.Parent)).GroupBy(b => b.Parent);
            foreach (var group in bookGroups)
            {
                // Virtual grouping nodes get no Id, so their Id keeps its default value and
                // matches no folder row.
                var subCatNode = new CategoryNode { Name = group.Key };
                foreach (var book in group.OrderBy(b => b.Name))
                {
                    subCatNode.Items.Add(new BookNode { Name = book.Name, BookData = book });
                }
                node.Items.Add(subCatNode);
            }

            var directLooseBooks = directBooks.Where(b => string.IsNullOrEmpty(b.Parent)).OrderBy(b => b.Name).ToList();
            foreach (var book in directLooseBooks)
            {
                node.Items.Add(new BookNode { Name = book.Name, BookData = book });
            }

            return node;
        }

        /// <summary>
        /// Loads all books and folders in two queries and builds the whole tree in memory. Roots
        /// are folders with no ParentId, in SortOrder then Name order. Loose books are appended
        /// after them, grouped by Category and Parent, as in GetAuthorBooksTree.
        /// </summary>
        public List<CategoryNode> GetLibraryTree()
        {
            var rootNodes = new List<CategoryNode>();
            using var connection = new SqliteConnection(connectionString);
            connection.Open();

            var allBooks = connection.Query<Book>("SELECT * FROM ARABICBOOK").ToList();
            var allFolders = connection.Query<LibraryFolder>("SELECT * FROM LibraryFolders ORDER BY SortOrder, Name").ToList();

            foreach (var f in allFolders.Where(f => !f.ParentId.HasValue).ToList())
            {
                rootNodes.Add(BuildFolderNode(f, allFolders, allBooks));
            }

            var existingFolderIds = new HashSet<int>(allFolders.Select(f => f.Id));
            var looseBooks = allBooks.Where(b => !b.FolderId.HasValue || !existingFolderIds.Contains(b.FolderId.Value)).ToList();
            if (looseBooks.Any())
            {
                var looseByCategory = looseBooks.GroupBy(b => b.Category ?? "متفرق").OrderBy(g => g.Key);
                foreach (var catGrp in looseByCategory)
                {
                    var catNode = new CategoryNode { Name = catGrp.Key };
                    var subGroups = catGrp.GroupBy(b => b.Parent);
                    foreach (var subGrp in subGroups)
                    {
                        if (string.IsNullOrEmpty(subGrp.Key))
                        {
                            foreach (var b in subGrp.OrderBy(b => b.Name))
                            {
                                catNode.Items.Add(new BookNode { Name = b.Name, BookData = b });
                            }
                        }
                        else
                        {
                            var subCatNode = new CategoryNode { Name = subGrp.Key };
                            foreach (var b in subGrp.OrderBy(b => b.Name))
                            {
                                subCatNode.Items.Add(new BookNode { Name = b.Name, BookData = b });
                            }
                            catNode.Items.Add(subCatNode);
                        }
                    }
                    rootNodes.Add(catNode);
                }
            }

            return rootNodes;
        }

        /// <summary>
        /// Recursive builder for GetLibraryTree. depth only chooses the icon: 0 gives the shelf
        /// icon in green, 1 a blue folder, and anything deeper a purple folder. Subfolders come
        /// first, in allFolders order, then the folder's books sorted by name, listed directly with
        /// no grouping by Parent.
        /// </summary>
        private CategoryNode BuildFolderNode(LibraryFolder currentFolder, List<LibraryFolder> allFolders, List<Book> allBooks, int depth = 0)
        {
            var node = new CategoryNode
            {
                Id = currentFolder.Id,
                Name = currentFolder.Name,
                IsMainFolder = !currentFolder.ParentId.HasValue
            };

            if (depth == 0)
            {
                node.IconKind = "Bookshelf";
                node.IconColor = "#2E7D32";
            }
            else if (depth == 1)
            {
                node.IconKind = "Folder";
                node.IconColor = "#1976D2";
            }
            else
            {
                node.IconKind = "Folder";
                node.IconColor = "#7B1FA2";
            }

            foreach (var subFolder in allFolders.Where(f => f.ParentId == currentFolder.Id).ToList())
            {
                node.Items.Add(BuildFolderNode(subFolder, allFolders, allBooks, depth + 1));
            }

            // Matches on FolderId only. The book's CATEGORY and PARENT text do not affect where it
            // appears once it has a FolderId that exists.
            var booksInFolder = allBooks.Where(b => b.FolderId == currentFolder.Id).OrderBy(b => b.Name).ToList();
            foreach (var book in booksInFolder)
            {
                node.Items.Add(new BookNode { Name = book.Name, BookData = book });
            }

            return node;
        }

        /// <summary>
        /// Returns the highest page number in the book's page table, or 0 when the table is empty
        /// or does not exist, since the query then throws and is caught. bookId is an int, so the
        /// interpolated name can only be B followed by digits, with a minus sign for a negative id.
        /// Open is outside the try, so connection errors still propagate.
        /// </summary>
        public int GetBookMaxUnicodePage(int bookId)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            try
            {
                string query = $"SELECT COALESCE(MAX(page), 0) FROM B{bookId}";
                return connection.QueryFirstOrDefault<int>(query);
            }
            catch
            {
                return 0;
            }
        }

        public HashSet<int> GetBookIdsWithUnicode()
        {
            var result = new HashSet<int>();
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            try
            {
                // Only names of the form B plus an integer count, so BookShelves, BookTOC and
                // similar tables matched by LIKE are skipped by TryParse; an empty page table holds no text.
                var tables = connection.Query<string>("SELECT name FROM sqlite_master WHERE type='table' AND name LIKE 'B%'");
                foreach (var table in tables)
                {
                    if (table.Length >= 2)
                    {
                        string idPart = table.Substring(1);
                        if (int.TryParse(idPart, out int id)
                            && connection.ExecuteScalar<long>($"SELECT EXISTS(SELECT 1 FROM B{id})") == 1)
                        {
                            result.Add(id);
                        }
                    }
                }
            }
            catch { }
            // The catch surrounds the whole loop, so an error midway still returns the ids
            // collected up to that point.
            return result;
        }

        /// <summary>
        /// Returns page texts where list index i holds page i + 1. Only pages numbered above 0 are
        /// read. Gaps are padded with "": stored pages 1, 2 and 5 give five entries, with entries 3
        /// and 4 empty. The result has at least one entry, because an empty or failed read adds a
        /// single "".
        /// </summary>
        public List<string> GetAllBookPages(int bookId)
        {
            var pages = new List<string>();
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            try
            {
                string query = $"SELECT page, content FROM B{bookId} WHERE page > 0 ORDER BY page ASC";
                var rows = connection.Query<(int page, string content)>(query).ToList();

                foreach (var row in rows)
                {
                    int page = row.page;
                    string text = row.content;
                    // Fill in gaps with empty strings for any skipped page numbers
                    while (pages.Count < page - 1)
                    {
                        pages.Add("");
                    }
                    string cleanText = text ?? "";
                    // Text that starts with "clob" (ignoring case) and contains "SPACE(" is shown
                    // as an empty page. GetBookPageText applies the same test.
                    if (cleanText.StartsWith("clob", StringComparison.OrdinalIgnoreCase) && cleanText.Contains("SPACE(")) cleanText = "";
                    if (pages.Count == page - 1)
                    {
                        pages.Add(cleanText);
                    }
                    else
                    {
                        pages[page - 1] = cleanText;
                    }
                }
            }
            catch { }

            if (pages.Count == 0)
            {
                pages.Add("");
            }
            return pages;
        }

        /// <summary>
        /// Returns "" for a missing page, a missing table, or text that meets the same
        /// "clob"/"SPACE(" test used by GetAllBookPages.
        /// </summary>
        public string GetBookPageText(int bookId, int page)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            try
            {
                string query = $"SELECT content FROM B{bookId} WHERE page = @Page";
                string text = connection.QueryFirstOrDefault<string>(query, new { Page = page }) ?? "";
                if (text.StartsWith("clob", StringComparison.OrdinalIgnoreCase) && text.Contains("SPACE(")) return "";
                return text;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Works as an upsert on the page key: it tries an UPDATE and inserts only when no row
        /// changed. Null content is stored as "". When the connection has an open transaction, that
        /// transaction must be passed in, because Microsoft.Data.Sqlite rejects commands on such a
        /// connection that do not carry it.
        /// </summary>
        private static void UpsertBookPage(SqliteConnection connection, int bookId, int page, string content, SqliteTransaction? transaction = null)
        {
            string normalizedContent = content ?? "";
            int rowsAffected = connection.Execute($"UPDATE B{bookId} SET content = @Content WHERE page = @Page",
                new { Content = normalizedContent, Page = page },
                transaction: transaction);

            if (rowsAffected == 0)
            {
                connection.Execute($"INSERT INTO B{bookId} (page, content) VALUES (@Page, @Content)",
                    new { Page = page, Content = normalizedContent },
                    transaction: transaction);
            }
        }

        public void SaveBookPageText(int bookId, int page, string text)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // Creating the table when absent lets text be saved for a book whose page table was
            // never made.
            connection.Execute($"CREATE TABLE IF NOT EXISTS B{bookId} (page INTEGER PRIMARY KEY, content TEXT)");
            UpsertBookPage(connection, bookId, page, text);

            // Trigger background incremental index update for this book
            Task.Run(() =>
            {
                try
                {
                    // Runs on the thread pool after the save has returned, so callers do not wait
                    // for the index. A fresh LuceneService indexes just this book from DbPath, and
                    // any failure is swallowed.
                    var luceneService = new ObsaRex.SearchEngine.LuceneService();
                    luceneService.IndexSingleBook(DbPath, bookId);
                }
                catch { }
            });
        }

        /// <summary>
        /// Inserts an empty page at atPage and moves that page and every later one up by one, all
        /// in one transaction. atPage below 1 is treated as 1. The book is then reindexed in the
        /// background.
        /// </summary>
        public void InsertBookUnicodePage(int bookId, int atPage)
        {
            if (atPage < 1) atPage = 1;
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            connection.Execute($"CREATE TABLE IF NOT EXISTS B{bookId} (page INTEGER PRIMARY KEY, content TEXT)", transaction: transaction);

            // Shift to negative space then back to positive to avoid UNIQUE page constraint conflicts
            connection.Execute($"UPDATE B{bookId} SET page = -(page + 1) WHERE page >= @AtPage", new { AtPage = atPage }, transaction: transaction);
            // Negating first avoids clashes on the page primary key while renumbering. Example
            // with pages 1 to 4 and atPage 2: the first UPDATE makes 2→-3, 3→-4, 4→-5, this one
            // makes them 3, 4, 5, and page 2 is then free for the insert. A direct page + 1 could
            // hit a row that has not moved yet, because SQLite checks uniqueness row by row.
            connection.Execute($"UPDATE B{bookId} SET page = -page WHERE page < 0", transaction: transaction);

            // Insert empty page at target position
            UpsertBookPage(connection, bookId, atPage, "", transaction);

            transaction.Commit();

            // Trigger background incremental index update for this book
            Task.Run(() =>
            {
                try
                {
                    var luceneService = new ObsaRex.SearchEngine.LuceneService();
                    luceneService.IndexSingleBook(DbPath, bookId);
                }
                catch { }
            });
        }

        /// <summary>
        /// atPage below 1 changes nothing. Otherwise it deletes that page and moves every later
        /// page down by one in one transaction, then reindexes in the background. If atPage has no
        /// row, later pages still move down, which closes the gap.
        /// </summary>
        public void DeleteBookUnicodePage(int bookId, int atPage)
        {
            if (atPage < 1) return;
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            connection.Execute($"CREATE TABLE IF NOT EXISTS B{bookId} (page INTEGER PRIMARY KEY, content TEXT)", transaction: transaction);

            connection.Execute($"DELETE FROM B{bookId} WHERE page = @AtPage", new { AtPage = atPage }, transaction: transaction);

            // Shift subsequent pages down by 1 (to negative then back)
            connection.Execute($"UPDATE B{bookId} SET page = -(page - 1) WHERE page > @AtPage", new { AtPage = atPage }, transaction: transaction);
            // Same negate-and-restore method as the insert, in the other direction. With pages 1
            // to 5 and page 3 deleted, 4→-3 and 5→-4, then back to 3 and 4.
            connection.Execute($"UPDATE B{bookId} SET page = -page WHERE page < 0", transaction: transaction);

            transaction.Commit();

            Task.Run(() =>
            {
                try
                {
                    var luceneService = new ObsaRex.SearchEngine.LuceneService();
                    luceneService.IndexSingleBook(DbPath, bookId);
                }
                catch { }
            });
        }

        /// <summary>
        /// Merges into the existing text: pages not in the dictionary keep their stored content.
        /// </summary>
        public void SaveBookPagesBulk(int bookId, Dictionary<int, string> pages, int startPdfPage = 1)
        {
            SaveBookPagesBulkInternal(bookId, pages, startPdfPage, clearExistingFirst: false);
        }

        /// <summary>
        /// Deletes all stored pages first, so afterwards the book holds exactly the pages in the
        /// dictionary.
        /// </summary>
        public void ReplaceBookPagesBulk(int bookId, Dictionary<int, string> pages, int startPdfPage = 1)
        {
            SaveBookPagesBulkInternal(bookId, pages, startPdfPage, clearExistingFirst: true);
        }

        /// <summary>
        /// Table creation, the optional clear, every page write and the StartPdfPage setting share
        /// one transaction. An exception before Commit disposes the transaction, which rolls it all
        /// back, and the exception reaches the caller. startPdfPage is stored as given, and
        /// GetBookStartPdfPage turns values of 0 or below into 1 when reading.
        /// </summary>
        private void SaveBookPagesBulkInternal(int bookId, Dictionary<int, string> pages, int startPdfPage, bool clearExistingFirst)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            connection.Execute($"CREATE TABLE IF NOT EXISTS B{bookId} (page INTEGER PRIMARY KEY, content TEXT)", transaction: transaction);

            if (clearExistingFirst)
            {
                connection.Execute($"DELETE FROM B{bookId}", transaction: transaction);
            }

            foreach (var kvp in pages)
            {
                UpsertBookPage(connection, bookId, kvp.Key, kvp.Value, transaction);
            }

            // Upsert BookPageSettings
            string saveSettingsQuery = @"
                        INSERT INTO BookPageSettings (BookId, StartPdfPage) VALUES (@BookId, @StartPdfPage)
                        ON CONFLICT(BookId) DO UPDATE SET StartPdfPage = excluded.StartPdfPage";
            connection.Execute(saveSettingsQuery, new { BookId = bookId, StartPdfPage = startPdfPage }, transaction: transaction);

            transaction.Commit();

            // Trigger background incremental index update for this book
            Task.Run(() =>
            {
                try
                {
                    var luceneService = new ObsaRex.SearchEngine.LuceneService();
                    luceneService.IndexSingleBook(DbPath, bookId);
                }
                catch { }
            });
        }

        /// <summary>
        /// Turns a flat list of headings in reading order into parent-linked BookTOC rows.
        /// parentIds maps each level to the id of the latest heading at that level. For [A level 1,
        /// B level 2, C level 3, D level 2], A has no parent, B and D hang under A, and C hangs
        /// under B. A null or empty list returns early without deleting existing rows.
        /// </summary>
        public void SaveBookTocHierarchy(int bookId, List<(string Title, int Level, int PageNumber)> headings, bool replaceExisting = true)
        {
            if (headings == null || headings.Count == 0) return;
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            if (replaceExisting)
            {
                connection.Execute("DELETE FROM BookTOC WHERE BookId = @BookId", new { BookId = bookId }, transaction: transaction);
            }

            var parentIds = new Dictionary<int, int>();
            int globalOrder = 1;
            for (int i = 0; i < headings.Count; i++)
            {
                var (title, level, page) = headings[i];
                if (string.IsNullOrWhiteSpace(title)) continue;

                int? parentId = null;
                // Looks for the nearest shallower level that has an entry, so a jump from level 1
                // straight to level 3 still hangs under the level-1 heading. With no shallower
                // entry, the heading becomes a root.
                for (int lvl = level - 1; lvl >= 1; lvl--)
                {
                    if (parentIds.TryGetValue(lvl, out int pid))
                    {
                        parentId = pid;
                        break;
                    }
                }

                // A heading is a folder when the next raw entry is deeper. That entry is checked
                // even if it has a blank title and is skipped later.
                bool isFolder = (i + 1 < headings.Count && headings[i + 1].Level > level) ? true : false;

                string q = @"
                            INSERT INTO BookTOC (BookId, ParentId, Title, PageNumber, IsFolder, SortOrder)
                            VALUES (@BookId, @ParentId, @Title, @PageNumber, @IsFolder, @SortOrder);
                            SELECT last_insert_rowid();";
                // The insert and last_insert_rowid() run as one command on this connection, so the
                // id returned is the row just inserted. Pages of 0 or below are stored as 1, and
                // SortOrder follows input order as 1, 2, 3...
                int newTocId = connection.QuerySingle<int>(q, new
                {
                    BookId = bookId,
                    ParentId = parentId,
                    Title = title.Trim(),
                    PageNumber = page > 0 ? page : 1,
                    IsFolder = isFolder ? 1 : 0,
                    SortOrder = globalOrder++
                }, transaction: transaction);

                // Removing deeper levels stops a later deep heading from attaching to a child of
                // an earlier branch. In the example, once D is stored, level 3's mapping to C is
                // removed.
                parentIds[level] = newTocId;

                // Clear deeper level mappings
                foreach (var key in parentIds.Keys.Where(k => k > level).ToList())
                {
                    parentIds.Remove(key);
                }
            }
            transaction.Commit();
        }

        /// <summary>
        /// Scans page text directly without the index. It goes through every table named B followed
        /// by a number whose id is in allBooks, and tests each non-empty page with
        /// ArabicTextHelper.ContainsNormalized. It returns as soon as maxResults hits are gathered
        /// across all books. Tables are visited in sqlite_master order, and a table that fails to
        /// read is skipped.
        /// </summary>
        public List<SearchResult> SearchBookContentsDirect(string queryText, List<Book> allBooks, int maxResults = 100)
        {
            var results = new List<SearchResult>();
            if (string.IsNullOrWhiteSpace(queryText) || allBooks == null || allBooks.Count == 0)
            {
                return results;
            }

            // When allBooks holds duplicate ids, the first Book for each id is used.
            var bookDictionary = allBooks.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());

            using var connection = new SqliteConnection(connectionString);
            connection.Open();

            var books = connection.Query<string>("SELECT name FROM sqlite_master WHERE type='table' AND name LIKE 'B%'").ToList();

            foreach (var tableName in books)
            {
                if (tableName.Length < 2) continue;
                // Names such as BookShelves or BookTOC fail to parse as a number after the B and
                // are skipped.
                if (!int.TryParse(tableName.Substring(1), out int bookId)) continue;
                if (!bookDictionary.TryGetValue(bookId, out var bookInfo)) continue;

                try
                {
                    using var cmd = connection.CreateCommand();
                    // The table name is interpolated only after it has passed int.TryParse on the
                    // part after B and has matched a known book id.
                    cmd.CommandText = $"SELECT page, content FROM {tableName} WHERE content IS NOT NULL AND content != ''";
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        int pageNo = reader.GetInt32(0);
                        string pageContent = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        if (ArabicTextHelper.ContainsNormalized(pageContent, queryText))
                        {
                            results.Add(new SearchResult
                            {
                                Book = bookInfo,
                                Page = pageNo,
                                Snippet = BuildSearchSnippet(pageContent, queryText)
                            });

                            if (results.Count >= maxResults)
                            {
                                return results;
                            }
                        }
                    }
                }
                catch { }
            }

            return results;
        }

        /// <summary>
        /// Builds a one-line excerpt around the first word of the query, found by ordinal
        /// comparison ignoring case. This does not apply the normalisation ContainsNormalized uses,
        /// so a page can match but show the fallback: the first 150 characters, with "..." added if
        /// longer. Example hit at index 120 in 400 characters: start 70, length 150, so characters
        /// 70 to 219 with "..." on both sides. A hit at index 10 starts at 0 and gets no leading
        /// dots.
        /// </summary>
        internal static string BuildSearchSnippet(string content, string query)
        {
            if (string.IsNullOrEmpty(content)) return "";
            var words = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string target = words.Length > 0 ? words[0] : query;

            int index = content.IndexOf(target, StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                string raw = content.Length > 150 ? content.Substring(0, 150) + "..." : content;
                return raw.Replace("\n", " ").Replace("\r", " ");
            }

            int start = Math.Max(0, index - 50);
            int length = Math.Min(content.Length - start, 150);
            string excerpt = content.Substring(start, length);

            if (start > 0) excerpt = "..." + excerpt;
            if (start + length < content.Length) excerpt = excerpt + "...";

            return excerpt.Replace("\n", " ").Replace("\r", " ");
        }

        /// <summary>
        /// Matches the query against every non-empty TOC title, loaded into memory at once, keeping
        /// rows whose book is in allBooks. The snippet is the title itself, pages of 0 or below
        /// become 1, and the scan stops at maxResults.
        /// </summary>
        public List<SearchResult> SearchBookTocTitles(string queryText, List<Book> allBooks, int maxResults = 300)
        {
            var results = new List<SearchResult>();
            if (string.IsNullOrWhiteSpace(queryText) || allBooks == null || allBooks.Count == 0)
            {
                return results;
            }

            var bookDictionary = allBooks.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());

            using var connection = new SqliteConnection(connectionString);
            connection.Open();

            var rows = connection.Query<(int BookId, string Title, int PageNumber)>(
                "SELECT BookId, Title, PageNumber FROM BookTOC WHERE Title IS NOT NULL AND Title != ''").ToList();

            foreach (var row in rows)
            {
                if (!bookDictionary.TryGetValue(row.BookId, out var bookInfo)) continue;
                if (ArabicTextHelper.ContainsNormalized(row.Title, queryText))
                {
                    results.Add(new SearchResult
                    {
                        Book = bookInfo,
                        Page = row.PageNumber > 0 ? row.PageNumber : 1,
                        Snippet = row.Title,
                        MatchType = "عنوان (فہرست)"
                    });

                    if (results.Count >= maxResults)
                    {
                        break;
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Deletes any earlier entry with the same trimmed query and scope, so a repeated search
        /// moves to the top rather than showing twice. A null scope is stored as "All". A blank
        /// query is ignored.
        /// </summary>
        public void AddSearchHistory(string query, string scope)
        {
            if (string.IsNullOrWhiteSpace(query)) return;
            using var connection = new SqliteConnection(connectionString);
            connection.Open();

            connection.Execute("DELETE FROM SearchHistory WHERE Query = @Query AND Scope = @Scope",
                new { Query = query.Trim(), Scope = scope ?? "All" });

            string insertQuery = "INSERT INTO SearchHistory (Query, Scope, SearchedAt) VALUES (@Query, @Scope, @Now)";
            connection.Execute(insertQuery, new { Query = query.Trim(), Scope = scope ?? "All", Now = DateTime.Now });

            // Trims the table to the 50 newest entries. For example, 51 rows after the insert lose
            // the oldest one.
            connection.Execute("DELETE FROM SearchHistory WHERE Id NOT IN (SELECT Id FROM SearchHistory ORDER BY SearchedAt DESC LIMIT 50)");
        }

        public List<SearchHistoryItem> GetSearchHistory()
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // Uses the same 50-row limit as the trim in AddSearchHistory, newest first.
            return connection.Query<SearchHistoryItem>("SELECT Id, Query, Scope, SearchedAt FROM SearchHistory ORDER BY SearchedAt DESC LIMIT 50").ToList();
        }

        public void DeleteSearchHistoryItem(int id)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            connection.Execute("DELETE FROM SearchHistory WHERE Id = @Id", new { Id = id });
        }

        public void ClearSearchHistory()
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            connection.Execute("DELETE FROM SearchHistory");
        }

        /// <summary>
        /// Saves nothing for a blank title or a null list, while an empty list is saved as "[]".
        /// Results with a null Book are dropped, and ResultCount counts what remains. Each entry's
        /// query falls back from the result's own query to the saved query, then to "".
        /// </summary>
        public void SaveSearchResults(string title, string query, List<SearchResult> results)
        {
            if (string.IsNullOrWhiteSpace(title) || results == null) return;

            var serializableResults = results.Where(r => r.Book != null).Select(r => new SavedResultEntry
            {
                BookId = r.Book.Id,
                Page = r.Page,
                Snippet = r.Snippet ?? "",
                SearchQuery = r.SearchQuery ?? query ?? "",
                MatchType = r.MatchType ?? "متن"
            }).ToList();

            // System.Text.Json writes SavedResultEntry's public properties even though the class
            // itself is private.
            string jsonStr = System.Text.Json.JsonSerializer.Serialize(serializableResults);

            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            connection.Execute("INSERT INTO SavedSearches (Title, Query, ResultsJson, ResultCount, CreatedAt) VALUES (@Title, @Query, @Json, @Count, @Now)",
                new { Title = title.Trim(), Query = query ?? "", Json = jsonStr, Count = serializableResults.Count, Now = DateTime.Now });
        }

        public List<SavedSearchItem> GetSavedSearches()
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // Newest saved search first; the JSON is parsed later by ParseSavedSearchResults.
            return connection.Query<SavedSearchItem>("SELECT Id, Title, Query, ResultsJson, ResultCount, CreatedAt FROM SavedSearches ORDER BY CreatedAt DESC").ToList();
        }

        /// <summary>
        /// Rebuilds results from the stored JSON against the current books. Entries whose book id
        /// is not in allBooks are dropped, so the list can be shorter than ResultCount. Malformed
        /// JSON is caught and gives an empty list. An entry with an empty query takes the saved
        /// search's Query.
        /// </summary>
        public List<SearchResult> ParseSavedSearchResults(SavedSearchItem item, List<Book> allBooks)
        {
            var list = new List<SearchResult>();
            if (item == null || string.IsNullOrWhiteSpace(item.ResultsJson) || allBooks == null) return list;

            try
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<List<SavedResultEntry>>(item.ResultsJson);
                if (parsed == null) return list;

                var bookMap = allBooks.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());

                foreach (var entry in parsed)
                {
                    if (bookMap.TryGetValue(entry.BookId, out var book))
                    {
                        list.Add(new SearchResult
                        {
                            Book = book,
                            Page = entry.Page,
                            Snippet = entry.Snippet,
                            SearchQuery = string.IsNullOrEmpty(entry.SearchQuery) ? item.Query : entry.SearchQuery,
                            MatchType = entry.MatchType
                        });
                    }
                }
            }
            catch { }

            return list;
        }

        public void DeleteSavedSearch(int id)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            connection.Execute("DELETE FROM SavedSearches WHERE Id = @Id", new { Id = id });
        }

        /// <summary>
        /// Returns 1 when there is no row, the stored value is 0 or below, or the query fails.
        /// </summary>
        public int GetBookStartPdfPage(int bookId)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            try
            {
                int val = connection.QueryFirstOrDefault<int?>("SELECT StartPdfPage FROM BookPageSettings WHERE BookId = @BookId", new { BookId = bookId }) ?? 1;
                return val > 0 ? val : 1;
            }
            catch { return 1; }
        }

        public void SaveBookStartPdfPage(int bookId, int startPdfPage)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            string query = @"
                    INSERT INTO BookPageSettings (BookId, StartPdfPage) VALUES (@BookId, @StartPdfPage)
                    ON CONFLICT(BookId) DO UPDATE SET StartPdfPage = excluded.StartPdfPage";
            // Values of 0 or below are stored as 1, matching what GetBookStartPdfPage returns for
            // them.
            connection.Execute(query, new { BookId = bookId, StartPdfPage = startPdfPage > 0 ? startPdfPage : 1 });
        }

        /// <summary>
        /// One batch inserts the book, copies the new rowid into the ID column, and returns that
        /// id. The UPDATE does not change last_insert_rowid, so the final SELECT still gives the
        /// inserted row. Null text fields are stored as "", while FolderId may stay null. An empty
        /// page table B{id} is then created, and an error there is ignored.
        /// </summary>
        public int AddBook(Book book)
        {
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                string query = @"
                    INSERT INTO ARABICBOOK (NAME, PATH, AUTHOR, CATEGORY, PARENT, PUBLISHER, FolderId)
                    VALUES (@Name, @Path, @Author, @Category, @Parent, @Publisher, @FolderId);
                    UPDATE ARABICBOOK SET ID = last_insert_rowid() WHERE rowid = last_insert_rowid();
                    SELECT last_insert_rowid();";

                var parameters = new
                {
                    Name = book.Name ?? "",
                    Path = book.Path ?? "",
                    Author = book.Author ?? "",
                    Category = book.Category ?? "",
                    Parent = book.Parent ?? "",
                    Publisher = book.Publisher ?? "",
                    FolderId = book.FolderId
                };

                int bookId = connection.QuerySingle<int>(query, parameters);

                // Create a unicode table for this book
                try
                {
                    string createUnicodeTable = $"CREATE TABLE IF NOT EXISTS B{bookId} (page INTEGER PRIMARY KEY, content TEXT)";
                    connection.Execute(createUnicodeTable);
                }
                catch { }

                return bookId;
            }
        }

        public void DeleteBook(int id)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // Matches on ID or rowid, so a row can be removed even when its ID column differs from
            // its rowid. Shelf, recent, TOC, note and bookmark rows for the id are kept. Notes and
            // bookmarks stop appearing because their queries join ARABICBOOK.
            connection.Execute("DELETE FROM ARABICBOOK WHERE ID = @Id OR rowid = @Id", new { Id = id });

            // Drop the corresponding unicode table
            try
            {
                string dropUnicodeTable = $"DROP TABLE IF EXISTS B{id}";
                connection.Execute(dropUnicodeTable);
            }
            catch { }
        }

        /// <summary>
        /// Changes only the CATEGORY and PARENT text. FolderId is untouched, so a book inside a
        /// folder keeps its place in the tree; the text matters only for loose books and shelf
        /// category filters.
        /// </summary>
        public void UpdateBookCategory(int id, string category, string parent)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            connection.Execute("UPDATE ARABICBOOK SET CATEGORY = @Category, PARENT = @Parent WHERE ID = @Id",
                new { Id = id, Category = category, Parent = parent });
        }

        public void UpdateBookPath(int id, string newPath)
        {
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Open();
                connection.Execute("UPDATE ARABICBOOK SET PATH = @Path WHERE ID = @Id", new { Path = newPath, Id = id });
            }
            catch { }
        }

        /// <summary>
        /// Hands the work to PdfPathHelper.RelinkAllBooks with this instance and returns the first
        /// item of its result tuple.
        /// </summary>
        public int UpdateBookPaths(string newBasePath)
        {
            return PdfPathHelper.RelinkAllBooks(this, newBasePath, null).Item1;
        }

        /// <summary>
        /// Uses one command with fixed parameters, changing only their values for each row, inside
        /// one transaction. An error drops the whole batch, because the transaction is disposed
        /// before Commit, and the error is swallowed.
        /// </summary>
        public void UpdateBookPathsBatch(List<(int Id, string Path)> updates)
        {
            if (updates == null || updates.Count == 0) return;
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Open();
                using var transaction = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "UPDATE ARABICBOOK SET PATH = @Path WHERE ID = @Id";

                var pathParam = command.Parameters.Add("@Path", SqliteType.Text);
                var idParam = command.Parameters.Add("@Id", SqliteType.Integer);

                foreach (var update in updates)
                {
                    var (id, path) = update;
                    pathParam.Value = path;
                    idParam.Value = id;
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            catch { }
        }

        /// <summary>
        /// Works depth first. Subfolders are removed before their parent, then this folder's books
        /// and its row, and last the page tables of those books. Every folder and book in the
        /// subtree goes. The steps are not in a transaction, so each statement commits on its own.
        /// </summary>
        private void DeleteFolderRecursive(SqliteConnection connection, int folderId)
        {
            var subfolders = connection.Query<int>("SELECT Id FROM LibraryFolders WHERE ParentId = @Id", new { Id = folderId }).ToList();
            foreach (var subId in subfolders)
            {
                DeleteFolderRecursive(connection, subId);
            }

            var bookIds = connection.Query<int>("SELECT ID FROM ARABICBOOK WHERE FolderId = @Id", new { Id = folderId }).ToList();
            connection.Execute("DELETE FROM ARABICBOOK WHERE FolderId = @Id", new { Id = folderId });
            connection.Execute("DELETE FROM LibraryFolders WHERE Id = @Id", new { Id = folderId });

            foreach (var bid in bookIds)
            {
                try
                {
                    connection.Execute($"DROP TABLE IF EXISTS B{bid}");
                }
                catch { }
            }
        }

        public void DeleteFolder(int folderId, string? categoryName = null)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // A folderId of 0 with a name deletes books by text, not by folder: every book whose
            // CATEGORY or PARENT equals the name, plus their page tables. No LibraryFolders rows
            // are removed on this path.
            if (folderId == 0 && !string.IsNullOrEmpty(categoryName))
            {
                var bookIds = connection.Query<int>("SELECT ID FROM ARABICBOOK WHERE CATEGORY = @Cat OR PARENT = @Cat", new { Cat = categoryName }).ToList();
                connection.Execute("DELETE FROM ARABICBOOK WHERE CATEGORY = @Cat OR PARENT = @Cat", new { Cat = categoryName });
                foreach (var bid in bookIds)
                {
                    try { connection.Execute($"DROP TABLE IF EXISTS B{bid}"); } catch { }
                }
            }
            else
            {
                DeleteFolderRecursive(connection, folderId);
            }
        }

        public void RenameFolder(int folderId, string newName)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // Changes only the folder row. ParentName values of other folders and the
            // CATEGORY/PARENT text of books still hold the old name.
            connection.Execute("UPDATE LibraryFolders SET Name = @NewName WHERE Id = @Id", new { Id = folderId, NewName = newName });
        }

        public void UpdateBookMetadata(int id, string newName, string author, string publisher)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            connection.Execute("UPDATE ARABICBOOK SET NAME = @NewName, AUTHOR = @Author, Publisher = @Publisher WHERE ID = @Id",
                new { Id = id, NewName = newName, Author = author, Publisher = publisher });
        }

        public List<LibraryFolder> GetLibraryFolders()
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // Same order the tree builders use, so lists and trees show folders in one sequence.
            return connection.Query<LibraryFolder>("SELECT * FROM LibraryFolders ORDER BY SortOrder, Name").AsList();
        }

        public void CreateFolder(string name, int? parentId = null)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // The new folder goes after its siblings: siblings with SortOrder 1, 2 and 5 give 6.
            // IFNULL maps a null parent to 0, so all top-level folders count as one sibling group.
            // ParentName stays NULL for folders made here.
            int nextOrder = connection.QueryFirstOrDefault<int>("SELECT COALESCE(MAX(SortOrder), 0) + 1 FROM LibraryFolders WHERE IFNULL(ParentId, 0) = IFNULL(@ParentId, 0)", new { ParentId = parentId });
            connection.Execute("INSERT INTO LibraryFolders (Name, ParentId, SortOrder) VALUES (@Name, @ParentId, @SortOrder)",
                new { Name = name, ParentId = parentId, SortOrder = nextOrder });
        }

        public void SwapFolderOrder(int folderId1, int folderId2)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // Both folders are read before either update, so each receives the other's original
            // order. If either id is missing, nothing changes.
            var folder1 = connection.QueryFirstOrDefault<LibraryFolder>("SELECT * FROM LibraryFolders WHERE Id = @Id", new { Id = folderId1 });
            var folder2 = connection.QueryFirstOrDefault<LibraryFolder>("SELECT * FROM LibraryFolders WHERE Id = @Id", new { Id = folderId2 });

            if (folder1 != null && folder2 != null)
            {
                connection.Execute("UPDATE LibraryFolders SET SortOrder = @Order WHERE Id = @Id", new { Order = folder2.SortOrder, Id = folder1.Id });
                connection.Execute("UPDATE LibraryFolders SET SortOrder = @Order WHERE Id = @Id", new { Order = folder1.SortOrder, Id = folder2.Id });
            }
        }

        public int? GetFolderIdByParentId(string name, int? parentId)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // A null parent needs IS NULL, because "ParentId = NULL" matches no row in SQL.
            if (parentId == null)
            {
                return connection.QueryFirstOrDefault<int?>("SELECT Id FROM LibraryFolders WHERE Name = @Name AND ParentId IS NULL", new { Name = name });
            }
            else
            {
                return connection.QueryFirstOrDefault<int?>("SELECT Id FROM LibraryFolders WHERE Name = @Name AND ParentId = @ParentId", new { Name = name, ParentId = parentId });
            }
        }

        /// <summary>
        /// The id of the folder of this name under parentId, created first when there is none.
        /// </summary>
        public int? GetOrCreateFolder(string name, int? parentId)
        {
            int? folderId = GetFolderIdByParentId(name, parentId);
            if (folderId == null)
            {
                CreateFolder(name, parentId);
                // Reads the id back by the same name and parent after the insert. If several
                // folders share that name and parent, the first row SQLite returns is used.
                folderId = GetFolderIdByParentId(name, parentId);
            }
            return folderId;
        }

        /// <summary>
        /// With a parent name, the lookup checks only one level: the folder's direct parent must
        /// have that name, whatever sits above it. Repeated names give the first match.
        /// </summary>
        public int? GetFolderIdByName(string name, string? parentName = null)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            if (string.IsNullOrEmpty(parentName))
            {
                return connection.QueryFirstOrDefault<int?>("SELECT Id FROM LibraryFolders WHERE Name = @Name AND ParentId IS NULL", new { Name = name });
            }
            else
            {
                const string query = @"
                        SELECT s.Id FROM LibraryFolders s
                        INNER JOIN LibraryFolders m ON s.ParentId = m.Id
                        WHERE s.Name = @Name AND m.Name = @ParentName";
                return connection.QueryFirstOrDefault<int?>(query, new { Name = name, ParentName = parentName });
            }
        }

        /// <summary>
        /// Chooses the new parent from the names. A subfolder name looks for that subfolder under a
        /// folder named newCategoryName and nests the moved folder under it. With only a category
        /// name, the target is the top-level folder of that name.
        /// </summary>
        public void MoveFolderByName(int folderId, string newCategoryName, string? newSubFolderName)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            int? matchingFolderId = null;
            if (!string.IsNullOrEmpty(newSubFolderName))
            {
                const string query = @"
                        SELECT s.Id FROM LibraryFolders s
                        INNER JOIN LibraryFolders m ON s.ParentId = m.Id
                        WHERE s.Name = @Sub AND m.Name = @Cat";
                matchingFolderId = connection.QueryFirstOrDefault<int?>(query, new { Sub = newSubFolderName, Cat = newCategoryName });
            }
            else if (!string.IsNullOrEmpty(newCategoryName))
            {
                matchingFolderId = connection.QueryFirstOrDefault<int?>("SELECT Id FROM LibraryFolders WHERE Name = @Cat AND ParentId IS NULL", new { Cat = newCategoryName });
            }

            // When no target is found, or both names are empty, ParentId becomes NULL and the
            // folder moves to the top level. It goes after its new siblings, numbered as CreateFolder does.
            int nextOrder = connection.QueryFirstOrDefault<int>("SELECT COALESCE(MAX(SortOrder), 0) + 1 FROM LibraryFolders WHERE IFNULL(ParentId, 0) = IFNULL(@ParentId, 0) AND Id <> @Id", new { ParentId = matchingFolderId, Id = folderId });
            // The parent and the order are written in two separate statements, not in a
            // transaction.
            connection.Execute("UPDATE LibraryFolders SET ParentId = @ParentId WHERE Id = @Id", new { ParentId = matchingFolderId, Id = folderId });
            connection.Execute("UPDATE LibraryFolders SET SortOrder = @SortOrder WHERE Id = @Id", new { SortOrder = nextOrder, Id = folderId });
        }

        public List<TocItem> GetBookTOC(int bookId)
        {
            using var connection = new SqliteConnection(connectionString);
            // Returns a flat list ordered by SortOrder, then page, then Id. Callers build the
            // hierarchy from ParentId.
            return connection.Query<TocItem>("SELECT * FROM BookTOC WHERE BookId = @BookId ORDER BY SortOrder, PageNumber, Id", new { BookId = bookId }).ToList();
        }

        public int AddTocItem(TocItem item)
        {
            using var connection = new SqliteConnection(connectionString);
            // A SortOrder of 0 is replaced with PageNumber × 100000, the same scale the migration
            // uses. Page 12 becomes 1200000, which sorts after migrated items on page 11 (1100000
            // + Id) while Ids stay below 100000. The value is also written back into the passed
            // item.
            if (item.SortOrder == 0)
            {
                item.SortOrder = item.PageNumber * 100000;
            }
            string query = "INSERT INTO BookTOC (BookId, ParentId, Title, PageNumber, IsFolder, SortOrder) VALUES (@BookId, @ParentId, @Title, @PageNumber, @IsFolder, @SortOrder); SELECT last_insert_rowid();";
            // Returns the new row's id from last_insert_rowid() in the same command.
            return connection.QuerySingle<int>(query, item);
        }

        public void UpdateTocItem(TocItem item)
        {
            using var connection = new SqliteConnection(connectionString);
            // SortOrder and IsFolder are not changed here; order changes go through
            // SwapTocItemOrder.
            string query = "UPDATE BookTOC SET Title = @Title, PageNumber = @PageNumber, ParentId = @ParentId WHERE Id = @Id";
            connection.Execute(query, item);
        }

        public void DeleteTocItem(int id)
        {
            using var connection = new SqliteConnection(connectionString);
            // Removes the item and every row whose ParentId is that item.
            connection.Execute("DELETE FROM BookTOC WHERE Id = @Id OR ParentId = @Id", new { Id = id });
        }

        /// <summary>
        /// The caller supplies both current orders, and each row is given the other's. The two
        /// updates are separate statements.
        /// </summary>
        public void SwapTocItemOrder(int id1, int sortOrder1, int id2, int sortOrder2)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Execute("UPDATE BookTOC SET SortOrder = @SortOrder WHERE Id = @Id", new { SortOrder = sortOrder2, Id = id1 });
            connection.Execute("UPDATE BookTOC SET SortOrder = @SortOrder WHERE Id = @Id", new { SortOrder = sortOrder1, Id = id2 });
        }

        public Book GetBookByName(string name)
        {
            using var connection = new SqliteConnection(connectionString);
            // Exact name match, first row if several share the name, null when none.
            return connection.QueryFirstOrDefault<Book>("SELECT * FROM ARABICBOOK WHERE Name = @Name", new { Name = name });
        }

        public Book GetBookById(int id)
        {
            using var connection = new SqliteConnection(connectionString);
            return connection.QueryFirstOrDefault<Book>("SELECT * FROM ARABICBOOK WHERE Id = @Id", new { Id = id });
        }

        /// <summary>
        /// Sets both dates on the passed note before inserting, so the caller's object shows the
        /// stored times. Returns the new id.
        /// </summary>
        public int AddNote(Note note)
        {
            using var connection = new SqliteConnection(connectionString);
            string query = @"
                    INSERT INTO Notes (BookId, PageNumber, Content, Tags, Color, CreatedDate, UpdatedDate)
                    VALUES (@BookId, @PageNumber, @Content, @Tags, @Color, @CreatedDate, @UpdatedDate);
                    SELECT last_insert_rowid();";
            note.CreatedDate = DateTime.Now;
            note.UpdatedDate = DateTime.Now;
            return connection.ExecuteScalar<int>(query, note);
        }

        /// <summary>
        /// Only content, tags and colour change, with UpdatedDate stamped now; the note stays on
        /// its book and page.
        /// </summary>
        public void UpdateNote(Note note)
        {
            using var connection = new SqliteConnection(connectionString);
            string query = @"
                    UPDATE Notes 
                    SET Content = @Content, Tags = @Tags, Color = @Color, UpdatedDate = @UpdatedDate
                    WHERE Id = @Id";
            note.UpdatedDate = DateTime.Now;
            connection.Execute(query, note);
        }

        public void DeleteNote(int noteId)
        {
            using var connection = new SqliteConnection(connectionString);
            string query = @"DELETE FROM Notes WHERE Id = @Id";
            connection.Execute(query, new { Id = noteId });
        }

        /// <summary>
        /// The inner JOIN leaves out notes whose book is no longer in ARABICBOOK and fills
        /// BookName. Notes come by page, newest first within a page.
        /// </summary>
        public List<Note> GetNotesForBook(int bookId)
        {
            using var connection = new SqliteConnection(connectionString);
            string query = @"
                    SELECT n.*, b.NAME as BookName 
                    FROM Notes n
                    JOIN ARABICBOOK b ON n.BookId = b.ID
                    WHERE n.BookId = @BookId
                    ORDER BY n.PageNumber ASC, n.CreatedDate DESC";
            return connection.Query<Note>(query, new { BookId = bookId }).AsList();
        }

        /// <summary>
        /// Across all books, the most recently edited notes come first.
        /// </summary>
        public List<Note> GetAllNotes()
        {
            using var connection = new SqliteConnection(connectionString);
            string query = @"
                    SELECT n.*, b.NAME as BookName 
                    FROM Notes n
                    JOIN ARABICBOOK b ON n.BookId = b.ID
                    ORDER BY n.UpdatedDate DESC";
            return connection.Query<Note>(query).AsList();
        }

        /// <summary>
        /// Stamps CreatedDate on the passed bookmark before the insert and returns the new id.
        /// </summary>
        public int AddBookmark(Bookmark bookmark)
        {
            using var connection = new SqliteConnection(connectionString);
            string query = @"
                    INSERT INTO Bookmarks (BookId, PageNumber, Title, Tags, Color, CreatedDate)
                    VALUES (@BookId, @PageNumber, @Title, @Tags, @Color, @CreatedDate);
                    SELECT last_insert_rowid();";
            bookmark.CreatedDate = DateTime.Now;
            return connection.ExecuteScalar<int>(query, bookmark);
        }

        /// <summary>
        /// Title, tags and colour only; page and book are not changed after creation.
        /// </summary>
        public void UpdateBookmark(Bookmark bookmark)
        {
            using var connection = new SqliteConnection(connectionString);
            string query = @"
                    UPDATE Bookmarks 
                    SET Title = @Title, Tags = @Tags, Color = @Color
                    WHERE Id = @Id";
            connection.Execute(query, bookmark);
        }

        public void DeleteBookmark(int bookmarkId)
        {
            using var connection = new SqliteConnection(connectionString);
            string query = @"DELETE FROM Bookmarks WHERE Id = @Id";
            connection.Execute(query, new { Id = bookmarkId });
        }

        /// <summary>
        /// Same join and order as GetNotesForBook, using CreatedDate because bookmarks have no
        /// update time.
        /// </summary>
        public List<Bookmark> GetBookmarksForBook(int bookId)
        {
            using var connection = new SqliteConnection(connectionString);
            string query = @"
                    SELECT bm.*, b.NAME as BookName 
                    FROM Bookmarks bm
                    JOIN ARABICBOOK b ON bm.BookId = b.ID
                    WHERE bm.BookId = @BookId
                    ORDER BY bm.PageNumber ASC, bm.CreatedDate DESC";
            return connection.Query<Bookmark>(query, new { BookId = bookId }).AsList();
        }

        public List<Bookmark> GetAllBookmarks()
        {
            using var connection = new SqliteConnection(connectionString);
            string query = @"
                    SELECT bm.*, b.NAME as BookName 
                    FROM Bookmarks bm
                    JOIN ARABICBOOK b ON bm.BookId = b.ID
                    ORDER BY bm.CreatedDate DESC";
            return connection.Query<Bookmark>(query).AsList();
        }

        /// <summary>
        /// Counts tag uses across notes and bookmarks. Tags are split on the Arabic comma, comma,
        /// semicolon, pipe and space, so a two-word tag counts as two tags. Counting ignores case
        /// and keeps the spelling seen first. A tag repeated within one item counts each time. The
        /// result is sorted by count descending, then name.
        /// </summary>
        public List<TagSummaryItem> GetAllUniqueTags()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using var connection = new SqliteConnection(connectionString);

            // Collect tags from Notes
            var notesTags = connection.Query<string>("SELECT Tags FROM Notes WHERE Tags IS NOT NULL AND Tags != ''").AsList();
            foreach (var rawTags in notesTags)
            {
                var tags = rawTags.Split(new[] { '،', ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var tag in tags)
                {
                    var t = tag.Trim();
                    if (!string.IsNullOrEmpty(t))
                    {
                        // With "Fiqh, fiqh" in one note, both pieces land on the first spelling's
                        // key, which ends with count 2.
                        counts[t] = counts.TryGetValue(t, out int c) ? c + 1 : 1;
                    }
                }
            }

            // Collect tags from Bookmarks
            var bookmarkTags = connection.Query<string>("SELECT Tags FROM Bookmarks WHERE Tags IS NOT NULL AND Tags != ''").AsList();
            foreach (var rawTags in bookmarkTags)
            {
                var tags = rawTags.Split(new[] { '،', ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var tag in tags)
                {
                    var t = tag.Trim();
                    if (!string.IsNullOrEmpty(t))
                    {
                        counts[t] = counts.TryGetValue(t, out int c) ? c + 1 : 1;
                    }
                }
            }

            var result = new List<TagSummaryItem>();
            foreach (var kvp in counts)
            {
                result.Add(new TagSummaryItem { TagName = kvp.Key, Count = kvp.Value });
            }

            return result.OrderByDescending(t => t.Count).ThenBy(t => t.TagName).ToList();
        }

        /// <summary>
        /// Matches with LIKE %tag% on the raw Tags text, so it finds substrings: "art" also matches
        /// "smart". This differs from the splitting in GetAllUniqueTags. Each query maps its rows
        /// to TaggedItem with a fixed item-type label. A blank tag returns an empty list.
        /// </summary>
        public List<TaggedItem> GetItemsByTag(string tag)
        {
            var results = new List<TaggedItem>();
            if (string.IsNullOrWhiteSpace(tag)) return results;

            using var connection = new SqliteConnection(connectionString);

            // Fetch Notes
            string notesQuery = @"
                    SELECT n.Id, 'نوٹ' as ItemType, n.BookId, b.NAME as BookName, n.PageNumber, 
                           '' as Title, n.Content as ContentOrSnippet, n.Tags, n.Color, n.UpdatedDate as Date
                    FROM Notes n
                    JOIN ARABICBOOK b ON n.BookId = b.ID
                    WHERE n.Tags LIKE @TagParam
                    ORDER BY n.UpdatedDate DESC";
            var notes = connection.Query<TaggedItem>(notesQuery, new { TagParam = $"%{tag}%" }).AsList();
            results.AddRange(notes);

            // Fetch Bookmarks
            string bookmarksQuery = @"
                    SELECT bm.Id, 'بُک مارک' as ItemType, bm.BookId, b.NAME as BookName, bm.PageNumber, 
                           bm.Title as Title, '' as ContentOrSnippet, bm.Tags, bm.Color, bm.CreatedDate as Date
                    FROM Bookmarks bm
                    JOIN ARABICBOOK b ON bm.BookId = b.ID
                    WHERE bm.Tags LIKE @TagParam
                    ORDER BY bm.CreatedDate DESC";
            var bookmarks = connection.Query<TaggedItem>(bookmarksQuery, new { TagParam = $"%{tag}%" }).AsList();
            results.AddRange(bookmarks);

            // Notes are dated by UpdatedDate and bookmarks by CreatedDate. The sort is stable, so
            // on equal dates notes stay ahead of bookmarks.
            return results.OrderByDescending(r => r.Date).ToList();
        }
    }
}

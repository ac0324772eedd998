/*
 * Checks one library job per test against VelvivioDatabase: folders and the library tree, recent
 * books, the shelf, notes, bookmarks and tags, table of contents, page text, search history,
 * direct search, authors, deletes and PDF relinking. Each test gets its own temp copy of the
 * shipped database through TestLibrary, disposed afterwards. Most tests write through one set of
 * database methods and read back through another, so each pairs a write path with its read path.
 * The collection attribute makes these tests take turns with the other tests that set a PDF
 * folder.
 */
using ObsaRex.Models;
using ObsaRex.SearchEngine;
using Xunit;

namespace ObsaRex.Tests;

/// <summary>
/// The library jobs that VelvivioDatabase serves, each on a fresh copy of the shipped database.
/// </summary>
[Collection(nameof(PdfFolderTests))]
public sealed class DatabaseTests : IDisposable
{
    private readonly TestLibrary _lib = new();
    /// <summary>
    /// Shortcut to this test's own database copy.
    /// </summary>
    private Database.VelvivioDatabase Db => _lib.Database;

    public void Dispose() => _lib.Dispose();

    [Fact]
    public void AddedBookShowsInTheTreeUnderItsFolder()
    {
        Db.CreateFolder("فقہ");
        int fiqh = Db.GetFolderIdByName("فقہ")!.Value;
        Db.CreateFolder("حنفی", fiqh);
        // Passing the parent's name as the second argument finds the folder under that parent,
        // which is how a subfolder's id is looked up.
        int hanafi = Db.GetFolderIdByName("حنفی", "فقہ")!.Value;
        var book = _lib.AddBook("ہدایہ", folderId: hanafi);
        _lib.AddBook("بے فولڈر", category: "متفرق");

        var tree = Db.GetLibraryTree();

        // Main folders are at the top of the tree. The subfolder sits under its parent as a
        // CategoryNode, and the book sits under the subfolder as a BookNode.
        var root = Assert.Single(tree, n => n.Id == fiqh);
        Assert.True(root.IsMainFolder);
        var sub = Assert.IsType<CategoryNode>(Assert.Single(root.Items));
        var node = Assert.IsType<BookNode>(Assert.Single(sub.Items));
        Assert.Equal(book.Id, node.BookData!.Id);
        Assert.Equal("ہدایہ", node.Name);
        // A book without a folder is grouped under its category.
        Assert.Contains(tree, n => n.Name == "متفرق" && n.Items.OfType<BookNode>().Any(b => b.Name == "بے فولڈر"));
    }

    [Fact]
    public void FoldersMoveUnderAnotherAndSwapOrder()
    {
        Db.CreateFolder("الف");
        Db.CreateFolder("ب");
        Db.CreateFolder("ج");
        var folders = Db.GetLibraryFolders();
        int a = folders.Single(f => f.Name == "الف").Id, b = folders.Single(f => f.Name == "ب").Id, c = folders.Single(f => f.Name == "ج").Id;
        // New top-level folders get SortOrder 1, 2 and 3 in the order they were created.
        Assert.Equal(new[] { 1, 2, 3 }, folders.Select(f => f.SortOrder));

        // Swapping exchanges the two folders' sort orders, so the second folder now lists before
        // the first and the third stays put.
        Db.SwapFolderOrder(a, b);
        Assert.Equal(new[] { "ب", "الف", "ج" }, Db.GetLibraryFolders().Select(f => f.Name));

        // The target parent is found by name. Afterwards, the moved folder can be looked up under
        // that parent.
        Db.MoveFolderByName(c, "الف", null);
        Assert.Equal(a, Db.GetLibraryFolders().Single(f => f.Id == c).ParentId);
        Assert.Equal(c, Db.GetFolderIdByName("ج", "الف"));

        // A target that doesn't exist moves the folder to the top level.
        Db.MoveFolderByName(c, "نہیں", null);
        Assert.Null(Db.GetLibraryFolders().Single(f => f.Id == c).ParentId);
    }

    [Fact]
    public void FolderMadeMainGoesAfterItsNewSiblingsAndSwapsWithThem()
    {
        Db.CreateFolder("فقہ");
        int fiqh = Db.GetFolderIdByName("فقہ")!.Value;
        Db.CreateFolder("حنفی", fiqh);
        int hanafi = Db.GetFolderIdByName("حنفی", "فقہ")!.Value;

        // A null target name makes the subfolder a main folder. It is placed after the existing
        // top-level folder, and the two can then be swapped as siblings.
        Db.MoveFolderByName(hanafi, null!, null);
        Assert.Equal(new[] { "فقہ", "حنفی" }, Db.GetLibraryFolders().Select(f => f.Name));

        Db.SwapFolderOrder(fiqh, hanafi);
        Assert.Equal(new[] { "حنفی", "فقہ" }, Db.GetLibraryFolders().Select(f => f.Name));
    }

    [Fact]
    public void FolderTableMadeAtStartIsSeededFromCategoriesAndTakesNewFolders()
    {
        // SQLite is used directly here to drop the folder table and to add a book row carrying a
        // category and a parent. The next database opened on this file therefore has to rebuild
        // the folder table.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_lib.DbPath}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "DROP TABLE LibraryFolders; INSERT INTO ARABICBOOK (NAME, CATEGORY, PARENT) VALUES ('ہدایہ', 'فقہ', 'حنفی')";
            command.ExecuteNonQuery();
        }

        // Opening a new VelvivioDatabase on the file recreates the table from the books. The
        // category becomes a top-level folder and the parent column becomes a subfolder beneath
        // it. CreateFolder still works on the rebuilt table.
        var db = new Database.VelvivioDatabase(_lib.DbPath);
        db.CreateFolder("تفسیر");

        // Order() sorts the names, so this checks which folders exist, not their sort order.
        Assert.Equal(new[] { "تفسیر", "حنفی", "فقہ" }, db.GetLibraryFolders().Select(f => f.Name).Order());
        Assert.Equal(db.GetFolderIdByName("فقہ"), db.GetLibraryFolders().Single(f => f.Name == "حنفی").ParentId);
    }

    [Fact]
    public void RecentBooksKeepOneRowPerBookWithTheLatestPage()
    {
        var first = _lib.AddBook("اول");
        var second = _lib.AddBook("دوم");
        Db.SaveRecentBook(first, 5);
        Db.SaveRecentBook(second, 2);
        // Saving the first book again updates its single row to page 9 rather than adding a row,
        // and it lists first.
        Db.SaveRecentBook(first, 9);

        var recent = Db.GetRecentBooks();
        Assert.Equal(new[] { first.Id, second.Id }, recent.Select(r => r.BookId));
        Assert.Equal(9, recent[0].LastPage);
        Assert.Equal("اول", recent[0].ToBook().Name);
        Assert.Equal(9, Db.GetLastPage(first.Id));
        // A book with no recent row reads as page 1.
        Assert.Equal(1, Db.GetLastPage(12345));

        Db.RemoveRecentBook(first.Id);
        Assert.Equal(second.Id, Assert.Single(Db.GetRecentBooks()).BookId);
    }

    [Fact]
    public void ShelfKeepsFavouritesAndStatusesAndCountsThem()
    {
        var a = _lib.AddBook("الف");
        var b = _lib.AddBook("ب");
        // ToggleFavorite returns the new favourite state.
        Assert.True(Db.ToggleFavorite(a.Id));
        Db.SetBookShelfStatus(b.Id, "Reading");
        Db.SetBookShelfStatus(a.Id, "Completed");

        var counts = Db.GetShelfCounts();
        // The five counts are compared as one tuple, in the order GetShelfCounts returns them.
        Assert.Equal((2, 1, 1, 0, 1), counts);
        var favourite = Assert.Single(Db.GetShelfItems("Favorite"));
        Assert.Equal(a.Id, favourite.BookId);
        // A favourite keeps its own reading status, so it appears in the Favorite list with status
        // Completed.
        Assert.Equal("Completed", favourite.Status);
        Assert.True(Db.IsBookFavorite(a.Id));

        // Unfavouriting keeps a book that has a reading status; a plain favourite leaves the shelf.
        Assert.False(Db.ToggleFavorite(a.Id));
        Assert.Equal("Completed", Db.GetShelfItem(a.Id)!.Status);
        Db.ToggleFavorite(b.Id);
        // Once b's status is Favorite it has no reading status of its own, so turning the
        // favourite off removes its shelf row entirely.
        Db.SetBookShelfStatus(b.Id, "Favorite");
        Assert.False(Db.ToggleFavorite(b.Id));
        Assert.Null(Db.GetShelfItem(b.Id));
    }

    [Fact]
    public void NotesAreAddedEditedAndDeleted()
    {
        var book = _lib.AddBook("کتاب");
        // AddNote returns the new row id, which is used below to match the read-back note and to
        // delete it.
        int id = Db.AddNote(new Note { BookId = book.Id, PageNumber = 3, Content = "پہلا", Tags = "اہم" });

        var note = Assert.Single(Db.GetNotesForBook(book.Id));
        // A note read back also carries the name of its book.
        Assert.Equal((id, "کتاب", "پہلا"), (note.Id, note.BookName, note.Content));
        note.Content = "دوسرا";
        Db.UpdateNote(note);
        Assert.Equal("دوسرا", Assert.Single(Db.GetAllNotes()).Content);

        Db.DeleteNote(id);
        Assert.Empty(Db.GetAllNotes());
    }

    [Fact]
    public void BookmarksAreAddedEditedAndDeleted()
    {
        var book = _lib.AddBook("کتاب");
        int id = Db.AddBookmark(new Bookmark { BookId = book.Id, PageNumber = 7, Title = "باب" });

        var bookmark = Assert.Single(Db.GetBookmarksForBook(book.Id));
        // PageDisplay is built from the page number, giving the page label with 7 for page 7.
        Assert.Equal((id, "کتاب", "صفحہ 7"), (bookmark.Id, bookmark.BookName, bookmark.PageDisplay));
        bookmark.Title = "فصل";
        Db.UpdateBookmark(bookmark);
        Assert.Equal("فصل", Assert.Single(Db.GetAllBookmarks()).Title);

        Db.DeleteBookmark(id);
        Assert.Empty(Db.GetAllBookmarks());
    }

    [Fact]
    public void TagsAreCountedAcrossNotesAndBookmarks()
    {
        var book = _lib.AddBook("کتاب");
        // A tag string holding an Arabic comma gives two tags. The tag shared by the note and the
        // bookmark counts 2 and is listed first.
        Db.AddNote(new Note { BookId = book.Id, PageNumber = 1, Content = "نوٹ", Tags = "فقہ، حدیث" });
        Db.AddBookmark(new Bookmark { BookId = book.Id, PageNumber = 2, Title = "نشان", Tags = "فقہ" });

        var tags = Db.GetAllUniqueTags();
        Assert.Equal(new[] { ("فقہ", 2), ("حدیث", 1) }, tags.Select(t => (t.TagName, t.Count)));

        var items = Db.GetItemsByTag("فقہ");
        // Items for one tag come from both sources: the note on page 1 and the bookmark on page 2.
        Assert.Equal(new[] { 1, 2 }, items.Select(i => i.PageNumber).OrderBy(p => p));
        Assert.Contains(items, i => i.Title == "نشان" && i.BookName == "کتاب");
    }

    [Fact]
    public void TocItemsKeepTheirOrderAndHierarchy()
    {
        var book = _lib.AddBook("کتاب");
        Db.AddTocItem(new TocItem { BookId = book.Id, Title = "بعد", PageNumber = 9 });
        Db.AddTocItem(new TocItem { BookId = book.Id, Title = "پہلے", PageNumber = 2 });
        // Items come back sorted by page, not in the order they were added.
        Assert.Equal(new[] { "پہلے", "بعد" }, Db.GetBookTOC(book.Id).Select(t => t.Title));

        // Each tuple is title, level and page. An item one level deeper becomes the child of the
        // item before it, and a return to a shallower level attaches to the last item at the level
        // above. The earlier two items are gone after this save.
        Db.SaveBookTocHierarchy(book.Id, new List<(string, int, int)> { ("باب", 1, 1), ("فصل", 2, 3), ("ذیلی", 3, 4), ("دوسری فصل", 2, 5), ("اگلا باب", 1, 0) });

        var toc = Db.GetBookTOC(book.Id);
        Assert.Equal(new[] { "باب", "فصل", "ذیلی", "دوسری فصل", "اگلا باب" }, toc.Select(t => t.Title));
        int chapter = toc[0].Id, section = toc[1].Id;
        Assert.Equal(new int?[] { null, chapter, section, chapter, null }, toc.Select(t => t.ParentId));
        // IsFolder is 1 only for the items that received children.
        Assert.Equal(new[] { 1, 1, 0, 0, 0 }, toc.Select(t => t.IsFolder));
        // The last item was given page 0 and reads back as page 1.
        Assert.Equal(1, toc[4].PageNumber);

        // The deleted chapter takes its direct children with it. The grandchild remains, along
        // with the next chapter.
        Db.DeleteTocItem(chapter);
        Assert.Equal(new[] { "ذیلی", "اگلا باب" }, Db.GetBookTOC(book.Id).Select(t => t.Title));
    }

    [Fact]
    public void PageTextIsSavedReadAndShifted()
    {
        var book = _lib.AddBook("کتاب");
        // Keys are page numbers. Missing pages read back as empty strings, so page n sits at index
        // n - 1. The start PDF page is stored per book.
        Db.SaveBookPagesBulk(book.Id, new Dictionary<int, string> { [2] = "دو", [5] = "پانچ" }, startPdfPage: 3);
        Assert.Equal(new[] { "", "دو", "", "", "پانچ" }, Db.GetAllBookPages(book.Id));
        Assert.Equal(5, Db.GetBookMaxUnicodePage(book.Id));
        Assert.Equal(3, Db.GetBookStartPdfPage(book.Id));

        Db.SaveBookPageText(book.Id, 2, "نیا");
        Assert.Equal("نیا", Db.GetBookPageText(book.Id, 2));

        // Inserting at page 2 adds an empty page there and moves that page and later pages up by
        // one. Deleting page 1 moves every later page down by one.
        Db.InsertBookUnicodePage(book.Id, 2);
        Assert.Equal(new[] { "", "", "نیا", "", "", "پانچ" }, Db.GetAllBookPages(book.Id));
        Db.DeleteBookUnicodePage(book.Id, 1);
        Assert.Equal(new[] { "", "نیا", "", "", "پانچ" }, Db.GetAllBookPages(book.Id));

        // The replace drops every existing page, leaving only the one given.
        Db.ReplaceBookPagesBulk(book.Id, new Dictionary<int, string> { [1] = "واحد" });
        Assert.Equal(new[] { "واحد" }, Db.GetAllBookPages(book.Id));
        // A book with no stored pages has a maximum page of 0.
        Assert.Equal(0, Db.GetBookMaxUnicodePage(999));
    }

    [Fact]
    public void OnlyBooksWithAStoredPageCountAsHavingText()
    {
        var empty = _lib.AddBook("خالی");
        var stored = _lib.AddBook("متن والی");
        Db.SaveBookPageText(stored.Id, 1, "متن");

        // Only the book with a saved page is listed; adding a book on its own stores no page text.
        var withText = Db.GetBookIdsWithUnicode();

        Assert.DoesNotContain(empty.Id, withText);
        Assert.Contains(stored.Id, withText);
    }

    [Fact]
    public void SearchHistoryAndSavedSearchesRoundTrip()
    {
        var book = _lib.AddBook("کتاب");
        Db.AddSearchHistory("نماز", "All");
        Db.AddSearchHistory("روزہ", "All");
        Db.AddSearchHistory("نماز", "All");
        // The repeated query appears once, first, so history lists newest first without
        // duplicates.
        Assert.Equal(new[] { "نماز", "روزہ" }, Db.GetSearchHistory().Select(h => h.Query));

        var results = new List<SearchResult>
        {
            new() { Book = book, Page = 4, Snippet = "…نماز…", MatchType = "متن" },
            new() { Book = null, Page = 1, Snippet = "بے کتاب" }
        };
        // The result without a book is not kept, so the saved search counts one result.
        Db.SaveSearchResults("میری تلاش", "نماز", results);

        var saved = Assert.Single(Db.GetSavedSearches());
        Assert.Equal(("میری تلاش", 1), (saved.Title, saved.ResultCount));
        // Parsing matches the stored results against the book list passed in, and SearchQuery
        // comes from the saved query. With an empty list nothing matches.
        var parsed = Assert.Single(Db.ParseSavedSearchResults(saved, new List<Book> { book }));
        Assert.Equal((book.Id, 4, "…نماز…", "نماز"), (parsed.Book.Id, parsed.Page, parsed.Snippet, parsed.SearchQuery));
        Assert.Empty(Db.ParseSavedSearchResults(saved, new List<Book>()));

        Db.DeleteSavedSearch(saved.Id);
        Db.ClearSearchHistory();
        Assert.Empty(Db.GetSavedSearches());
        Assert.Empty(Db.GetSearchHistory());
    }

    [Fact]
    public void ContentAndTocTitlesAreSearchedDirectly()
    {
        var book = _lib.AddBook("کتاب");
        var other = _lib.AddBook("دوسری");
        Db.SaveBookPagesBulk(book.Id, new Dictionary<int, string> { [1] = "شروع", [3] = "یہ صلوٰۃ کا بیان ہے" });
        Db.SaveBookPagesBulk(other.Id, new Dictionary<int, string> { [1] = "صلوٰۃ" });
        Db.AddTocItem(new TocItem { BookId = book.Id, Title = "باب الصلاۃ", PageNumber = 0 });

        // ہ and ة, and the diacritics, are folded as the app normalises text.
        var hits = Db.SearchBookContentsDirect("صلوة", new List<Book> { book });
        // Only the page holding the folded word is a hit. The other book is not in the list
        // passed, and the TOC title is not part of this search.
        var hit = Assert.Single(hits);
        Assert.Equal((book.Id, 3, "یہ صلوٰۃ کا بیان ہے"), (hit.Book.Id, hit.Page, hit.Snippet));

        // The title search reports page 1 for an entry added with page 0. Only the first book has
        // a TOC entry, so there is a single hit.
        var titles = Db.SearchBookTocTitles("الصلاة", new List<Book> { book, other });
        Assert.Equal((book.Id, 1, "باب الصلاۃ"), (Assert.Single(titles).Book.Id, titles[0].Page, titles[0].Snippet));
    }

    [Fact]
    public void AuthorsListTheirBooksAndKeepABiography()
    {
        Db.CreateFolder("حدیث");
        int hadith = Db.GetFolderIdByName("حدیث")!.Value;
        _lib.AddBook("صحیح", author: "امام", folderId: hadith);
        _lib.AddBook("سنن", author: "امام");
        _lib.AddBook("دیوان", author: "شاعر");

        // Each author is listed once.
        Assert.Equal(new[] { "امام", "شاعر" }, Db.GetAllAuthors());
        Assert.Equal(new[] { "سنن", "صحیح" }, Db.GetAuthorBooksFlat("امام").Select(b => b.Name));
        var tree = Db.GetAuthorBooksTree("امام");
        // The tree groups a book under its folder when it has one, and otherwise under its
        // category. The foldered book sits under its folder and the other under the default
        // category.
        Assert.Equal(new[] { "حدیث", "فقہ" }, tree.Select(n => n.Name));

        Db.SaveAuthorBiography("امام", "پہلا");
        Db.SaveAuthorBiography("امام", "دوسرا");
        // The second save overwrites the first, and an author never given a biography reads as
        // null.
        Assert.Equal("دوسرا", Db.GetAuthorBiography("امام"));
        Assert.Null(Db.GetAuthorBiography("شاعر"));
    }

    [Fact]
    public void DeletedFolderTakesItsSubfoldersAndBooks()
    {
        Db.CreateFolder("الف");
        int a = Db.GetFolderIdByName("الف")!.Value;
        Db.CreateFolder("ب", a);
        var book = _lib.AddBook("کتاب", folderId: Db.GetFolderIdByName("ب", "الف"));
        Db.SaveBookPageText(book.Id, 1, "متن");

        // Deleting a folder also removes its subfolders, their books and those books' stored page
        // text.
        Db.DeleteFolder(a);

        Assert.Empty(Db.GetLibraryFolders());
        Assert.Null(Db.GetBookById(book.Id));
        Assert.DoesNotContain(book.Id, Db.GetBookIdsWithUnicode());

        // A category shown without a folder row (id 0) is deleted by its name.
        var loose = _lib.AddBook("کھلی", category: "متفرق");
        var kept = _lib.AddBook("باقی", category: "دیگر");
        // Id 0 with a name deletes only the books of that category.
        Db.DeleteFolder(0, "متفرق");
        Assert.Null(Db.GetBookById(loose.Id));
        Assert.NotNull(Db.GetBookById(kept.Id));
    }

    [Fact]
    public void BookMetadataIsUpdatedAndADeletedBookDropsItsPages()
    {
        var book = _lib.AddBook("پرانا");
        Db.SaveBookPageText(book.Id, 1, "متن");

        Db.UpdateBookMetadata(book.Id, "نیا", "مصنف", "ناشر");
        var updated = Db.GetBookById(book.Id);
        Assert.Equal(("نیا", "مصنف", "ناشر"), (updated.Name, updated.Author, updated.Publisher));

        // Deleting a book also removes its stored page text.
        Db.DeleteBook(book.Id);
        Assert.Null(Db.GetBookById(book.Id));
        Assert.DoesNotContain(book.Id, Db.GetBookIdsWithUnicode());
    }

    [Fact]
    public void RenamedFolderKeepsItsPlace()
    {
        Db.CreateFolder("پرانا");
        int id = Db.GetFolderIdByName("پرانا")!.Value;
        // Renaming keeps the id, so the old name no longer resolves.
        Db.RenameFolder(id, "نیا");
        Assert.Equal(id, Db.GetFolderIdByName("نیا"));
        Assert.Null(Db.GetFolderIdByName("پرانا"));
    }

    [Fact]
    public void PdfIsFoundInThePdfFolderAndTheBookIsRelinked()
    {
        // The PDF sits in a subfolder of the configured PDF folder, so the lookup has to search
        // below it by file name.
        string pdfFolder = Directory.CreateDirectory(Path.Combine(_lib.Folder, "PDF", "فقہ")).FullName;
        File.WriteAllText(Path.Combine(pdfFolder, "ہدایہ.pdf"), "%PDF");
        Db.SaveSetting("PdfFolderPath", Path.Combine(_lib.Folder, "PDF"));
        var book = _lib.AddBook("ہدایہ", path: @"E:\Old\ہدایہ.pdf");
        var other = _lib.AddBook("غائب", path: @"E:\Old\غائب.pdf");

        // The stored path does not exist, so the file is found by name under the PDF folder and
        // the found path is saved back to the book. A name with no match gives an empty string.
        string found = PdfPathHelper.ResolvePdfPath(book, Db);
        Assert.Equal(Path.Combine(pdfFolder, "ہدایہ.pdf"), found);
        Assert.Equal(found, Db.GetBookById(book.Id).Path);
        Assert.Equal("", PdfPathHelper.ResolvePdfPath(other, Db));

        var moved = Directory.CreateDirectory(Path.Combine(_lib.Folder, "Moved", "sub")).FullName;
        File.Move(found, Path.Combine(moved, "ہدایہ.pdf"));
        // The pair is checked as (1, 2). The library holds two books, and only one file exists
        // under the new root, in a subfolder of it.
        Assert.Equal((1, 2), PdfPathHelper.RelinkAllBooks(Db, Path.Combine(_lib.Folder, "Moved")));
        Assert.Equal(Path.Combine(moved, "ہدایہ.pdf"), Db.GetBookById(book.Id).Path);
    }
}

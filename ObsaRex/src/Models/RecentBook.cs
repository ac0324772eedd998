/*
 * A recently opened book with its last page and open time.
 */
namespace ObsaRex.Models;

public class RecentBook
{
    public int BookId { get; set; }
    public string BookName { get; set; }
    public string AuthorName { get; set; }
    public string Category { get; set; }
    public string BookPath { get; set; }
    public int LastPage { get; set; }
    public DateTime LastOpened { get; set; }

    /// <summary>
    /// Publisher, Parent and FolderId stay unset here, and Downloaded stays false.
    /// </summary>
    public Book ToBook() => new() { Id = BookId, Name = BookName, Author = AuthorName, Category = Category, Path = BookPath };
}

namespace ObsaRex.Models;

/// <summary>
/// A row of BookShelves, with the book's details joined in. Status is Favorite, Reading,
/// PlanToRead or Completed.
/// </summary>
public class BookShelfItem
{
    public int BookId { get; set; }
    public string BookName { get; set; }
    public string AuthorName { get; set; }
    public string Category { get; set; }
    public string BookPath { get; set; }
    public bool IsFavorite { get; set; }
    public string Status { get; set; }
    public DateTime AddedDate { get; set; }
    public DateTime LastUpdated { get; set; }
    public string Notes { get; set; }
    public int LastPage { get; set; }

    public Book ToBook() => new() { Id = BookId, Name = BookName, Author = AuthorName, Category = Category, Path = BookPath };
}

namespace ObsaRex.Models;

/// <summary>
/// A row of Bookmarks; BookName comes from the joined ARABICBOOK row.
/// </summary>
public class Bookmark
{
    public int Id { get; set; }
    public int BookId { get; set; }
    public string BookName { get; set; }
    public int PageNumber { get; set; }
    public string Title { get; set; }
    public string Tags { get; set; }
    public string Color { get; set; }
    public DateTime CreatedDate { get; set; }

    public string FormattedDate => CreatedDate.ToString("dd/MM/yyyy HH:mm");
    public string PageDisplay => $"صفحہ {PageNumber}";
}

namespace ObsaRex.Models;

/// <summary>
/// A note or a bookmark carrying a tag, as GetItemsByTag returns them side by side.
/// </summary>
public class TaggedItem
{
    public int Id { get; set; }
    public string ItemType { get; set; }
    public int BookId { get; set; }
    public string BookName { get; set; }
    public int PageNumber { get; set; }
    public string Title { get; set; }
    public string ContentOrSnippet { get; set; }
    public string Tags { get; set; }
    public string Color { get; set; }
    public DateTime Date { get; set; }
}

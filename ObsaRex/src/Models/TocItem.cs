namespace ObsaRex.Models;

/// <summary>
/// A row of BookTOC. IsFolder is 0 or 1, as stored.
/// </summary>
public class TocItem
{
    public int Id { get; set; }
    public int BookId { get; set; }
    public int? ParentId { get; set; }
    public string Title { get; set; }
    public int PageNumber { get; set; }
    public int IsFolder { get; set; }
    public int SortOrder { get; set; }
}

namespace ObsaRex.Models;

/// <summary>
/// A row of ARABICBOOK. Downloaded is not a column: it says whether the book's PDF is on this
/// machine.
/// </summary>
public class Book
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Author { get; set; }
    public string Category { get; set; }
    public string Parent { get; set; }
    public string Path { get; set; }
    public string Publisher { get; set; }
    public int? FolderId { get; set; }
    public bool Downloaded { get; set; }
}

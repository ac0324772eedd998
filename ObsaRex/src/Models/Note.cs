namespace ObsaRex.Models;

/// <summary>
/// A row of Notes; BookName comes from the joined ARABICBOOK row.
/// </summary>
public class Note
{
    public int Id { get; set; }
    public int BookId { get; set; }
    public string BookName { get; set; }
    public int PageNumber { get; set; }
    public string Content { get; set; }
    public string Tags { get; set; }
    public string Color { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime UpdatedDate { get; set; }

    public string FormattedDate => UpdatedDate.ToString("dd/MM/yyyy HH:mm");
}

/*
 * A library folder with an optional parent folder id and sort position.
 */
namespace ObsaRex.Models;

public class LibraryFolder
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int? ParentId { get; set; }
    public int SortOrder { get; set; }
}

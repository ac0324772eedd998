namespace ObsaRex.Models;

/// <summary>
/// metadata_folder.json of a folder's .umm package: its books, and each book's contents by book id.
/// </summary>
public class UmmFolderPackageData
{
    public List<Book> Books { get; set; } = [];
    public Dictionary<int, List<TocItem>> BooksToc { get; set; } = [];
}

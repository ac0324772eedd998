namespace ObsaRex.Models;

/// <summary>
/// metadata.json of a book's .umm package.
/// </summary>
public class UmmPackageData
{
    public Book Book { get; set; }
    public List<TocItem> TocItems { get; set; } = [];
}

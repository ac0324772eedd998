/*
 * A tag name paired with a count.
 */
namespace ObsaRex.Models;

public class TagSummaryItem
{
    public string TagName { get; set; }
    public int Count { get; set; }
}

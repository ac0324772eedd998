/*
 * A contents-tree node wrapping a TocItem, with its child nodes and expanded state.
 */
using System.Collections.ObjectModel;

namespace ObsaRex.Models;

public class TocNode
{
    public TocItem ItemData { get; set; }
    public ObservableCollection<TocNode> Children { get; set; } = [];
    public bool IsExpanded { get; set; }
}

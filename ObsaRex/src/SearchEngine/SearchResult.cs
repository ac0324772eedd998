/*
 * Holds one search hit: the book, page and snippet found, plus the query and a match-type label.
 */
using ObsaRex.Models;

namespace ObsaRex.SearchEngine
{
    public class SearchResult
    {
        public Book Book { get; set; }
        public int Page { get; set; }
        public string Snippet { get; set; }
        public string SearchQuery { get; set; } = "";
        public string MatchType { get; set; } = "متن";
    }
}

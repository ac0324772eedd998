/*
 * A heading's title, level and Word page; LevelLabel shows level 2 as "H2".
 */
namespace ObsaRex.Services
{
    public class WordHeading
    {
        public string Title { get; set; } = "";

        public int Level { get; set; } = 1;

        public int WordPage { get; set; } = 1;

        public string LevelLabel => $"H{Level}";
    }
}

/*
 * Builds small Word packages in a temporary folder, runs them through
 * WordDocumentService.ExtractPagesAndHeadings and checks the marked page text and heading list it
 * returns. P, R, Footnote and PageBreak compose WordprocessingML fragments, and Docx zips them
 * with matching styles and footnotes parts. Other tests cover plain text, refused or missing
 * files, and StripFormattingMarkers. xUnit creates one instance per test, so each test gets its
 * own folder, which Dispose removes.
 */
using System.IO.Compression;
using ObsaRex.Services;
using Xunit;

namespace ObsaRex.Tests;

/// <summary>
/// How a Word file becomes page text with markers, through WordDocumentService as the import does.
/// </summary>
public sealed class WordImportTests : IDisposable
{
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// A new GUID per instance keeps tests from sharing or overwriting each other's files.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obsarex-word-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The recursive delete removes every .docx and .txt the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// pPr is always emitted, even when empty, so paragraph properties such as style, alignment or
    /// pageBreakBefore go in props.
    /// </summary>
    private static string P(string body, string props = "") => $"<w:p><w:pPr>{props}</w:pPr>{body}</w:p>";
    /// <summary>
    /// xml:space="preserve" keeps the trailing space of the plain run before the bold one, which
    /// the expected page text depends on; the text is inserted without XML escaping.
    /// </summary>
    private static string R(string text, bool bold = false) => $"<w:r>{(bold ? "<w:rPr><w:b/></w:rPr>" : "")}<w:t xml:space=\"preserve\">{text}</w:t></w:r>";
    /// <summary>
    /// The id must match a footnote passed to Docx, whose text then appears as "(id) text" in that
    /// page's footnote list.
    /// </summary>
    private static string Footnote(int id) => $"<w:r><w:footnoteReference w:id=\"{id}\"/></w:r>";
    private const string PageBreak = "<w:r><w:br w:type=\"page\"/></w:r>";

    private string Docx(string body, params (int Id, string Text)[] footnotes)
    {
        string path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".docx");
        // The using declaration closes the archive when Docx returns, so the file is complete
        // before the service opens it.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string xml)
        {
            // Disposing the writer closes the entry, which must happen before the next CreateEntry
            // in Create mode.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(xml);
        }
        Add("word/document.xml", $"<w:document xmlns:w=\"{W}\"><w:body>{body}</w:body></w:document>");
        // Custom carries outlineLvl 1, and the test expects it to come out as an H2 heading.
        Add("word/styles.xml", $"<w:styles xmlns:w=\"{W}\"><w:style w:type=\"paragraph\" w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/></w:style>" +
                               "<w:style w:type=\"paragraph\" w:styleId=\"Custom\"><w:name w:val=\"My Part\"/><w:pPr><w:outlineLvl w:val=\"1\"/></w:pPr></w:style></w:styles>");
        // The separator footnote with id -1 is written on purpose; its text must not show up in
        // any page.
        Add("word/footnotes.xml", $"<w:footnotes xmlns:w=\"{W}\"><w:footnote w:type=\"separator\" w:id=\"-1\"><w:p>{R("---")}</w:p></w:footnote>" +
                                  string.Concat(footnotes.Select(f => $"<w:footnote w:id=\"{f.Id}\"><w:p>{R(f.Text)}</w:p></w:footnote>")) + "</w:footnotes>");
        return path;
    }

    [Fact]
    public void PagesHeadingsAndFootnotesComeOutMarked()
    {
        string body =
            P(R("پہلا باب"), "<w:pStyle w:val=\"Heading1\"/>") +
            P(R("عام متن ") + R("جلی", bold: true) + Footnote(1)) +
            P(R("درمیان"), "<w:jc w:val=\"center\"/>") +
            P(PageBreak + R("دوسرا صفحہ") + Footnote(2)) +
            P(R("ذیلی حصہ"), "<w:pStyle w:val=\"Custom\"/>") +
            P(R("تیسرا صفحہ"), "<w:pageBreakBefore/>");

        var (pages, headings) = WordDocumentService.ExtractPagesAndHeadings(Docx(body, (1, "پہلا حاشیہ"), (2, "دوسرا حاشیہ")));

        // One explicit page break plus one pageBreakBefore give three pages.
        Assert.Equal(3, pages.Count);
        Assert.Equal(
            "[[H1]]پہلا باب[[/H1]]\n" +
            "عام متن [[B]]جلی[[/B]][[FN]]1[[/FN]]\n" +
            "[[C]]درمیان[[/C]]\n\n" +
            "[[FOOTNOTES]]\n(1) پہلا حاشیہ",
            pages[0].Replace("\r\n", "\n"));
        // Footnote numbers run on across pages; each page lists its own.
        Assert.Equal("دوسرا صفحہ[[FN]]2[[/FN]]\n[[H2]]ذیلی حصہ[[/H2]]\n\n[[FOOTNOTES]]\n(2) دوسرا حاشیہ", pages[1].Replace("\r\n", "\n"));
        // A page with no footnote references gets no [[FOOTNOTES]] section, so its text is just
        // the paragraph.
        Assert.Equal("تیسرا صفحہ", pages[2]);
        // Heading tuples are title, level and the 1-based page the heading is on.
        Assert.Equal(new[] { ("پہلا باب", 1, 1), ("ذیلی حصہ", 2, 2) }, headings.Select(h => (h.Title, h.Level, h.WordPage)));
    }

    [Fact]
    public void AnOversizedPageIsSplitWithItsFootnotesOnTheLastPart()
    {
        string paragraph = new string('ا', 1000);
        // Four paragraphs of 1001 characters and no page break make one Word page that is too
        // long.
        string body = string.Concat(Enumerable.Range(0, 4).Select(i => P(R(paragraph + i)))) +
                      P(R("آخری باب"), "<w:pStyle w:val=\"Heading1\"/>") +
                      P(R("اختتام") + Footnote(1));

        var (pages, headings) = WordDocumentService.ExtractPagesAndHeadings(Docx(body, (1, "حاشیہ")));

        // The two pages come from splitting by size, not from any break in the body.
        Assert.Equal(2, pages.Count);
        Assert.StartsWith(paragraph + "0", pages[0]);
        Assert.DoesNotContain("[[FOOTNOTES]]", pages[0]);
        Assert.Contains("[[FOOTNOTES]]", pages[1]);
        // The heading is moved to the part that now holds it.
        Assert.Equal(2, Assert.Single(headings).WordPage);
    }

    [Fact]
    public void PlainTextIsOnePageAndOtherFilesAreRefused()
    {
        string txt = Path.Combine(_folder, "a.txt");
        File.WriteAllText(txt, "سطر ایک\nسطر دو");
        var (pages, headings) = WordDocumentService.ExtractPagesAndHeadings(txt);
        // Line breaks in a .txt file are kept as they are.
        Assert.Equal("سطر ایک\nسطر دو", Assert.Single(pages));
        Assert.Empty(headings);

        string pdf = Path.Combine(_folder, "a.pdf");
        File.WriteAllText(pdf, "%PDF");
        // An existing file with an unsupported extension is refused, while a missing .docx raises
        // FileNotFoundException.
        Assert.Throws<NotSupportedException>(() => WordDocumentService.ExtractPages(pdf));
        Assert.Throws<FileNotFoundException>(() => WordDocumentService.ExtractPages(Path.Combine(_folder, "none.docx")));
    }

    [Fact]
    public void MarkersAreStrippedForPlainText()
    {
        // Markers are removed, a footnote reference becomes "(1)", and [[FOOTNOTES]] becomes a
        // rule line followed by a label line.
        Assert.Equal("باب\nمتن جلی (1)\n────────────────────────\nحاشیہ:\n(1) نوٹ",
            WordDocumentService.StripFormattingMarkers("[[H1]]باب[[/H1]]\n[[C]]متن [[B]]جلی[[/B]][[FN]]1[[/FN]][[/C]]\n[[FOOTNOTES]]\n(1) نوٹ"));
        Assert.Equal("", WordDocumentService.StripFormattingMarkers(null));
    }
}

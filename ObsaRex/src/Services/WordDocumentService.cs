/*
 * Turns a .docx, .doc or .txt file into a list of page strings, and for .docx also a list of
 * headings with 1-based page numbers. For .docx it opens the zip package, reads the style,
 * footnote and endnote parts first, then walks document.xml's body in order. A by-ref
 * ExtractionContext (page buffer, finished pages, headings, break flags) and ResourcesContext
 * (heading-style map, note texts, running note counter, pending notes) are shared across that
 * walk. Page text carries inline markers such as [[H1]], [[B]], [[C]], [[FN]] and [[FOOTNOTES]],
 * which StripFormattingMarkers removes. Oversized XML results first try Word COM automation and
 * otherwise are re-split by a character budget; .doc goes straight to COM and .txt becomes one
 * page.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using System.Runtime.InteropServices;

namespace ObsaRex.Services;

/// <summary>
/// Reads .doc / .docx with Word-like pagination:
///  - explicit page breaks (w:br type="page", w:lastRenderedPageBreak)
///  - forced breaks (w:sectPr attributes)
///  - XML tables and rows
/// and auto-splits long content using a character budget so users
/// always read smaller digestible chunks.
///
/// .DOC (binary) legacy format is handled via COM automation (Word Interop)
/// which gives you the EXACT same paragraph/page-break splitting as .docx,
/// matching Microsoft Word 1:1.
/// </summary>
public static class WordDocumentService
{
    /// <summary>
    /// Every element and attribute in document.xml, styles.xml and the note parts is qualified with
    /// this namespace, so every lookup below is built as W + localName.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Discards the heading list and otherwise behaves and throws exactly like
    /// ExtractPagesAndHeadings.
    /// </summary>
    public static List<string> ExtractPages(string filePath)
    {
        return ExtractPagesAndHeadings(filePath).Pages;
    }

    /// <summary>Same extraction but also returns heading list with Word-page numbers (for sehifa sync).</summary>
    public static (List<string> Pages, List<WordHeading> Headings) ExtractPagesAndHeadings(string filePath)
    {
        // A blank path or a path to no existing file throws FileNotFoundException before any
        // format dispatch.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("ورڈ فائل موجود نہیں ہے۔", filePath);

        // Lower-cased so ".DOCX" or ".Doc" take the same branches as the lower-case forms.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (ext == ".doc")
        {
            // Legacy binary .doc -> convert through Word COM automation for TRUE page splitting.
            var pages = ExtractPagesViaWordCom(filePath);
            // The COM extractor returns only page text, so .doc files always come back with an
            // empty heading list.
            return (pages, new List<WordHeading>());
        }

        if (ext == ".docx")
        {
            // foundBreaks is true when any page-break marker, pageBreakBefore or non-continuous
            // section break was met while walking the body.
            var xml = ExtractPagesFromDocxXml(filePath, out bool foundBreaks);
            var xmlPages = xml.Pages;
            var xmlHeadings = xml.Headings;

            // ── Smarter strategy ─────────────────────────────────────────────
            // If our XML pagination gave a single huge page (no explicit page-break
            // markers found — Word may have stored breaks in a layout we did not
            // parse, or inserted them via header/footer/text-frame), fall back to
            // the Word COM extractor which always matches what Word itself shows
            // when the user reads the file.
            bool hugeSingle = xmlPages.Any(p => p.Length > 4000)
                              || (!foundBreaks && xmlPages.Count <= 1
                                  && (xmlPages.FirstOrDefault()?.Length ?? 0) > 2500);

            // Example: XML pages of 1200 and 4100 characters trigger the fallback through the 4000
            // limit; a single 3000-character page triggers it only when no break marker was found.
            if (hugeSingle)
            {
                try
                {
                    // Any COM failure, such as Word not being registered, lands in the empty catch
                    // below and the XML pages are used instead.
                    var com = ExtractPagesViaWordCom(filePath);
                    // The COM pages replace the XML pages only when they are both more numerous
                    // and at least two; otherwise the XML result continues to the split step.
                    if (com.Count > xmlPages.Count && com.Count > 1)
                    {
                        // Recompute headings' Word-page numbers from COM pages by
                        // locating each heading title in the COM pages.
                        RemapHeadingsToPages(xmlHeadings, com);
                        // Heading titles and levels still come from the XML pass; only their
                        // WordPage values now point into the COM pages.
                        return (com, xmlHeadings);
                    }
                }
                catch { /* Fall through to the XML result */ }
            }

            // Auto-split oversized pages as a final safety net (also handles
            // very long continuous runs even when break markers exist).
            SplitOversizedPages(xmlPages, xmlHeadings, maxCharsPerPage: 2600);

            // Both lists may have been rewritten in place by SplitOversizedPages just above.
            return (xmlPages, xmlHeadings);
        }

        if (ext == ".txt")
        {
            // Plain text is read as UTF-8 and returned whole as one page, with no splitting and no
            // headings.
            var text = File.ReadAllText(filePath, Encoding.UTF8);
            return (new List<string> { text }, new List<WordHeading>());
        }

        // Any other extension, including none, throws NotSupportedException.
        throw new NotSupportedException("صرف .docx اور .doc (یا .txt) فائلیں سپورٹ کی جاتی ہیں۔");
    }

    /// <summary>
    /// Read word/styles.xml to figure out which style ids are headings (even if the
    /// paragraph doesn't have an explicit w:outlineLvl on it). This handles:
    ///   - "Heading1".."Heading9" by name
    ///   - Custom styles whose w:outlineLvl is set inside styles.xml
    ///   - Title style (treated as level 1)
    /// </summary>
    private static Dictionary<string, int> ReadStyleHeadingLevels(ZipArchive archive)
    {
        // Keys ignore case, so a paragraph's pStyle value matches its styles.xml entry regardless
        // of capitalisation.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Any read or parse error is swallowed and whatever entries were mapped before the error
        // are returned.
        try
        {
            var entry = archive.GetEntry("word/styles.xml");
            // Without styles.xml the map stays empty and ProcessParagraph falls back to parsing
            // the paragraph's style id as a name.
            if (entry == null) return map;
            using var s = entry.Open();
            var doc = XDocument.Load(s);
            var styles = doc.Root?.Elements(W + "style");
            if (styles == null) return map;

            foreach (var st in styles)
            {
                var type = (string?)st.Attribute(W + "type") ?? "";
                // Character, table and numbering styles are skipped; only paragraph styles can
                // make a heading.
                if (!string.Equals(type, "paragraph", StringComparison.OrdinalIgnoreCase)) continue;
                var styleId = (string?)st.Attribute(W + "styleId") ?? "";
                if (string.IsNullOrEmpty(styleId)) continue;

                // 1) Direct outlineLvl in styleId.
                var pPr = st.Element(W + "pPr");
                var ol = pPr?.Element(W + "outlineLvl");
                // outlineLvl values 0..8 become levels 1..9; a missing, non-numeric or
                // out-of-range value falls through to the name checks.
                if (ol != null && int.TryParse((string?)ol.Attribute(W + "val"), out var lvl) && lvl >= 0 && lvl <= 8)
                {
                    map[styleId] = lvl + 1; // 1..9
                    continue;
                }

                // 2) Style name patterns: "Heading 1", "Heading1", "Title", "Sub-title", etc.
                var nm = (string?)st.Element(W + "name")?.Attribute(W + "val") ?? "";
                // The display name is tried first, then the style id, e.g. name "heading 2" gives
                // 2, or name "My Head" with id "Heading4" gives 4; a style matching neither gets
                // no entry.
                int byName = ParseHeadingLevelFromName(nm);
                if (byName <= 0) byName = ParseHeadingLevelFromName(styleId);
                if (byName > 0) map[styleId] = byName;
            }
        }
        catch { }
        return map;
    }

    private static int ParseHeadingLevelFromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return 0;
        // Trace: "Heading 3" becomes "heading 3", then " 3" after removing "heading", then 3;
        // "heading10" gives 10, which is out of range, so 0.
        var t = name.Trim().ToLowerInvariant();
        // English built-in patterns
        if (t.StartsWith("heading ") || t.StartsWith("heading"))
        {
            if (int.TryParse(t.Replace("heading", "").Trim(), out var n) && n >= 1 && n <= 9) return n;
        }
        // "Title" maps to level 1; every other name, such as "Subtitle", returns 0, meaning not a
        // heading.
        if (t == "title") return 1;
        return 0;
    }

    /// <summary>
    /// Strip our internal markdown-style markers for plain text use (search indexing, etc.).
    /// </summary>
    public static string StripFormattingMarkers(string? text)
    {
        // Null or empty input gives "". Heading, centre and bold tags are deleted outright,
        // footnote references become " (n)", and the footnote-block marker becomes a rule line
        // with a label. Only H1..H3 tags exist because ProcessParagraph clamps levels to that
        // range.
        if (string.IsNullOrEmpty(text)) return "";
        return text
            .Replace("[[H1]]", "").Replace("[[/H1]]", "")
            .Replace("[[H2]]", "").Replace("[[/H2]]", "")
            .Replace("[[H3]]", "").Replace("[[/H3]]", "")
            .Replace("[[C]]", "").Replace("[[/C]]", "")
            .Replace("[[B]]", "").Replace("[[/B]]", "")
            .Replace("[[FN]]", " (").Replace("[[/FN]]", ")")
            .Replace("[[FOOTNOTES]]", "────────────────────────\nحاشیہ:");
    }

    /// <summary>
    /// After a re-extraction (e.g. COM fallback returning more pages), recompute the
    /// Word-page numbers for each heading by locating its title text.
    /// </summary>
    private static void RemapHeadingsToPages(List<WordHeading> headings, List<string> pages)
    {
        // A null or empty heading or page list leaves the headings untouched.
        if (headings == null || headings.Count == 0 || pages == null || pages.Count == 0) return;

        // Always start heading 0 at page 1, then scan forward (heading order is document order).
        int startPage = 0;
        foreach (var h in headings)
        {
            // Headings with blank titles keep their old page number and do not move the search
            // start.
            if (string.IsNullOrWhiteSpace(h.Title)) continue;
            var needle = h.Title.Trim();
            // Each search begins at the previous heading's page, not after it, so two headings on
            // one page both match there and a title repeated earlier in the document is not picked
            // up by a later heading.
            for (int i = startPage; i < pages.Count; i++)
            {
                // A case-insensitive substring test; pages still containing [[H1]]Title[[/H1]]
                // markers match because the title sits between the tags verbatim.
                if (pages[i].Contains(needle, StringComparison.OrdinalIgnoreCase))
                {
                    // A heading whose title appears on no remaining page keeps its previous
                    // WordPage and does not advance startPage.
                    h.WordPage = i + 1;
                    startPage = i;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Text-box and table-cell content sometimes appears as one giant page during
    /// XML extraction (e.g. legacy Word shapes). This re-splits any page above the
    /// maxCharsPerPage threshold while preserving the heading markers.
    /// </summary>
    private static void SplitOversizedPages(List<string> pages, List<WordHeading>? headings, int maxCharsPerPage = 2600)
    {
        // Null or empty page lists are left alone.
        if (pages == null || pages.Count == 0) return;
        // Splitting starts only above maxCharsPerPage + 800, 3400 characters by default, so pages
        // between 2600 and 3400 stay whole while split pages are cut near 2600.
        if (!pages.Any(p => p.Length > maxCharsPerPage + 800)) return;

        var newPages = new List<string>();
        // Track which old page maps to the new range of new pages, for heading remap.
        var oldToNewFirstPage = new Dictionary<int, int>();

        for (int idx = 0; idx < pages.Count; idx++)
        {
            int oldPageNo = idx + 1;
            // Records the 1-based index the first fragment of this old page will have; the check
            // near the end uses it to see whether this page has produced any fragment yet.
            oldToNewFirstPage[oldPageNo] = newPages.Count + 1;

            var content = pages[idx] ?? "";
            if (content.Length <= maxCharsPerPage + 800)
            {
                newPages.Add(content);
                continue;
            }

            // Keep footnote block on the LAST chunk only (so heading markers stay intact).
            string body = content;
            string fnBlock = "";
            // The footnote block is removed before splitting so it is never cut across fragments
            // and ends up on the last fragment only.
            var fnIdx = content.IndexOf("[[FOOTNOTES]]", StringComparison.Ordinal);
            if (fnIdx >= 0)
            {
                body = content.Substring(0, fnIdx).TrimEnd('\r', '\n');
                fnBlock = content.Substring(fnIdx);
            }

            // Split body by paragraph (empty entries are kept)
            var paras = body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            // Accumulates lines for the current fragment; lines are never cut, so a single line
            // longer than the budget becomes its own oversized fragment.
            var sb = new StringBuilder();
            foreach (var p in paras)
            {
                // Example with budget 2600: a 2000-character buffer plus a 700-character line
                // gives 2701 > 2600, so the 2000 characters become a page and the 700-character
                // line starts the next one.
                if (sb.Length > 0 && sb.Length + p.Length + 1 > maxCharsPerPage)
                {
                    newPages.Add(sb.ToString().TrimEnd('\r', '\n'));
                    sb.Clear();
                }
                // Uses Environment.NewLine between lines, matching how ProcessParagraph ends
                // paragraphs.
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(p);
            }

            // Append footnotes onto the last fragment (or as a baby-extra page).
            if (fnBlock.Length > 0)
            {
                // A blank line separates the body from the footnote marker, as
                // FlushFootnotesToPage does.
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine();
                }
                sb.Append(fnBlock);
            }

            // Adds the remaining buffer, and the second test makes sure an old page that has
            // produced no fragment yet still produces one.
            if (sb.Length > 0 || newPages.Count < oldToNewFirstPage[oldPageNo])
            {
                newPages.Add(sb.ToString().TrimEnd('\r', '\n'));
            }
        }

        // The caller's list is replaced in place, so ExtractPagesAndHeadings sees the new pages
        // without a return value.
        pages.Clear();
        pages.AddRange(newPages);

        // Remap headings to the (new) page numbers by scanning for their titles.
        if (headings != null && headings.Count > 0)
        {
            // Page numbers shift after splitting, so headings are re-located by title text.
            RemapHeadingsToPages(headings, pages);
        }
    }

    private static Dictionary<string, string> ReadNotesMap(ZipArchive archive, string entryPath, string noteTagName)
    {
        // Maps each note id to its plain text; ids compare case-insensitively and a repeated id
        // keeps the last note read.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var entry = archive.GetEntry(entryPath);
            // A missing notes part yields an empty map, so every reference to it is later ignored.
            if (entry == null) return map;
            
            using var s = entry.Open();
            var doc = XDocument.Load(s);
            var notes = doc.Root?.Elements(W + noteTagName);
            if (notes == null) return map;

            foreach (var n in notes)
            {
                var type = (string?)n.Attribute(W + "type") ?? "";
                // Separator and continuation notes are layout notes with no reader content and are
                // skipped.
                if (string.Equals(type, "separator", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "continuationSeparator", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "continuationNotice", StringComparison.OrdinalIgnoreCase))
                    continue;

                var id = (string?)n.Attribute(W + "id") ?? "";
                if (string.IsNullOrEmpty(id)) continue;
                // Numeric ids at or below zero are skipped; non-numeric ids are kept.
                if (int.TryParse(id, out int parsedId) && parsedId <= 0) continue;

                var sb = new StringBuilder();
                foreach (var paraElem in n.Elements(W + "p"))
                {
                    var pb = new StringBuilder();
                    // Descendants rather than Elements, so runs nested in hyperlinks or other
                    // wrappers are read too.
                    foreach (var run in paraElem.Descendants(W + "r"))
                    {
                        foreach (var child in run.Elements())
                        {
                            // Text is copied, tabs become spaces, and line and carriage breaks
                            // become newlines; all other run children are ignored.
                            if (child.Name == W + "t") pb.Append(child.Value);
                            else if (child.Name == W + "tab") pb.Append(' ');
                            else if (child.Name == W + "br" || child.Name == W + "cr") pb.AppendLine();
                        }
                    }
                    // Paragraphs that trim to nothing are dropped, and the rest are joined with
                    // single newlines.
                    var para = pb.ToString().Trim();
                    if (para.Length > 0)
                    {
                        if (sb.Length > 0) sb.AppendLine();
                        sb.Append(para);
                    }
                }
                var txt = sb.ToString().Trim();
                // Notes with no text are not stored, so references to them later emit no number at
                // all.
                if (!string.IsNullOrEmpty(txt)) map[id] = txt;
            }
        }
        catch { }
        return map;
    }

    // ============================================================
    //  .docx XML-based pagination (paragraph/table/page-break aware).
    // ============================================================

    // Struct to hold the state of the current page being built
    private struct ExtractionContext
    {
        /// <summary>
        /// Holds the page being built; FlushCurrentPage moves it into pages and clears it.
        /// </summary>
        public StringBuilder currentPage;
        public List<string> pages;
        /// <summary>
        /// Set by every page break, rendered break, pageBreakBefore or non-continuous section;
        /// reported back as foundBreaks.
        /// </summary>
        public bool hasBreaks;
        /// <summary>
        /// True right after a flush until content arrives; used to collapse back-to-back breaks
        /// into one page boundary and to avoid blank lines at the top of a page.
        /// </summary>
        public bool justBrokePage;
        /// <summary>
        /// Headings in document order, each with the 1-based page where its paragraph began.
        /// </summary>
        public List<WordHeading> headings;
    }

    // Struct for global extraction context (resources)
    private struct ResourcesContext
    {
        /// <summary>
        /// Style id to heading level 1..9, from ReadStyleHeadingLevels.
        /// </summary>
        public Dictionary<string, int> styleHeadingLevels;
        public Dictionary<string, string> footnotesMap;
        /// <summary>
        /// One running number shared by footnotes and endnotes across the whole document; it is
        /// never reset per page.
        /// </summary>
        public int footnoteCounter;
        public Dictionary<string, string> endnotesMap;
        /// <summary>
        /// Notes referenced since the last flush; FlushFootnotesToPage writes them under the page
        /// being closed, then clears the list.
        /// </summary>
        public List<(string RefNumber, string Text)> pageFootnotes;
    }

    // Struct for parsing a single paragraph
    private struct ParagraphParseState
    {
        public StringBuilder paraBuilder;
        /// <summary>
        /// True once text or a note reference has been added; a tab alone does not set it.
        /// </summary>
        public bool paraHasContent;
        /// <summary>
        /// 0 means not a heading; otherwise 1..9.
        /// </summary>
        public int headingLevel;
    }

    private static (List<string> Pages, List<WordHeading> Headings) ExtractPagesFromDocxXml(string filePath, out bool foundBreaks)
    {
        // Assigned first because it is an out parameter; overwritten with the real value only on
        // normal completion.
        foundBreaks = false;
        using var archive = ZipFile.OpenRead(filePath);
        
        // Resources are loaded before the body because paragraphs need heading levels and note
        // texts while being walked.
        var res = new ResourcesContext();
        res.footnoteCounter = 0;
        res.pageFootnotes = new List<(string, string)>();
        res.styleHeadingLevels = ReadStyleHeadingLevels(archive);
        res.footnotesMap = ReadNotesMap(archive, "word/footnotes.xml", "footnote");
        res.endnotesMap = ReadNotesMap(archive, "word/endnotes.xml", "endnote");

        var entry = archive.GetEntry("word/document.xml");
        // A zip without word/document.xml is rejected with InvalidDataException.
        if (entry == null) throw new InvalidDataException("یہ درست .docx فائل نہیں ہے۔");

        using var s = entry.Open();
        var doc = XDocument.Load(s);
        
        // Both contexts are structs passed by ref everywhere, so value fields such as hasBreaks,
        // justBrokePage and footnoteCounter keep their changes across calls.
        var ctx = new ExtractionContext();
        ctx.pages = new List<string>();
        ctx.headings = new List<WordHeading>();
        ctx.currentPage = new StringBuilder();
        ctx.justBrokePage = false;

        var body = doc.Root?.Element(W + "body");
        // A document with no body returns a single empty page and no headings.
        if (body == null) return (new List<string> { "" }, ctx.headings);

        // Only paragraphs, tables and structured document tags are handled by ProcessBlockElement;
        // other body children, such as the final sectPr, are ignored.
        foreach (var bodyChild in body.Elements())
        {
            ProcessBlockElement(bodyChild, ref ctx, ref res);
        }

        // Append any pending footnotes at the end of the document
        FlushFootnotesToPage(ref ctx, ref res);

        // Always push whatever is in the current page buffer at the end.
        var last = ctx.currentPage.ToString().TrimEnd('\r', '\n');
        // The last page is kept if it has text, or if no page exists yet, so the result always
        // holds at least one page.
        if (last.Length > 0 || ctx.pages.Count == 0) ctx.pages.Add(last);

        foundBreaks = ctx.hasBreaks;
        return (ctx.pages.Count > 0 ? ctx.pages : new List<string> { "" }, ctx.headings);
    }
    
    // Inject the accumulated footnotes block as a separate section on the current page
    private static void FlushFootnotesToPage(ref ExtractionContext ctx, ref ResourcesContext res)
    {
        // With nothing pending, the page is left untouched.
        if (res.pageFootnotes.Count == 0) return;
        if (ctx.currentPage.Length > 0)
        {
            // Trailing newlines are trimmed and replaced by exactly one blank line before the
            // marker.
            var currentText = ctx.currentPage.ToString().TrimEnd('\r', '\n');
            ctx.currentPage.Clear();
            ctx.currentPage.Append(currentText);
            ctx.currentPage.AppendLine();
            ctx.currentPage.AppendLine();
        }
        // Result shape: "body", blank line, "[[FOOTNOTES]]", then one "(n) text" line per note,
        // which SplitOversizedPages and StripFormattingMarkers both recognise.
        ctx.currentPage.AppendLine("[[FOOTNOTES]]");
        foreach (var fn in res.pageFootnotes)
        {
            ctx.currentPage.AppendLine($"({fn.RefNumber}) {fn.Text}");
        }
        // Cleared so each note is written once, under the page on which it was referenced.
        res.pageFootnotes.Clear();
    }

    private static void FlushCurrentPage(bool allowEmpty, ref ExtractionContext ctx, ref ResourcesContext res)
    {
        // Footnotes go first so they land on the page being closed, not the next one.
        FlushFootnotesToPage(ref ctx, ref res);
        var last = ctx.currentPage.ToString().TrimEnd('\r', '\n');
        // An empty page is dropped unless allowEmpty is set; the buffer is cleared either way.
        if (last.Length > 0 || allowEmpty)
        {
            ctx.pages.Add(last);
        }
        ctx.currentPage.Clear();
    }

    private static void ProcessParagraph(XElement p, ref ExtractionContext ctx, ref ResourcesContext res)
    {
        // default gives an empty state; paraBuilder is created later, after the break-before
        // handling.
        ParagraphParseState ps = default;
        var pPr = p.Element(W + "pPr");

        // Page-break before (always a real page boundary)
        if (pPr?.Element(W + "pageBreakBefore") != null)
        {
            // Flushing happens before this paragraph's text, so the paragraph opens the new page.
            ctx.hasBreaks = true;
            // Skipped when a break just happened and nothing was added since, so two adjacent
            // breaks give one boundary. allowEmpty is false for the very first page, so a break on
            // the first paragraph adds no leading empty page.
            if (!ctx.justBrokePage || ctx.currentPage.Length > 0)
                FlushCurrentPage(allowEmpty: ctx.pages.Count > 0, ref ctx, ref res);
            ctx.justBrokePage = true;
        }

        // ── Determine heading level from styleId or explicit outlineLvl ──
        ps.headingLevel = 0;

        // An explicit outlineLvl on the paragraph wins over any style-derived level.
        var outlineEl = pPr?.Element(W + "outlineLvl");
        if (outlineEl != null && int.TryParse((string?)outlineEl.Attribute(W + "val"), out var lvl) && lvl >= 0 && lvl <= 8)
        {
            ps.headingLevel = lvl + 1;
        }
        else
        {
            var pStyleEl = pPr?.Element(W + "pStyle");
            var styleId = (string?)pStyleEl?.Attribute(W + "val") ?? "";
            if (!string.IsNullOrEmpty(styleId))
            {
                // Lookup style id (e.g. "Heading1", custom ids)
                if (!res.styleHeadingLevels.TryGetValue(styleId, out ps.headingLevel))
                {
                    // Reached when the style id is missing from the map (TryGetValue has set 0);
                    // e.g. id "Heading2" still gives 2 without styles.xml.
                    ps.headingLevel = ParseHeadingLevelFromName(styleId);
                }
            }
        }

        // Center alignment usually marks order/quranic lines
        bool isCentered = string.Equals((string?)pPr?.Element(W + "jc")?.Attribute(W + "val"), "center", StringComparison.OrdinalIgnoreCase);

        // Captured before walking children because inline breaks inside the paragraph flush pages;
        // the heading is recorded against the page where the paragraph began.
        int currentPageNumberIfBreak = ctx.pages.Count + 1;
        ps.paraBuilder = new StringBuilder();
        ps.paraHasContent = false;

        // Fills paraBuilder and may flush pages itself on inline page breaks.
        WalkParagraphChildren(p, ref ctx, ref res, ref ps);

        // Empty paragraphs and those whose content was all flushed by an inline break skip this
        // branch.
        if (ps.paraBuilder.Length > 0 || ps.paraHasContent)
        {
            var paraText = ps.paraBuilder.ToString();
            // Formatting markers are removed for the heading title, so footnote references appear
            // as " (n)" in it.
            var cleanText = StripFormattingMarkers(paraText).Trim();

            // ── Heading detection ────────────────────────────────────────────────
            if (ps.headingLevel > 0 && !string.IsNullOrWhiteSpace(cleanText))
            {
                // A heading needs a non-zero level and some visible text; whitespace-only heading
                // paragraphs fall through to the other branches.
                ctx.headings.Add(new WordHeading
                {
                    Title = cleanText,
                    Level = ps.headingLevel,
                    WordPage = currentPageNumberIfBreak
                });
                // Levels above 3 are rendered with the H3 marker, e.g. level 5 gives
                // [[H3]]…[[/H3]], while the WordHeading keeps level 5.
                int m = Math.Clamp(ps.headingLevel, 1, 3);
                ctx.currentPage.Append($"[[H{m}]]{cleanText}[[/H{m}]]");
            }
            else if (isCentered && !string.IsNullOrWhiteSpace(paraText))
            {
                // Centred text keeps its inner [[B]] and [[FN]] markers because the raw paragraph
                // text is wrapped, not the stripped one.
                ctx.currentPage.Append($"[[C]]{paraText.Trim()}[[/C]]");
            }
            else
            {
                ctx.currentPage.Append(paraText);
            }
            // Every emitted paragraph ends with Environment.NewLine; the table code relies on this
            // ending.
            ctx.currentPage.AppendLine();
            ctx.justBrokePage = false;
        }
        else if (!ctx.justBrokePage && ctx.currentPage.Length > 0)
        {
            // An empty paragraph becomes a blank line, except at the very top of a page.
            ctx.currentPage.AppendLine();
        }

        // Paragraph inside a section that declares a hard page break (e.g.
        // sectPr with <w:type w:val="nextPage"/>) ends the current page.
        var sectPr = pPr?.Element(W + "sectPr");
        // A sectPr in the paragraph properties closes a section after this paragraph's text, so
        // the text stays on the earlier page.
        if (sectPr != null)
        {
            var sectType = (string?)sectPr.Element(W + "type")?.Attribute(W + "val") ?? "";
            // Any type other than "continuous", including a missing w:type (read as ""), counts as
            // a page break.
            if (!string.Equals(sectType, "continuous", StringComparison.OrdinalIgnoreCase))
            {
                ctx.hasBreaks = true;
                // allowEmpty is true here, so a section ending on an empty buffer still adds an
                // empty page.
                FlushCurrentPage(allowEmpty: true, ref ctx, ref res);
                ctx.justBrokePage = true;
            }
        }
    }

    private static void WalkParagraphChildren(XElement node, ref ExtractionContext ctx, ref ResourcesContext res, ref ParagraphParseState ps)
    {
        // Called recursively for wrapper elements, sharing the same paragraph state.
        foreach (var child in node.Elements())
        {

            if (child.Name == W + "r")
            {
                // A run (text chunk). Get its bold attribute
                var rPr = child.Element(W + "rPr");
                // Bold when w:b is present and its val is absent or not "0"/"false"; e.g. <w:b/>
                // and w:val="1" are bold, w:val="false" is not.
                var isBold = rPr?.Element(W + "b") != null && !string.Equals((string?)rPr.Element(W + "b")?.Attribute(W + "val"), "0", StringComparison.OrdinalIgnoreCase) && !string.Equals((string?)rPr.Element(W + "b")?.Attribute(W + "val"), "false", StringComparison.OrdinalIgnoreCase);

                var runContent = new StringBuilder();
                foreach (var runChild in child.Elements())
                {
                    if (runChild.Name == W + "t")
                    {
                        // Empty text nodes add nothing and do not mark the paragraph as having
                        // content.
                        var txt = runChild.Value;
                        if (!string.IsNullOrEmpty(txt))
                        {
                            runContent.Append(txt);
                            ps.paraHasContent = true;
                            ctx.justBrokePage = false;
                        }
                    }
                    else if (runChild.Name == W + "tab")
                    {
                        // A tab alone leaves paraHasContent false, so a tab-only paragraph is
                        // still emitted because paraBuilder is non-empty.
                        runContent.Append('\t');
                        ctx.justBrokePage = false;
                    }
                    else if (runChild.Name == W + "footnoteReference")
                    {
                        // References whose id is unknown or whose note has no text emit nothing
                        // and consume no number.
                        var id = (string?)runChild.Attribute(W + "id") ?? "";
                        if (!string.IsNullOrEmpty(id) && res.footnotesMap.TryGetValue(id, out var fnText) && !string.IsNullOrWhiteSpace(fnText))
                        {
                            // Pre-increment, so numbering starts at 1 and the marker and the
                            // pending entry carry the same number.
                            var assignedNum = ++res.footnoteCounter;
                            runContent.Append($"[[FN]]{res.footnoteCounter}[[/FN]]");
                            res.pageFootnotes.Add((res.footnoteCounter.ToString(), fnText));
                            ps.paraHasContent = true;
                            ctx.justBrokePage = false;
                        }
                    }
                    else if (runChild.Name == W + "endnoteReference")
                    {
                        var id = (string?)runChild.Attribute(W + "id") ?? "";
                        // Endnotes share the counter and the pending list with footnotes, so they
                        // appear in the same page block, numbered in one sequence.
                        if (!string.IsNullOrEmpty(id) && res.endnotesMap.TryGetValue(id, out var enText) && !string.IsNullOrWhiteSpace(enText))
                        {
                            var assignedNum = ++res.footnoteCounter;
                            runContent.Append($"[[FN]]{res.footnoteCounter}[[/FN]]");
                            res.pageFootnotes.Add((res.footnoteCounter.ToString(), enText));
                            ps.paraHasContent = true;
                            ctx.justBrokePage = false;
                        }
                    }
                    else if (runChild.Name == W + "br" || runChild.Name == W + "cr")
                    {
                        var brType = (string?)runChild.Attribute(W + "type");
                        // A hard page break in mid-paragraph sends text gathered so far straight
                        // to the page, without heading or centre markers and without a trailing
                        // newline, then flushes; text after the break starts the new page.
                        if (string.Equals(brType, "page", StringComparison.OrdinalIgnoreCase))
                        {
                            ctx.hasBreaks = true;
                            // Pending run text is wrapped in bold markers only outside headings.
                            if (runContent.Length > 0)
                            {
                                ps.paraBuilder.Append(isBold && ps.headingLevel == 0 ? $"[[B]]{runContent}[[/B]]" : runContent.ToString());
                                runContent.Clear();
                            }
                            if (ps.paraBuilder.Length > 0)
                            {
                                ctx.currentPage.Append(ps.paraBuilder);
                                ps.paraBuilder.Clear();
                            }
                            // Same collapse rule as pageBreakBefore: no flush when a break just
                            // happened and the buffer is empty.
                            if (!ctx.justBrokePage || ctx.currentPage.Length > 0)
                                FlushCurrentPage(allowEmpty: true, ref ctx, ref res);
                            ctx.justBrokePage = true;
                            // Reset so ProcessParagraph does not add an empty line for content
                            // that has already been flushed.
                            ps.paraHasContent = false;
                        }
                        else
                        {
                            // Any other break, such as a plain line break, becomes a newline
                            // inside the paragraph.
                            runContent.AppendLine();
                        }
                    }
                    else if (runChild.Name == W + "lastRenderedPageBreak")
                    {
                        // lastRenderedPageBreak marks where Word's last layout ended a page and is
                        // treated exactly like a hard page break.
                        ctx.hasBreaks = true;
                        if (runContent.Length > 0)
                        {
                            ps.paraBuilder.Append(isBold && ps.headingLevel == 0 ? $"[[B]]{runContent}[[/B]]" : runContent.ToString());
                            runContent.Clear();
                        }
                        if (ps.paraBuilder.Length > 0)
                        {
                            ctx.currentPage.Append(ps.paraBuilder);
                            ps.paraBuilder.Clear();
                        }
                        if (!ctx.justBrokePage || ctx.currentPage.Length > 0)
                            FlushCurrentPage(allowEmpty: true, ref ctx, ref res);
                        ctx.justBrokePage = true;
                        ps.paraHasContent = false;
                    }
                }
                
                // Leftover run text is appended; whitespace-only bold runs are not wrapped, so no
                // empty [[B]][[/B]] pairs appear.
                if (runContent.Length > 0)
                {
                    var txt = runContent.ToString();
                    if (isBold && ps.headingLevel == 0 && !string.IsNullOrWhiteSpace(txt))
                    {
                        ps.paraBuilder.Append($"[[B]]{txt}[[/B]]");
                    }
                    else
                    {
                        ps.paraBuilder.Append(txt);
                    }
                }
            }
            else if (child.Name == W + "hyperlink" || child.Name == W + "sdt" || child.Name == W + "sdtContent" || child.Name == W + "ins")
            {
                // Hyperlinks, content controls and insertions are entered so their runs are read;
                // children with other names, such as w:del, are skipped.
                WalkParagraphChildren(child, ref ctx, ref res, ref ps);
            }
        }
    }

    private static void ProcessBlockElement(XElement elem, ref ExtractionContext ctx, ref ResourcesContext res)
    {
        // Paragraphs are the only block that writes text; tables and content controls recurse
        // until they reach paragraphs.
        if (elem.Name == W + "p")
        {
            ProcessParagraph(elem, ref ctx, ref res);
        }
        else if (elem.Name == W + "tbl")
        {
            // Tables are usually inline
            foreach (var row in elem.Elements(W + "tr"))
            {
                // Each cell's blocks, including nested tables, go through the normal paragraph
                // path, so breaks and headings inside cells still apply.
                var cells = row.Elements(W + "tc").ToList();
                for (int i = 0; i < cells.Count; i++)
                {
                    foreach (var child in cells[i].Elements())
                    {
                        ProcessBlockElement(child, ref ctx, ref res);
                    }
                    // Tab separator between cells in the same visual row
                    if (i < cells.Count - 1 && ctx.currentPage.Length > 0
                        && ctx.currentPage.ToString().EndsWith(Environment.NewLine))
                    {
                        // The trailing newline left by the cell's last paragraph is swapped for a
                        // tab so a row reads on one line, e.g. cells "A" and "B" give "A\tB"
                        // followed by a newline.
                        ctx.currentPage.Length -= Environment.NewLine.Length;
                        ctx.currentPage.Append('\t');
                    }
                }
            }
        }
        else if (elem.Name == W + "sdt" || elem.Name == W + "sdtContent")
        {
            // Structured document tags can wrap entire pages of real content.
            foreach (var inner in elem.Elements())
            {
                // Content controls can wrap whole blocks, so their children are processed as body
                // blocks.
                ProcessBlockElement(inner, ref ctx, ref res);
            }
        }
    }

    // ============================================================
    //  .DOC / .DOCX via Microsoft Word COM automation
    //  This gives the EXACT same paragraph + page-break splitting
    //  as the Office Word application — handles legacy .doc files,
    //  hybrid formatting, and any layout edge cases.
    // ============================================================

    private static List<string> ExtractPagesViaWordCom(string filePath)
    {
        // Late-bind to Word so we don't pull in a COM Interop assembly
        // (which would bloat the build and fail without Word installed).
        var wordType = Type.GetTypeFromProgID("Word.Application");
        // No registered Word ProgID throws InvalidOperationException, which the .docx fallback
        // catches and the .doc path lets through.
        if (wordType == null)
            throw new InvalidOperationException(
                "Microsoft Word انسٹال نہیں ہے۔ براہ کرم فائل کو .docx فارمیٹ میں محفوظ کریں۔");

        object? wordApp = null;
        object? wdDocs = null;
        object? doc = null;

        try
        {
            // Starts a Word instance; the finally block closes the document and quits it on both
            // success and failure.
            wordApp = Activator.CreateInstance(wordType);
            // Kept hidden with alerts off so no dialog can block the automation.
            wordType.InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, wordApp, new object[] { false });
            wordType.InvokeMember("DisplayAlerts", System.Reflection.BindingFlags.SetProperty, null, wordApp, new object[] { 0 /* wdAlertsNone */ });

            // Open is called with read-only and no recent-file entry, as its argument comment
            // states.
            wdDocs = wordType.InvokeMember("Documents", System.Reflection.BindingFlags.GetProperty, null, wordApp, null)!;
            // Open(FileName, ConfirmConversions=False, ReadOnly=True, AddToRecentFiles=False)
            doc = wdDocs.GetType().InvokeMember("Open",
                System.Reflection.BindingFlags.InvokeMethod, null, wdDocs,
                new object[] { filePath, false, true, false })!;

            // ComputeStatistics(pages) — counts REAL Word pages based on rendered layout
            int wordPageCount = (int)doc.GetType().InvokeMember("ComputeStatistics",
                System.Reflection.BindingFlags.InvokeMethod, null, doc, new object[] { 2 /* wdStatisticPages */ })!;

            // At least one page is always read, even if the count comes back as zero.
            if (wordPageCount < 1) wordPageCount = 1;

            var pages = new List<string>(wordPageCount);

            // Page i spans from the start of page i to the start of page i+1; the last page runs
            // to the end of the document content.
            for (int i = 1; i <= wordPageCount; i++)
            {
                // GoTo(What=wdGoToPage(1), Which=wdGoToAbsolute(1), Count=i)
                var curRange = doc.GetType().InvokeMember("GoTo",
                    System.Reflection.BindingFlags.InvokeMethod, null, doc,
                    new object[] { (int)1, (int)1, i })!;
                // GoTo arguments select absolute page i; only the returned range's Start is used.
                int curStart = (int)curRange.GetType().InvokeMember("Start",
                    System.Reflection.BindingFlags.GetProperty, null, curRange, null)!;

                int curEnd;
                // Every page but the last ends where the next page's GoTo range starts.
                if (i < wordPageCount)
                {
                    var nextRange = doc.GetType().InvokeMember("GoTo",
                        System.Reflection.BindingFlags.InvokeMethod, null, doc,
                        new object[] { (int)1, (int)1, i + 1 })!;
                    curEnd = (int)nextRange.GetType().InvokeMember("Start",
                        System.Reflection.BindingFlags.GetProperty, null, nextRange, null)!;
                    Marshal.ReleaseComObject(nextRange);
                }
                else
                {
                    // The last page ends at the end of the whole document content.
                    var docContent = doc.GetType().InvokeMember("Content",
                        System.Reflection.BindingFlags.GetProperty, null, doc, null)!;
                    curEnd = (int)docContent.GetType().InvokeMember("End",
                        System.Reflection.BindingFlags.GetProperty, null, docContent, null)!;
                    Marshal.ReleaseComObject(docContent);
                }

                // A range built from the two positions gives exactly this page's text.
                var rng = doc.GetType().InvokeMember("Range",
                    System.Reflection.BindingFlags.InvokeMethod, null, doc, new object[] { curStart, curEnd })!;

                // Trace: "A\aB\r\a" becomes "A\aB\n", then "A\tB\n", then "A\tB" after trimming
                // trailing newlines and form feeds.
                string txt = (string?)rng.GetType().InvokeMember("Text",
                    System.Reflection.BindingFlags.GetProperty, null, rng, null) ?? "";
                // Normalise inner line breaks (\r = paragraph mark) and cell markers (\a)
                txt = txt.Replace("\r\a", "\n").Replace("\r", "\n").Replace("\a", "\t").TrimEnd('\n', '\f');

                // ── Capture Footnotes on this page ────────────────────────
                try
                {
                    // Only the range's footnotes are read here, so endnotes produce no block on
                    // this path; any error skips the block and keeps the page text.
                    var rngFootnotes = rng.GetType().InvokeMember("Footnotes",
                        System.Reflection.BindingFlags.GetProperty, null, rng, null)!;
                    int fnCount = (int)rngFootnotes.GetType().InvokeMember("Count",
                        System.Reflection.BindingFlags.GetProperty, null, rngFootnotes, null)!;

                    // Pages with no footnotes keep plain text and get no marker.
                    if (fnCount > 0)
                    {
                        var sbFn = new StringBuilder();
                        for (int f = 1; f <= fnCount; f++)
                        {
                            var fn = rngFootnotes.GetType().InvokeMember("Item",
                                System.Reflection.BindingFlags.InvokeMethod, null, rngFootnotes, new object[] { f })!;
                            // Each note is labelled with its Index property rather than a running
                            // counter like the XML path's.
                            int fnIdx = (int)fn.GetType().InvokeMember("Index",
                                System.Reflection.BindingFlags.GetProperty, null, fn, null)!;
                            
                            var fnRange = fn.GetType().InvokeMember("Range",
                                System.Reflection.BindingFlags.GetProperty, null, fn, null)!;
                            var fnTxt = ((string?)fnRange.GetType().InvokeMember("Text",
                                System.Reflection.BindingFlags.GetProperty, null, fnRange, null) ?? "").Replace("\r", "\n").Trim();
                                
                            if (!string.IsNullOrWhiteSpace(fnTxt))
                            {
                                // Mark this footnote with token
                                sbFn.AppendLine($"({fnIdx}) {fnTxt}");
                            }
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(fnRange);
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(fn);
                        }
                        // The block matches the XML layout (blank line, marker line, "(n) text"
                        // lines), so splitting and stripping treat both sources alike.
                        if (sbFn.Length > 0)
                        {
                            // Blank footnotes are skipped, so a page whose notes are all blank
                            // gets no marker.
                            txt = txt.TrimEnd('\r', '\n') + "\n\n[[FOOTNOTES]]\n" + sbFn.ToString().TrimEnd('\r', '\n');
                        }
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(rngFootnotes);
                }
                catch { /* silently pass if footnotes are missing or error */ }

                // Pages are added even when empty, keeping the list aligned with Word's page
                // count.
                pages.Add(txt);

                // Per-page COM objects are released every iteration rather than left for the
                // finalizer.
                Marshal.ReleaseComObject(rng);
                Marshal.ReleaseComObject(curRange);
            }

            return pages;
        }
        finally
        {
            // Closes without saving, then releases the document; each cleanup step has its own try
            // so one failure does not stop the others.
            try { if (doc != null) { doc.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, doc, new object[] { false }); Marshal.ReleaseComObject(doc); } } catch { }
            try { if (wdDocs != null) Marshal.ReleaseComObject(wdDocs); } catch { }
            // Quits without saving, so the hidden Word instance does not linger after extraction.
            try { if (wordApp != null) { wordApp.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, wordApp, new object[] { false }); Marshal.ReleaseComObject(wordApp); } } catch { }
        }
    }
}

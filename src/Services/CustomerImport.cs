/*
 * Turns a customer list from an .xlsx/.xlsm workbook, a CSV/TXT/TSV text file or a PDF into rows
 * of string cells, then into customer candidates. Read picks a reader by file extension, drops
 * blank rows, caps the row count and decides whether row 0 is a header. Guess takes that table and
 * proposes which column indexes hold name, phone, email, address and notes, first from header
 * words and then from cell content. Build applies a (possibly user-edited) column choice,
 * normalises phones through the caller's phoneKey function and marks each row as new, skipped,
 * already known or merged. No mutable state is shared; only static word lists and a compiled
 * regex.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Reads Excel, CSV, or PDF files and turns rows into "import these customers" candidates.
///
/// Each spreadsheet reader only keeps file-format knowledge: how to find sheets, shared strings,
/// stored dates, separators, PDF text positions, and similar. The file's columns are never trusted:
/// the app guesses name/phone/email/address/notes columns and the
/// shopkeeper corrects them on the preview screen before anything is saved.
/// </summary>
public static class CustomerImport
{
    /// <summary>
    /// 30 MiB, i.e. 31,457,280 bytes, checked against the file length before any reader opens the
    /// file.
    /// </summary>
    public const long MaxFileBytes = 30 * 1024 * 1024;
    /// <summary>
    /// Readers stop once they hold one row more than this, blank rows included; Read's Take then
    /// cuts the kept rows to exactly this many.
    /// </summary>
    public const int MaxRows = 200_000;

    /// <summary>
    /// Extensions are lower-cased first, so ".XLSX" works too; a missing file, an oversized file,
    /// .xls or any other extension throws before any parsing.
    /// </summary>
    public static ImportTable Read(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("File not found.", path);
        if (info.Length > MaxFileBytes) throw new InvalidDataException(Lang.T("The file is too big (more than 30 MB)."));

        var table = info.Extension.ToLowerInvariant() switch
        {
            ".xlsx" or ".xlsm" => new ImportTable { FileName = info.Name, Kind = "excel", Rows = ReadXlsx(path) },
            ".csv" or ".txt" or ".tsv" => new ImportTable { FileName = info.Name, Kind = "csv", Rows = ReadCsv(path) },
            ".pdf" => new ImportTable { FileName = info.Name, Kind = "pdf", Rows = ReadPdf(path) },
            ".xls" => throw new InvalidDataException(Lang.T(
                "Old Excel files (.xls) can't be read. Open it in Excel and use Save As → Excel Workbook (.xlsx).")),
            _ => throw new InvalidDataException(Lang.T("Choose an Excel (.xlsx), CSV or PDF file.")),
        };

        // Blank rows are removed before the header test, so LooksLikeHeader inspects the first row
        // that has any visible text.
        var kept = table.Rows.Where(r => r.Any(c => !string.IsNullOrWhiteSpace(c))).Take(MaxRows).ToList();
        table.Rows.Clear();
        table.Rows.AddRange(kept);
        table.HasHeader = LooksLikeHeader(table);
        return table;
    }

    // ---------------------------------------------------------------- CSV

    private static List<string[]> ReadCsv(string path)
    {
        // Strict UTF-8 is tried first with the byte-order mark stripped; invalid bytes fall back
        // to Latin-1, which maps every byte to one character and so cannot fail.
        var bytes = File.ReadAllBytes(path);
        string text;
        try { text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }

        var firstLine = text.Split('\n').FirstOrDefault() ?? "";
        // The separator is whichever of tab, semicolon and comma appears most in the first line;
        // the sort is stable, so ties go in that order. Example: "Name;Phone,Ext" has one ';' and
        // one ',' so ';' wins.
        var sep = new[] { '\t', ';', ',' }.OrderByDescending(c => firstLine.Count(x => x == c)).First();
        // When the first line has none of the three, a comma is assumed.
        if (!firstLine.Contains(sep)) sep = ','; // whole-line sheets: a single column preview

        var rows = new List<string[]>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        // While quoted, separators, '\r' and '\n' all stay inside the cell, so quoted cells may
        // span lines.
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // A doubled quote inside a quoted cell yields one literal quote; a single quote
                // closes quoting, and any text after it is appended to the same cell.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
                continue;
            }

            // A quote opens quoting only at the very start of a cell; a quote in mid-cell is kept
            // as text.
            if (c == '"' && cell.Length == 0) quoted = true;
            else if (c == sep) { cells.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\r') continue;
            else if (c == '\n')
            {
                cells.Add(cell.ToString()); cell.Clear();
                rows.Add(cells.ToArray()); cells.Clear();
                if (rows.Count > MaxRows) break;
            }
            else cell.Append(c);
        }

        // Flushes a last line that has no trailing newline; a file ending in '\n' leaves both
        // buffers empty, so no extra empty row is added.
        if (cell.Length > 0 || cells.Count > 0) { cells.Add(cell.ToString()); rows.Add(cells.ToArray()); }
        return rows;
    }

    // ---------------------------------------------------------------- XLSX

    private const string SheetMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Namespace of the r:id attribute that links a sheet entry to its relationship record.
    /// </summary>
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>The first sheet, using its values as Excel displays them.</summary>
    private static List<string[]> ReadXlsx(string path)
    {
        using var zip = ZipFile.OpenRead(path);

        // Shared string table: each si's text is the concatenation of all its t descendants, so
        // formatted runs are joined. A missing part gives an empty document, leaving the list
        // empty so "s" cells read as "".
        var strings = new List<string>();
        var sst = LoadXml(zip, "xl/sharedStrings.xml");
        var sstNs = new XmlNamespaceManager(sst.NameTable);
        sstNs.AddNamespace("m", SheetMain);
        foreach (XmlNode si in sst.SelectNodes("//m:si", sstNs) ?? new XmlDocument().ChildNodes)
            strings.Add(string.Concat(si.SelectNodes(".//m:t", sstNs)!.Cast<XmlNode>().Select(t => t.InnerText)));

        var workbook = LoadXml(zip, "xl/workbook.xml");
        var wbNs = new XmlNamespaceManager(workbook.NameTable);
        wbNs.AddNamespace("m", SheetMain);
        wbNs.AddNamespace("r", Rel);
        // Only the first sheet element in workbook order is used; its r:id is looked up in
        // workbook.xml.rels, and sheet1.xml is the default when no sheet element exists.
        var sheet = workbook.SelectSingleNode("//m:sheets/m:sheet", wbNs) as XmlElement;
        var part = "xl/worksheets/sheet1.xml";
        if (sheet is not null)
        {
            var rid = sheet.GetAttribute("id", Rel);
            foreach (XmlElement rel in LoadXml(zip, "xl/_rels/workbook.xml.rels").GetElementsByTagName("Relationship"))
                if (rel.GetAttribute("Id") == rid)
                {
                    // Targets can be relative ("worksheets/sheet2.xml") or absolute
                    // ("/xl/worksheets/sheet2.xml"); both end up as "xl/worksheets/sheet2.xml".
                    var target = rel.GetAttribute("Target").TrimStart('/');
                    part = target.StartsWith("xl/", StringComparison.OrdinalIgnoreCase) ? target : "xl/" + target;
                }
        }

        var sheetDoc = LoadXml(zip, part);
        var ns = new XmlNamespaceManager(sheetDoc.NameTable);
        ns.AddNamespace("m", SheetMain);

        var rows = new List<string[]>();
        foreach (XmlNode rowNode in sheetDoc.SelectNodes("//m:sheetData/m:row", ns)!)
        {
            // Sorted by column index, so cells that are absent from the XML can be filled with ""
            // when the row array is built.
            var byColumn = new SortedDictionary<int, string>();
            var auto = 0;
            foreach (XmlElement cellNode in rowNode.SelectNodes("m:c", ns)!)
            {
                // A reference such as "C5" gives column 2; a cell without one goes right after the
                // previous cell, and the next unreferenced cell follows it.
                var col = ColumnIndex(cellNode.GetAttribute("r"));
                if (col < 0) col = auto;
                auto = col + 1;

                var type = cellNode.GetAttribute("t");
                var raw = cellNode.SelectSingleNode("m:v", ns)?.InnerText ?? "";
                // Shared-string indexes outside the table give ""; booleans become TRUE/FALSE.
                // Every other type, including stored dates, goes through NumberText as its raw
                // stored number.
                byColumn[col] = type switch
                {
                    "s" => int.TryParse(raw, out var idx) && idx >= 0 && idx < strings.Count ? strings[idx] : "",
                    "inlineStr" => string.Concat(cellNode.SelectNodes(".//m:t", ns)!.Cast<XmlNode>().Select(t => t.InnerText)),
                    "b" => raw == "1" ? "TRUE" : "FALSE",
                    "str" or "e" => raw,
                    _ => NumberText(raw), // numbers, stored dates, formulas
                };
            }

            // Rows with no cells are skipped, and the row's own number is ignored, so gaps between
            // rows do not create empty rows.
            if (byColumn.Count == 0) continue;
            // Row width is the highest column used plus one; for example, cells A and D give four
            // cells, with B and C empty.
            var row = new string[byColumn.Keys.Max() + 1];
            for (var i = 0; i < row.Length; i++) row[i] = byColumn.TryGetValue(i, out var v) ? v : "";
            rows.Add(row);
            if (rows.Count > MaxRows) break;
        }

        return rows;

        // Looks up the entry by exact name, then case-insensitively. A missing entry returns an
        // empty document, so callers find no nodes instead of getting an exception. A part
        // containing a DTD makes Load throw.
        static XmlDocument LoadXml(ZipArchive zip, string name)
        {
            var entry = zip.GetEntry(name) ?? zip.Entries.FirstOrDefault(e => e.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
            var doc = new XmlDocument { XmlResolver = null };
            if (entry is null) return doc;
            using var s = entry.Open();
            // dtd off: handwritten loader, no external entities.
            using var reader = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            doc.Load(reader);
            return doc;
        }
    }

    /// <summary>
    /// Exponent forms go through decimal and print with up to ten decimals and no grouping, so
    /// "6.0123456789E10" becomes "60123456789". If that parse fails, the text falls through
    /// unchanged.
    /// </summary>
    private static string NumberText(string v)
    {
        if (v.Length == 0) return "";
        if (v.Contains('E') || v.Contains('e'))
            if (decimal.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var big))
                return big.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);
        // Strips only a literal trailing ".0", so "60123456789.0" becomes "60123456789" while
        // "12.5" stays as it is.
        return v.EndsWith(".0", StringComparison.Ordinal) ? v[..^2] : v; // phone stored as number
    }

    /// <summary>
    /// Reads leading letters as base 26 with A=1 and stops at the first non-letter: "AB12" gives
    /// 1*26+2 = 28, returned as 27. No leading letter returns -1.
    /// </summary>
    private static int ColumnIndex(string reference)
    {
        var n = 0;
        var any = false;
        foreach (var c in reference)
        {
            if (!char.IsLetter(c)) break;
            n = n * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            any = true;
        }
        return any ? n - 1 : -1;
    }

    // ---------------------------------------------------------------- PDF

    private static readonly Regex PhoneInText = new(@"(?<!\d)(\+?\d[\d\s\-().]{7,18}\d)(?!\d)", RegexOptions.Compiled);

    /// <summary>
    /// Every row produced has exactly three cells: text before the phone, the phone, and text after
    /// it.
    /// </summary>
    private static List<string[]> ReadPdf(string path)
    {
        var rows = new List<string[]>();

        // Print positions tell us which words are on the same line and in what order.
        using var doc = UglyToad.PdfPig.PdfDocument.Open(path);
        foreach (var page in doc.GetPages())
        {
            var words = page.GetWords().ToList();
            if (words.Count == 0) continue;

            // Words are grouped into bands by their bottom edge divided by 3 and rounded, so
            // bottoms of 699.1 and 700.4 both give 233 and share a line. Bands are read highest
            // first, since PDF y grows up the page.
            foreach (var line in words.GroupBy(w => Math.Round(w.BoundingBox.Bottom / 3)).OrderByDescending(g => g.Key))
            {
                // Words in a band are ordered by their left edge and joined with single spaces.
                var text = string.Join(" ", line.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)).Trim();
                if (text.Length == 0) continue;

                // Matches with fewer than 9 or more than 14 digits are passed over, and the first
                // remaining match is taken as the phone.
                var match = PhoneInText.Matches(text).FirstOrDefault(x =>
                {
                    var digits = x.Value.Count(char.IsDigit);
                    return digits is >= 9 and <= 14;
                });
                if (match is null) { rows.Add([text, "", ""]); continue; } // name-only line: duplicates spotted later

                // Example: "3. JANE DOE - 012-345 6789, Main St" gives name "3. JANE DOE", which
                // CleanPdfName turns into "JANE DOE", phone "012-345 6789" and remainder "Main
                // St".
                var name = text[..match.Index].Trim(' ', '-', ',', ':', '|', '.');
                var address = text[(match.Index + match.Length)..].Trim(' ', '-', ',', ':', '|');
                rows.Add([CleanPdfName(name), match.Value.Trim(), address]);
                // Stops the whole document, not just the page, once one row past the cap is
                // reached.
                if (rows.Count > MaxRows) return rows;
            }
        }
        return rows;
    }

    private static string CleanPdfName(string s)
    {
        // "3  JANE DOE  012-..." -> strip a leading row number only.
        var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (parts.Count > 1 && parts[0].Trim('.', ')', '#').All(char.IsDigit)) parts.RemoveAt(0);
        // Leading tokens that are all digits after trimming '.', ')' and '#' are dropped while
        // more than one token remains, so a name that is only a number is kept. A bare "#" trims
        // to empty and is also dropped.
        return string.Join(" ", parts);
    }

    // ---------------------------------------------------------------- guessing & mapping

    private static readonly string[] NameWords = ["name", "nama", "customer", "pelanggan", "client", "姓名", "名字", "顾客", "客户"];
    private static readonly string[] FirstNameWords = ["first", "given"];
    private static readonly string[] LastNameWords = ["last", "surname", "family"];
    private static readonly string[] PhoneWords = ["phone", "mobile", "tel", "hp", "handphone", "contact", "whatsapp", "telefon", "电话", "手机"];
    private static readonly string[] EmailWords = ["email", "e-mail", "emel", "邮"];
    private static readonly string[] AddressWords = ["address", "alamat", "地址"];
    private static readonly string[] NotesWords = ["note", "memo", "remark", "catatan", "备注"];

    /// <summary>
    /// A header needs at least two rows, a header word from the name, phone, email or address lists
    /// in row 0, and no cell in row 0 with nine or more digits. ["Name","Phone"] passes;
    /// ["Ali","0123456789"] does not.
    /// </summary>
    private static bool LooksLikeHeader(ImportTable t)
    {
        if (t.Kind == "pdf") return false;
        if (t.Rows.Count < 2) return false;
        var first = t.Rows[0];
        string[] words = [.. NameWords, .. PhoneWords, .. EmailWords, .. AddressWords];
        var headerish = first.Any(c => words.Any(w => c.Contains(w, StringComparison.OrdinalIgnoreCase)));
        var phoneLike = first.Any(c => c.Count(char.IsDigit) >= 9);
        return headerish && !phoneLike;
    }

    public static ImportColumns Guess(ImportTable t)
    {
        var cols = new ImportColumns();
        if (t.Kind == "pdf") // pdf rows are fixed shape: name, phone, rest
        {
            cols.Name.Add(0);
            cols.Phone.Add(1);
            // Text that followed the phone on a PDF line is offered as notes.
            cols.Notes = 2;
            return cols;
        }

        var columns = t.Columns;
        if (t.HasHeader)
        {
            // Out-of-range header cells read as "", so short header rows match nothing.
            string Header(int i) => i < t.Rows[0].Length ? t.Rows[0][i].Trim().ToLowerInvariant() : "";
            bool Has(int i, string[] words) => words.Any(w => Header(i).Contains(w, StringComparison.OrdinalIgnoreCase));

            // A first-name column needs both kinds of word: "First Name" qualifies, "First" alone
            // does not; -1 means no match.
            var first = Enumerable.Range(0, columns).FirstOrDefault(i => Has(i, FirstNameWords) && Has(i, NameWords), -1);
            var last = Enumerable.Range(0, columns).FirstOrDefault(i => Has(i, LastNameWords) && Has(i, NameWords), -1);
            if (first >= 0) cols.Name.Add(first);
            if (last >= 0) cols.Name.Add(last);
            if (cols.Name.Count == 0)
            {
                // A header that also carries a phone word, such as "Contact Name" ("contact" is a
                // phone word), is not taken as the single name column.
                var nameCol = Enumerable.Range(0, columns).FirstOrDefault(i => Has(i, NameWords) && !Has(i, PhoneWords), -1);
                if (nameCol >= 0) cols.Name.Add(nameCol);
            }

            // Headers that also carry a name word, like "Contact Name", are only used when no other
            // header matches a phone word.
            var phone = Enumerable.Range(0, columns).FirstOrDefault(i => Has(i, PhoneWords) && !Has(i, NameWords), -1);
            // Falls back to any phone-word header that was not already chosen as a name column.
            if (phone < 0) phone = Enumerable.Range(0, columns).FirstOrDefault(i => Has(i, PhoneWords) && !cols.Name.Contains(i), -1);
            if (phone >= 0) cols.Phone.Add(phone);
            // The cast to int? makes "no match" come back as null rather than column 0.
            cols.Email = Enumerable.Range(0, columns).Cast<int?>().FirstOrDefault(i => Has(i!.Value, EmailWords));
            cols.Address = Enumerable.Range(0, columns).Cast<int?>().FirstOrDefault(i => Has(i!.Value, AddressWords));
            cols.Notes = Enumerable.Range(0, columns).Cast<int?>().FirstOrDefault(i => Has(i!.Value, NotesWords));
        }

        // Content-only guess for spreadsheets that have lost their headers.
        var data = t.Rows.Skip(t.HasHeader ? 1 : 0).Take(300).ToList();
        // Share is the fraction of sampled rows whose trimmed cell passes the test; rows too short
        // to have column i count as failures.
        double Share(int i, Func<string, bool> test) => data.Count == 0 ? 0
            : (double)data.Count(r => i < r.Length && test(r[i].Trim())) / data.Count;

        if (cols.Phone.Count == 0)
        {
            var best = Enumerable.Range(0, columns)
                .Select(i => (i, v: Share(i, v => { var d = v.Count(char.IsDigit); return d is >= 9 and <= 14 && v.Count(char.IsLetter) == 0; })))
                .OrderByDescending(x => x.v).FirstOrDefault();
            // Needs more than 30% phone-like cells; for 100 rows with 45 such cells the share is
            // 0.45, so the column is taken. Ties go to the lower index, and with no columns the
            // default tuple's 0 fails the test.
            if (best.v > 0.3) cols.Phone.Add(best.i);
        }
        if (cols.Name.Count == 0)
        {
            // The phone column is excluded, and a cell counts as name-like with two or more
            // letters and no '@'.
            var best = Enumerable.Range(0, columns).Where(i => !cols.Phone.Contains(i))
                .Select(i => (i, v: Share(i, v => v.Count(char.IsLetter) >= 2 && !v.Contains('@'))))
                .OrderByDescending(x => x.v).FirstOrDefault();
            if (best.v > 0.3) cols.Name.Add(best.i);
        }

        return cols;
    }

    /// <summary>
    /// Turns the table into candidates. Also drops phones DorviNor already knows and duplicate
    /// phones in the same file (keeping the first non-empty name), so per-row results line up with
    /// the preview.
    /// </summary>
    public static List<ImportRow> Build(ImportTable t, ImportColumns cols,
        Func<string, string> phoneKey, IReadOnlyDictionary<string, string> existing, string countryCode)
    {
        // Control and whitespace characters become single spaces, runs collapse and the ends are
        // trimmed: "a\t\tb\n" becomes "a b".
        static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            var space = false;
            foreach (var c in s)
            {
                var x = char.IsControl(c) || char.IsWhiteSpace(c) ? ' ' : c;
                if (x == ' ') { if (!space && sb.Length > 0) sb.Append(' '); space = true; continue; }
                sb.Append(x); space = false;
            }
            return sb.ToString().Trim();
        }

        static string Get(string[] r, int? i) => i is null || i >= r.Length ? "" : Clean(r[i.Value]);
        // Name columns are joined in list order (first, then last) and indexes beyond the row are
        // skipped; Clean then collapses the gaps left by empty parts.
        static string JoinName(string[] r, List<int> idx) => Clean(string.Join(" ", idx.Where(i => i < r.Length).Select(i => r[i])));

        var result = new List<ImportRow>();
        var seenInFile = new Dictionary<string, ImportRow>();
        // Seeded with keys of existing customer names, so new names are checked against both
        // stored customers and earlier rows in this file.
        var names = new HashSet<string>(existing.Values.Select(OrderService.NameKey));
        // Keeps only digits, e.g. "+44" becomes "44"; an empty result turns off the country-code
        // check below.
        var localDigits = new string((countryCode ?? "").Where(char.IsDigit).ToArray());

        for (var i = t.HasHeader ? 1 : 0; i < t.Rows.Count; i++)
        {
            var r = t.Rows[i];
            var row = new ImportRow
            {
                Line = i + 1,
                Name = JoinName(r, cols.Name),
                Phone = string.Concat(cols.Phone.Where(x => x < r.Length).Select(x => r[x].Trim())),
                Email = Get(r, cols.Email),
                Address = Get(r, cols.Address),
                Notes = Get(r, cols.Notes),
            };

            if (row.Name.Length > 120) row.Name = row.Name[..120];
            // An email without '@' is cleared rather than reported as a problem.
            if (row.Email.Length > 160 || !row.Email.Contains('@')) row.Email = "";
            if (row.Address.Length > 400) row.Address = row.Address[..400];
            if (row.Notes.Length > 400) row.Notes = row.Notes[..400];

            // Local 9/10-digit numbers with no leading 0 get one, unless they already start with the country code.
            var digits = new string(row.Phone.Where(char.IsDigit).ToArray());
            // With code "44", "7700 900123" gives 10 digits without a leading 0, so it becomes
            // "07700900123"; "447009001" starts with 44 and stays as it is.
            if ((digits.Length == 9 || digits.Length == 10) && !digits.StartsWith('0')
                && (localDigits.Length == 0 || !digits.StartsWith(localDigits)))
                digits = "0" + digits;
            row.Phone = digits;
            // phoneKey is only called for a non-empty digit string.
            row.PhoneKey = digits.Length == 0 ? "" : phoneKey(digits);

            // Rows with neither a name nor a phone are left out of the result entirely; every
            // other row is returned, including skipped ones.
            if (row.Name.Length == 0 && row.PhoneKey.Length == 0) continue; // blank line

            if (row.Name.Length == 0) { row.State = ImportRowState.Skipped; row.Problem = Lang.T("No name"); }
            else if (row.PhoneKey.Length < 9 || row.PhoneKey.Length > 15)
            {
                row.State = ImportRowState.Skipped;
                row.Problem = digits.Length == 0 ? Lang.T("No phone number") : Lang.T("Phone number looks wrong");
            }
            else if (existing.TryGetValue(row.PhoneKey, out var known)) { row.State = ImportRowState.AlreadyInDorviNor; row.ExistingName = known; }
            else if (seenInFile.TryGetValue(row.PhoneKey, out var first))
            {
                // The duplicate keeps its own data but fills blank email, address and notes on the
                // first row, which is already in the result and is changed in place.
                row.State = ImportRowState.MergedInFile;
                row.Problem = Lang.T("Same phone as row {0}", first.Line);
                if (first.Email.Length == 0) first.Email = row.Email;
                if (first.Address.Length == 0) first.Address = row.Address;
                if (first.Notes.Length == 0) first.Notes = row.Notes;
            }
            else
            {
                row.State = ImportRowState.New;
                // Only new rows are registered, so later duplicates always point back to the first
                // valid row with that phone.
                seenInFile[row.PhoneKey] = row;
                // On a name clash, suffixes of the last 4, 6, then all phone digits are tried:
                // "Ali" with 0123456789 becomes "Ali (6789)", then "Ali (456789)", then "Ali
                // (0123456789)". If all three are taken, the name and Problem are left unchanged.
                if (!names.Add(OrderService.NameKey(row.Name)))
                {
                    var name = row.Name;
                    foreach (var n in new[] { 4, 6, digits.Length })
                    {
                        var candidate = name + " (" + digits[^Math.Min(n, digits.Length)..] + ")";
                        if (names.Add(OrderService.NameKey(candidate))) { row.Name = candidate; break; }
                    }
                    if (row.Name != name) row.Problem = Lang.T("Same name as another customer — saved as {0}", row.Name);
                }
            }
            result.Add(row);
        }
        return result;
    }
}

using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Reports leaving the screen: the hand-over to the PDF page, and the Excel workbook.
/// Both are saved in Documents → DorviNor → Reports.
/// </summary>
public static class ReportExport
{
    /// <summary>The report the PDF page is to capture, and the address to go back to.</summary>
    public static (ReportDoc Doc, string Back)? PendingPdf { get; set; }

    /// <summary>What the last export did, shown once by the report screen ("⚠ " marks a problem).</summary>
    public static string? LastMessage { get; set; }

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DorviNor", "Reports");

    /// <summary>A new file in the reports folder, named after the report and the moment it was
    /// saved, so an earlier copy still open in Excel or a PDF viewer is never overwritten.</summary>
    public static string PathFor(ReportDoc doc, string extension)
    {
        // Characters Windows refuses in a file name become '-'.
        var name = new string(doc.Title.Select(ch => ch < ' ' || "\\/:*?\"<>|".Contains(ch) ? '-' : ch).ToArray()).Trim();
        if (name.Length > 80) name = name[..80].Trim();
        return Path.Combine(Folder, name + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture) + "." + extension);
    }

    /// <summary>Writes a real .xlsx: one sheet with the shop, title, period and tiles, then each
    /// table under its title. Null means saved; otherwise the text to show.</summary>
    public static string? SaveExcel(ReportDoc doc, string path, string shopName)
    {
        var rows = new List<string[]> { new[] { shopName }, new[] { doc.Title }, new[] { doc.Period }, Array.Empty<string>() };
        foreach (var t in doc.Tiles) rows.Add([t.Label, t.Value, t.Sub]);
        foreach (var s in doc.Sections)
        {
            rows.Add([]);
            if (s.Title.Length > 0) rows.Add([s.Title]);
            if (s.Columns.Any(c => c.Title.Length > 0)) rows.Add(s.Columns.Select(c => c.Title).ToArray());
            if (s.Rows.Count == 0 && s.Empty.Length > 0) rows.Add([s.Empty]);
            foreach (var r in s.Rows) rows.Add(r.Cells);
        }
        if (!string.IsNullOrWhiteSpace(doc.Note)) { rows.Add([]); rows.Add([doc.Note]); }

        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        for (int i = 0; i < rows.Count; i++)
        {
            sheet.Append("<row r=\"").Append(i + 1).Append("\">");
            for (int k = 0; k < rows[i].Length; k++)
                if (!string.IsNullOrEmpty(rows[i][k]))
                    sheet.Append("<c r=\"").Append(Column(k)).Append(i + 1).Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                        .Append(SecurityElement.Escape(rows[i][k])).Append("</t></is></c>");
            sheet.Append("</row>");
        }
        sheet.Append("</sheetData></worksheet>");

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
            Part(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
                + "</Types>");
            Part(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
                + "</Relationships>");
            Part(zip, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                + "<sheets><sheet name=\"" + SecurityElement.Escape(SheetName(doc.Code)) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Part(zip, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                + "</Relationships>");
            Part(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
            return null;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Saving a report to Excel", ex);
            return "⚠ " + Lang.T("Could not save the Excel file: {0}", ex.Message);
        }
    }

    private static void Part(ZipArchive zip, string name, string xml)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        w.Write(xml);
    }

    /// <summary>0 → A, 25 → Z, 26 → AA.</summary>
    private static string Column(int index) =>
        (index >= 26 ? Column(index / 26 - 1) : "") + (char)('A' + index % 26);

    // A sheet name holds at most 31 characters and none of []:*?/\.
    private static string SheetName(string code)
    {
        var name = new string(code.Where(ch => !"[]:*?/\\".Contains(ch)).ToArray()).Trim();
        return name.Length == 0 ? "Report" : name.Length > 31 ? name[..31] : name;
    }
}

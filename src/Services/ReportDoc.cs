namespace DorviNor.Desktop.Services;

/// <summary>One built report: what ReportBook makes and the screen, the PDF page, the receipt
/// printer and the Excel export all show the same way.</summary>
public sealed class ReportDoc
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string Period { get; set; } = "";
    public List<ReportTile> Tiles { get; } = new();
    public List<ReportSection> Sections { get; } = new();
    /// <summary>A line under the tables; empty means none.</summary>
    public string Note { get; set; } = "";
}

/// <summary>A summary figure at the top of a report.</summary>
public sealed record ReportTile(string Label, string Value, string Sub);

/// <summary>One table of a report. <see cref="Empty"/> is shown when it has no rows.</summary>
public sealed class ReportSection
{
    public string Title { get; set; } = "";
    public List<ReportColumn> Columns { get; set; } = new();
    public List<ReportRow> Rows { get; } = new();
    public string Empty { get; set; } = "";
}

/// <summary>A column heading; Right aligns the column's figures to the right.</summary>
public sealed record ReportColumn(string Title, bool Right);

/// <summary>One table row. Link is the page a tap opens; null means the row opens nothing.</summary>
public sealed record ReportRow(string[] Cells, RowStyle Style = RowStyle.Normal, string? Link = null);

/// <summary>A report type on the report board.</summary>
public sealed record ReportGroup(string Key, string Number, string Icon, string Title, string Description);

/// <summary>Whose statement: Kind is "customer" or "corporate"; Detail lists every order's lines.</summary>
public sealed record ReportParty(string Kind, string Id, string Name, bool Detail);

namespace DorviNor.Desktop.Services;

/// <summary>One report's bones: its title, which group it sits in on the
/// report board, and which question it asks - when, or over what period.</summary>
public sealed record ReportInfo(string Code, string Group, string Title, string Mode, string Description)
{
    /// <summary>
    /// Only these two modes ask for a period; any other mode asks about a single point in time.
    /// </summary>
    public bool UsesDates => Mode is "dates" or "statement";
}

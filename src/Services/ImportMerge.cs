namespace DorviNor.Desktop.Services;

/// <summary>
/// One sheet of a spreadsheet import, tabularised: first row as spreadsheets show it
/// (a title or a header row), the rest as data.
/// </summary>
public sealed class ImportTable
{
    public string FileName { get; init; } = "";
    public string Kind { get; init; } = "";
    public bool HasHeader { get; set; }
    public List<string[]> Rows { get; init; } = [];

    /// <summary>Widest row — the number of columns.</summary>
    public int Columns => Rows.Count == 0 ? 0 : Rows.Max(r => r.Length);

    /// <summary>Column letter plus its header when there is one ("A · Name").</summary>
    public string ColumnTitle(int i)
    {
        string letter = ColumnLetter(i);
        if (HasHeader && Rows.Count > 0 && i < Rows[0].Length
            && Rows[0][i].Trim().Length > 0)
            return letter + " · " + Rows[0][i].Trim();
        // Without a usable header, the first non-blank value below any header row labels the
        // column. Values over 18 characters are cut to 18 plus an ellipsis.
        string sample = Rows.Skip(HasHeader ? 1 : 0)
            .Select(r => i < r.Length ? r[i].Trim() : "")
            .FirstOrDefault(v => v.Length > 0) ?? "";
        return sample.Length == 0 ? letter
            : letter + " · " + (sample.Length > 18 ? sample[..18] + "…" : sample);
    }

    /// <summary>0 → "A" … 25 → "Z", 26 → "AA".</summary>
    public static string ColumnLetter(int i)
    {
        string s = "";
        // Bijective base 26 with no zero digit: shift to 1-based, take (i-1)%26 as the last
        // letter, carry (i-1)/26. Example: 27 becomes 28, last letter B, carry 1 gives A, so "AB".
        // A negative i returns "".
        for (i++; i > 0; i = (i - 1) / 26)
            s = (char)('A' + (i - 1) % 26) + s;
        return s;
    }
}

/// <summary>
/// Which of a table's columns hold the client's name, phone, email, address and notes.
/// </summary>
public sealed class ImportColumns
{
    public List<int> Name { get; set; } = [];
    public List<int> Phone { get; set; } = [];
    public int? Email { get; set; }
    public int? Address { get; set; }
    public int? Notes { get; set; }
}

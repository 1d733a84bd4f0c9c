namespace DorviNor.Desktop.Services;

/// <summary>One customer from an import file, as previewed and then saved.</summary>
public sealed class ImportRow
{
    /// <summary>1-based, counting the header row, so it matches the table as previewed.</summary>
    public int Line { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string PhoneKey { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string Notes { get; set; } = "";
    public ImportRowState State { get; set; }
    public string Problem { get; set; } = "";
    /// <summary>The name DorviNor already holds for this phone.</summary>
    public string ExistingName { get; set; } = "";
}

/// <summary>What a customer import did: new customers, existing ones filled in, rows left out.</summary>
public sealed record CustomerImportResult(int Added, int Updated, int Skipped);

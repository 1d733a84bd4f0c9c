/*
 * Holds the settings for an order search: text, a filter defaulting to "active", customer or
 * corporate account, a date range, and a limit defaulting to 200.
 */
namespace DorviNor.Desktop.Services;

public sealed class OrderQuery
{
    public string Text { get; set; } = "";
    public string Filter { get; set; } = "active";
    public Guid? CustomerId { get; set; }
    public string? CorporateAccountId { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int Limit { get; set; } = 200;
}

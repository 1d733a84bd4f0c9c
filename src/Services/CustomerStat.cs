namespace DorviNor.Desktop.Services;

/// <summary>One customer's orders, spend and open balance, for the customer reports.</summary>
public sealed class CustomerStat
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Phone { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public int Orders { get; init; }
    public decimal Spent { get; init; }
    public decimal Balance { get; init; }
    public DateTime? FirstOrder { get; init; }
    public DateTime? LastOrder { get; init; }
}

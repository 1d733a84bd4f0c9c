using System;

namespace DorviNor.Desktop.Models;

/// <summary>A customer the cashier can pick at checkout instead of retyping
/// the name. Name + phone; email + address are
/// optional.</summary>
public sealed class CustomerRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>Free-text note — preferences, allergies, delivery instructions.</summary>
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    // Stats off the order history.
    /// <summary>Most recent order under this customer — null when there are none.</summary>
    public DateTime? LastOrderAt { get; set; }
    public int OrderCount { get; set; }
    public decimal TotalSpent { get; set; }
    /// <summary>The customer's outstanding balance.</summary>
    public decimal Balance { get; set; }
}

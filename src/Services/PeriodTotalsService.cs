/*
 * Immutable records holding aggregated totals per service, per staff member and per calendar day.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DorviNor.Desktop.Services;

public sealed record ServiceTotal(string Name, decimal Pieces, decimal Kg, int Others, decimal Amount);
public sealed record StaffTotal(string Name, int Orders, decimal Sales, int Payments, decimal Received);
/// <summary>
/// Records compare by value, and DateTime equality includes the time of day.
/// </summary>
public sealed record DayTotal(DateTime Date, int Orders, decimal Sales, decimal Received, decimal Expenses);

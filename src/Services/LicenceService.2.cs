/*
 * Declares data shapes for licence handling: one mutable class with settable properties and three
 * immutable positional records, with no logic of their own.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;
using Velopack;

namespace DorviNor.Desktop.Services;

/// <summary>
/// As a record, equality compares members by value, but Features is an array, so two instances
/// match only when they share the same array. GraceUntil is null when omitted.
/// </summary>
public sealed record LicenceInfo(
    int Version,
    Guid CompanyId, string CompanyName,
    Guid BranchId, string BranchCode, string BranchName,
    Guid DeviceId, string DeviceName,
    string Plan, string PlanName, string Status,
    string[] Features,
    int MaxBranches, int MaxDevices,
    DateTime ExpiresAt, DateTime IssuedAt, DateTime CheckBy,
    DateTime? GraceUntil = null);

public sealed class LicenceFile
{
    public string ServerUrl { get; set; } = "";
    public string ProtectedToken { get; set; } = "";
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
    public DateTime? ActivatedAt { get; set; }
    public DateTime? LastCheckAt { get; set; }
    public string LastError { get; set; } = "";
    public bool Revoked { get; set; }
    /// <summary>
    /// This property is non-nullable, so when never set it holds DateTime.MinValue, whereas
    /// ActivatedAt and LastCheckAt stay null.
    /// </summary>
    public DateTime LatestSeenUtc { get; set; }
}

public sealed record FullTemplateInfo(
    DateTime PublishedAt, int Items, int Prices, string From);

public sealed record TrialDetails(
    string Email, string Phone, string ShopName, string OwnerName, string BranchCode, string Country);

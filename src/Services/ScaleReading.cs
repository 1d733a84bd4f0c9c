using System.IO.Ports;
namespace DorviNor.Desktop.Services;
/// <summary>One weighing.</summary>
/// <param name="Ok">True when a reading was taken.</param>
/// <param name="Kg">The weight in kg.</param>
/// <param name="RawKg">The weight as the scale reported it.</param>
/// <param name="Stable">False while the reading had not yet settled.</param>
/// <param name="Raw">The packet, for diagnostics.</param>
public sealed record ScaleReading(bool Ok, decimal Kg, decimal RawKg, bool Stable, string Raw, string Message);

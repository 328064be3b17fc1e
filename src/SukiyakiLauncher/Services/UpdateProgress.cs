/*
 * Holds a phase label, a fraction and detail text as one immutable, value-compared record.
 */
namespace SukiyakiLauncher.Services;

public sealed record UpdateProgress(string Phase, double Fraction, string Detail);

/*
 * Immutable snapshot of heads-up display data, with one VitalBar per listed vital.
 */
using Lorrotia.Core.Characters;

namespace Lorrotia.Core.Views;

public sealed record HudView(
    string Name,
    string Title,
    IReadOnlyList<VitalBar> Vitals,
    IReadOnlyList<string> Conditions,
    int Coins,
    string TimeLabel,
    string LocationName);

/// <summary>
/// Fraction is supplied by the caller; nothing here computes it from Current and Max.
/// </summary>
public sealed record VitalBar(VitalKind Kind, string Label, int Current, int Max, float Fraction);

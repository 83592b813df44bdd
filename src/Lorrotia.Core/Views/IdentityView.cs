/*
 * Pairs a name with its subtitle as an immutable value record.
 */
namespace Lorrotia.Core.Views;

public sealed record IdentityView(string Name, string Subtitle);

/*
 * Immutable record that carries four required display strings for one thread.
 */
namespace Lorrotia.Core.Views;

public sealed record ThreadView(string Id, string Title, string Status, string LatestNote);

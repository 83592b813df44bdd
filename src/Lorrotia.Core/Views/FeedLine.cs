/*
 * Immutable record pairing a feed entry's story kind with its display text.
 */
using Lorrotia.Core.Story;

namespace Lorrotia.Core.Views;

public sealed record FeedLine(EntryKind Kind, string Text);

/*
 * Immutable, value-equal record for one selectable action, enabled and without a hotkey by
 * default.
 */
namespace Lorrotia.Core.Views;

public sealed record ActionOption(string Label, string Command, string? Hotkey = null, bool Enabled = true);

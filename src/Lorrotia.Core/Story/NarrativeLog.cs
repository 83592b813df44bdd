using Lorrotia.Core.Rules;

namespace Lorrotia.Core.Story;

/// <summary>The kind of an entry in the narrative log.</summary>
public enum EntryKind { Narration, Player, Roll, Change, Warning, System, Prologue }

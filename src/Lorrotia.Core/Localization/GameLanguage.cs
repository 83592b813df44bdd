namespace Lorrotia.Core.Localization;

/// <summary>The language of the game.</summary>
public enum GameLanguage
{
    /// <summary>
    /// As the first member, English is the default GameLanguage value.
    /// </summary>
    English,
    SimplifiedChinese,
}

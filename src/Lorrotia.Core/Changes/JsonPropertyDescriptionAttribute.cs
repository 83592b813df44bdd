namespace Lorrotia.Core.Changes;

/// <summary>Describes a wire field of a world change for the model: one string, the field's description.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class JsonPropertyDescriptionAttribute(string description) : Attribute
{
    public string Description { get; } = description;
}

using System;
using Lorrotia.Brain.Transport;

namespace Lorrotia.Brain.Session;

/// <summary>
/// Which provider + model to use for each role, plus the optional
/// living-world sandbox description.
/// </summary>
public sealed record BrainSettings(BrainChoice Storyteller, BrainChoice Helper, string World)
{
    /// <summary>Same provider for both roles — the simple case.</summary>
    public static BrainSettings For(string provider, string? world = null)
    {
        var defaults = Providers.Defaults(provider);
        return new BrainSettings(
            new(provider, defaults.DefaultModel),
            new(provider, defaults.HelperModel),
            world ?? "");
    }

    public static readonly BrainSettings Default = For("claude");

    /// <summary>
    /// Overrides from the environment, layered over <paramref name="saved"/>.
    /// A loaded session keeps its saved brains unless the environment
    /// overrides them, instead of falling back to the default case.
    /// </summary>
    public static BrainSettings FromEnvironment(BrainSettings? saved = null)
    {
        var baseline = saved ?? Default;
        // An empty variable counts as unset and leaves the baseline value in place.
        static string? Env(string name)
            => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v.Trim() : null;

        var storyteller = baseline.Storyteller;
        if (Env("LORROTIA_BRAIN") is { } brain)
        {
            // Provider ids are matched in lowercase, so "Claude" and "claude" pick the same
            // provider.
            var p = brain.ToLowerInvariant();
            if (!Providers.IsKnown(p))
                throw new ArgumentException(
                    $"Unknown LORROTIA_BRAIN '{brain}'. Use one of: {string.Join(", ", Providers.Ids)}.");
            storyteller = new BrainChoice(p, Providers.Defaults(p).DefaultModel);
            // Switching the storyteller's provider also moves the helper to that provider's helper
            // model. Without this, the helper would stay on the saved provider.
            // LORROTIA_JOBS_BRAIN, read below, still overrides it.
            baseline = baseline with
            {
                Helper = new BrainChoice(p, Providers.Defaults(p).HelperModel)
            };
        }
        // This is applied after the provider switch, so an explicit model beats the provider's
        // default. The model name is kept as given, not lowercased.
        if (Env("LORROTIA_MODEL") is { } model)
            storyteller = storyteller with { Model = model };

        var helper = baseline.Helper;
        if (Env("LORROTIA_JOBS_BRAIN") is { } jb)
        {
            var p = jb.ToLowerInvariant();
            if (!Providers.IsKnown(p))
                throw new ArgumentException($"Unknown LORROTIA_JOBS_BRAIN '{jb}'.");
            helper = new BrainChoice(p, Providers.Defaults(p).HelperModel);
        }
        if (Env("LORROTIA_JOBS_MODEL") is { } jm)
            helper = helper with { Model = jm };

        return new BrainSettings(storyteller, helper, Env("LORROTIA_WORLD") ?? baseline.World);
    }
}

/*
 * Names the three distribution strings the shell knows as constants, so every comparison uses one
 * spelling.
 */
namespace BelveTo.Core;

/// <summary>Distribution values the BelveTo shell recognises.</summary>
public static class Distribution {
    public const string Free = "free";
    public const string Premium = "premium";
    public const string External = "external";
}

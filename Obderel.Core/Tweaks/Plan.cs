namespace Obderel.Core.Tweaks;

/// <summary>
/// Which tweaks a licence includes. The ids in <see cref="FreeIds"/> are available to everyone;
/// every other tweak must be owned through the licence mask.
/// </summary>
public static class Plan
{
    /// <summary>
    /// Free ids are included regardless of the mask.
    /// </summary>
    public static IReadOnlySet<int> FreeIds { get; } = new HashSet<int> { 2, 6, 12, 14, 25 };

    /// <summary>
    /// The bit of an owned mask that marks a premium licence. It is below the sign bit, so the
    /// mask stays positive.
    /// </summary>
    public const int PremiumBit = 62;

    public static bool IsFree(int id) => FreeIds.Contains(id);

    /// <summary>
    /// Whether a mask counts as premium: either the premium bit is set, or every priced,
    /// non-free tweak in the catalog is owned.
    /// </summary>
    public static bool IsPremium(long ownedMask, IEnumerable<TweakDefinition> catalog)
    {
        // Bit 62 of a long, so PremiumBit does not collide with the sign bit 63.
        if ((ownedMask & (1L << PremiumBit)) != 0)
        {
            return true;
        }

        // If no tweak is priced and non-free, All returns true, so any mask counts as premium.
        // Tweak ids are used as shifts of a long: 1L << id only masks the low 6 bits, so id 64
        // tests the same bit as id 0.
        return catalog
            .Where(t => !IsFree(t.Id) && t.Cost > 0)
            .All(t => (ownedMask & (1L << t.Id)) != 0);
    }

    /// <summary>
    /// isPremium is taken as given; pass the result of IsPremium for the same mask and catalog.
    /// </summary>
    public static bool IsIncluded(TweakDefinition definition, long ownedMask, bool isPremium) =>
        isPremium || IsFree(definition.Id) || (ownedMask & (1L << definition.Id)) != 0;
}

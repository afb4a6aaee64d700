/*
 * Pairs a recipe chain with the conditions that make it unavailable.
 */
namespace MixingStationMkIII;

internal sealed class CatalogEntry
{
    public RecipeChain Chain;
    public bool TooManyStages;
    public string Problem;

    public bool Available => !TooManyStages && Problem == null;
}

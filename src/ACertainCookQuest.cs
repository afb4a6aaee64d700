using S1API.Quests;
using S1API.Quests.Constants;
using UnityEngine;

namespace MixingStationMkIII;

/// <summary>
/// "A Certain Cook": Heisenberg points the player at Cap'n Cook, who lives out
/// of an RV. Find him, then pay him to move your product.
/// </summary>
public sealed class ACertainCookQuest : Quest
{
    /// <summary>
    /// The most recently constructed quest becomes the static instance.
    /// </summary>
    public static ACertainCookQuest Instance { get; private set; }

    protected override string Title => "A Certain Cook";
    protected override string Description =>
        "Heisenberg says a guy calling himself Cap'n Cook can move product. He lives out of an RV.";
    /// <summary>
    /// The quest never starts on its own; something must begin it.
    /// </summary>
    protected override bool AutoBegin => false;

    public readonly QuestEntry Find;
    public readonly QuestEntry Recruit;

    public QuestState State => QuestState;

    public ACertainCookQuest()
    {
        Instance = this;
        // Both entries point at the same door position.
        Find = AddEntry("Find Cap'n Cook's RV", CapnCook.Door);
        Recruit = AddEntry("Pay Cap'n Cook $8,000 to move your product", CapnCook.Door);
    }
}

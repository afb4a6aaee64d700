// Stand-in for the game's Il2CppScheduleOne.NPCs.Framework (only what the mod uses).
using UnityEngine;
using Il2CppScheduleOne.Core;

namespace Il2CppScheduleOne.NPCs.Framework
{
    // An NPC's data: its appearance is held either as its own value or as a reference to a preset.
    public class NPCData : Il2CppSystem.Object
    {
        public ValueOrReference<Appearance, AppearancePreset> _appearance;
        public Appearance Appearance => _appearance?.Value;
    }

    public class Appearance : Il2CppSystem.Object
    {
        public Sprite Mugshot;
        public Appearance GetCopy() => new Appearance { Mugshot = Mugshot };
    }

    public class AppearancePreset : ScriptableObject { }
}

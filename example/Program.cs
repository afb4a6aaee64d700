// Plays MelonLoader's part, and no more: a UserData folder, the mod loaded as MelonLoader loads it,
// the stand-in game's "Menu" then "Main" scene, and a few seconds of frames. The mod's own log is printed.
using MelonLoader;

string userData = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "MixingStationMkIII-example", "UserData");
MelonHost.Start(typeof(MixingStationMkIII.Mod).Assembly, userData);
MelonHost.LoadScene("Menu");
MelonHost.RunSeconds(1f);
MelonHost.LoadScene("Main");
MelonHost.RunSeconds(5f);
MelonHost.Stop();

using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;

namespace MixingStationMkIII
{
    // Cap'n Cook self-tests: the story at his RV door, and what is where.
    internal static class SelfTestCap
    {
        /// <summary>
        /// Like SelfTestHeis, the state lives in these statics and is never reset, so each runner
        /// runs once per session. _capWas is -1 until the stages were read, and again once they
        /// have been put back.
        /// </summary>
        private static int _step;
        private static float _at;
        private static int _storyStep;
        private static float _storyAt;
        private static int _capWas = -1, _heisWas = -1;
        private static float _cashBefore;
        private static readonly Queue<int> _choices = new Queue<int>();

        /// <summary>
        /// The portrait goes into MelonLoader's UserData folder, like the Heis_ shots.
        /// </summary>
        private static string Folder => MelonLoader.Utils.MelonEnvironment.UserDataDirectory;

        private static bool Check(bool ok, string what)
        {
            Mod.Log.Msg("TEST " + (ok ? "PASS" : "FAIL") + ": " + what);
            return ok;
        }

        private static string Node() => DialogueHandler.ActiveDialogueNode?.DialogueNodeLabel ?? "-";

        private static string Text() => DialogueHandler.ActiveDialogueNode?.DialogueText ?? "";

        private static float Cash() => NetworkSingleton<MoneyManager>.Instance.cashBalance;

        // Both stories keep their stage private; it is read back by name so the test can put the
        // exact stage back afterwards. -1 when it can't be read.
        private static int StageOf(System.Type story)
        {
            try
            {
                return System.Convert.ToInt32(story.GetProperty("Current",
                    BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            }
            catch { return -1; }
        }

        // Puts both stages back as they were before the test and closes any open talk. Does
        // nothing before the stages were read, and runs at most once.
        private static void Restore()
        {
            _choices.Clear();
            if (_capWas < 0) return;
            try
            {
                var npc = CapnCook.TestNpc();
                if (npc?.DialogueHandler != null && npc.DialogueHandler.IsDialogueInProgress)
                    npc.DialogueHandler.EndDialogue();
                CapnCook.DebugSetStage(_capWas);
                Heisenberg.DebugSetStage(_heisWas);
                Mod.Log.Msg($"CAPTEST stages restored (cap {_capWas}, heis {_heisWas})");
            }
            catch (System.Exception e) { Mod.Log.Warning("CAPTEST restore: " + e.Message); }
            _capWas = -1;
        }

        // A failed step ends the test with the stages put back.
        private static bool Fail()
        {
            Restore();
            return true;
        }

        /// <summary>
        /// Polled every frame like SelfTestHeis.Story: _storyAt holds it back, queued dialogue choices
        /// are used up before the step switch runs again. True when done or after a failure.
        /// </summary>
        public static bool Story(float now)
        {
            if (now < _storyAt) return false;
            try
            {
                var npc = CapnCook.TestNpc();
                // Pending choices: the conversation is open, pick the next queued one.
                if (_choices.Count > 0)
                {
                    var c = _choices.Dequeue();
                    Mod.Log.Msg($"CAPTEST at '{Node()}' choose {c}");
                    npc.DialogueHandler.ChoiceSelected(c);
                    _storyAt = now + 0.9f;
                    return false;
                }

                switch (_storyStep)
                {
                    case 0:
                    {
                        if (!Check(npc != null, "Cap'n Cook's NPC exists")) return true;
                        // A dealer already hired can't be walked through the story again.
                        if (!Check(!npc.IsRecruited, "not recruited before the test")) return true;
                        var cap = CapnCook.CustomerCap(npc);
                        Check(cap == Dealer.MAX_CUSTOMERS * CapnCook.CustomerFactor,
                              $"he takes twice the customers ({cap})");
                        var cap0 = StageOf(typeof(CapnCook));
                        var heis0 = StageOf(typeof(Heisenberg));
                        if (!Check(cap0 >= 0 && heis0 >= 0, $"stages read (cap {cap0}, heis {heis0})"))
                            return true;
                        // From here on every way out puts these back.
                        _capWas = cap0; _heisWas = heis0;
                        // Stage 1 is RvPlaced: the ship is there, he has not been met.
                        CapnCook.DebugSetStage(1);
                        CapnCook.TestPlace();
                        _storyStep = 1; _storyAt = now + 2f;
                        return false;
                    }

                    case 1:
                    {
                        var ship = CapnCook.TestShip;
                        if (!Check(ship != null, "the Krystal Ship is placed")) return Fail();
                        Mod.Log.Msg($"CAPTEST ship '{ship.name}' at {ship.transform.position}, door {CapnCook.Door}, inside {CapnCook.Inside}, real door {KrystalShip.HasDoor}");
                        Check(CapnCook.QuestProgress == 0, "no progress with only the ship placed");
                        // The mod's once-a-second upkeep keeps him within Speed of Inside; 2 gives
                        // the last warp some slack.
                        var d = Vector3.Distance(npc.transform.position, CapnCook.Inside);
                        Check(d < 2f, $"he waits inside the ship ({d:F1} from inside)");
                        // Stand at his door, a step out from the ship, the way a player would.
                        var away = Vector3.ProjectOnPlane(CapnCook.Door - CapnCook.RvPosition, Vector3.up).normalized;
                        PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>
                            .Instance.Teleport(CapnCook.Door + away * 1.5f + Vector3.up * 0.2f, true);
                        CapnCook.TestKnock();
                        _storyStep = 2; _storyAt = now + 1.2f;
                        return false;
                    }

                    case 2:
                    case 3:
                    {
                        // Knocks 1 and 2 only get a line through the door, from "???".
                        var knock = _storyStep - 1;
                        var word = knock == 1 ? "rustling" : "Go away";
                        Mod.Log.Msg($"CAPTEST knock {knock} node '{Node()}' text '{Text()}'");
                        if (!Check(npc.DialogueHandler.IsDialogueInProgress && Node() == "C_NARR" &&
                                   Text().Contains(word), $"knock {knock} gives the narration"))
                            return Fail();
                        Check(CapnCookNpc.Instance?.FirstName == "???", $"knock {knock}: the speaker is unknown");
                        npc.DialogueHandler.EndDialogue();
                        if (knock == 2)
                        {
                            // Stage 3 is Hired: knock 3 talks only once Heisenberg was hired.
                            if (!Heisenberg.EverHired) Heisenberg.DebugSetStage(3);
                            Check(Heisenberg.EverHired, "Heisenberg counts as hired");
                            // The offer branch is chosen from the cash held when the talk is built
                            // (and rebuilt when he steps out), so the fee must be there first.
                            var money = NetworkSingleton<MoneyManager>.Instance;
                            if (money.cashBalance < CapnCook.Fee * 2f)
                                money.ChangeCashBalance(CapnCook.Fee * 2f, true, true);
                        }
                        CapnCook.TestKnock();
                        _storyStep++; _storyAt = now + 1.2f;
                        return false;
                    }

                    case 4:
                        Mod.Log.Msg($"CAPTEST knock 3 node '{Node()}'");
                        if (!Check(Node() == "C_WHO", "knock 3 opens the conversation")) return Fail();
                        // "Heisenberg sent me." leads to C_WHAT, where he steps out.
                        _choices.Enqueue(0);
                        _storyStep = 5; _storyAt = now + 1f;
                        return false;

                    case 5:
                    {
                        var d = Vector3.Distance(npc.transform.position, CapnCook.Door);
                        Mod.Log.Msg($"CAPTEST stepped out: node '{Node()}', at {npc.transform.position} ({d:F1} from the door), visible {npc.isVisible}");
                        if (!Check(Node() == "C_WHAT" && CapnCook.QuestProgress == 1, "he steps out (Met)"))
                            return Fail();
                        Check(npc.isVisible, "he can be seen outside");
                        Check(CapnCookNpc.Instance?.FirstName == "Cap'n", "he now speaks as Cap'n Cook");
                        // Taken before the pitch, so only the fee counts towards the difference.
                        _cashBefore = Cash();
                        // C_WHAT -> C_RIGHT -> C_PITCH -> C_OFFER.
                        foreach (var c in new[] { 0, 0, 0 }) _choices.Enqueue(c);
                        _storyStep = 6; _storyAt = now + 1f;
                        return false;
                    }

                    case 6:
                        if (!Check(Node() == "C_OFFER", "the eight grand offer")) return Fail();
                        // The first reply is "Pay $8,000".
                        _choices.Enqueue(0);
                        _storyStep = 7; _storyAt = now + 1f;
                        return false;

                    case 7:
                    {
                        var after = Cash();
                        // Same tolerance as the Heisenberg fee: 1, or a millionth of large balances.
                        var eq = System.Math.Abs(_cashBefore - after - CapnCook.Fee) <
                            System.Math.Max(1f, _cashBefore * 0.000001f);
                        Check(Node() == "C_PAID", "paying leads to his thanks");
                        Check(eq, $"fee paid: {_cashBefore} -> {after}");
                        if (!Check(CapnCook.QuestProgress == 2 && npc.IsRecruited, "recruited")) return Fail();
                        // C_PAID -> C_LOAD -> end.
                        foreach (var c in new[] { 0, 0 }) _choices.Enqueue(c);
                        _storyStep = 8; _storyAt = now + 1f;
                        return false;
                    }

                    case 8:
                        Check(!npc.DialogueHandler.IsDialogueInProgress, "recruiting conversation ended");
                        Restore();
                        return true;
                }
            }
            catch (System.Exception e)
            {
                Mod.Log.Error($"CAPTEST step {_storyStep} failed: {e}");
                return Fail();
            }
            return Fail();
        }

        /// <summary>
        /// Diagnostics, polled like Story: waits a beat for the mod's upkeep to place the ship,
        /// then logs the ship, the door and his state and dumps his portrait.
        /// </summary>
        public static bool Tick(float now)
        {
            if (now < _at) return false;
            try
            {
                if (_step == 0)
                {
                    _step = 1; _at = now + 3f;
                    return false;
                }
                var ship = CapnCook.TestShip;
                Mod.Log.Msg("CAPINFO ship " + (ship != null
                    ? $"'{ship.name}' at {ship.transform.position} rot {ship.transform.eulerAngles}"
                    : "not placed") + $", woods spot {(RvSpot.Active ? "on" : "off")} yaw {RvSpot.WoodsYaw}");
                Mod.Log.Msg($"CAPINFO door {CapnCook.Door}, inside {CapnCook.Inside}, real door {KrystalShip.HasDoor} centre {KrystalShip.DoorCentre} outward {KrystalShip.DoorOutward} size {KrystalShip.DoorWidth}x{KrystalShip.DoorHeight}");
                var npc = CapnCook.TestNpc();
                if (npc == null) { Mod.Log.Msg("CAPINFO no Cap'n Cook NPC"); return true; }
                Mod.Log.Msg($"CAPINFO npc '{npc.name}' at {npc.transform.position} ({Vector3.Distance(npc.transform.position, CapnCook.Inside):F1} from inside, {Vector3.Distance(npc.transform.position, CapnCook.Door):F1} from the door), visible {npc.isVisible}, recruited {npc.IsRecruited}, quest {CapnCook.QuestProgress}, customers {npc.AssignedCustomers?.Count ?? 0}/{CapnCook.CustomerCap(npc)}, talking {npc.DialogueHandler?.IsDialogueInProgress}, mugshot '{npc.MugshotSprite?.name}'");
                DumpPortrait(npc, "Cap_portrait.png");
            }
            catch (System.Exception e) { Mod.Log.Error("CAPINFO failed: " + e); }
            return true;
        }

        /// <summary>
        /// Writes the NPC's mugshot to UserData/file as a PNG. The sprite may sit in an atlas and
        /// be unreadable, so its rect is copied through a render texture first. Only logs.
        /// </summary>
        public static void DumpPortrait(NPC npc, string file)
        {
            try
            {
                var sprite = npc?.MugshotSprite;
                var tex = sprite?.texture;
                if (tex == null) { Mod.Log.Warning($"PORTRAIT {file}: '{npc?.name}' has no mugshot"); return; }
                var rect = sprite.textureRect;
                var w = System.Math.Max(1, (int)rect.width);
                var h = System.Math.Max(1, (int)rect.height);
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                var prev = RenderTexture.active;
                try
                {
                    // Scale and offset pick the sprite's rect out of its texture as UV fractions.
                    Graphics.Blit(tex, rt,
                        new Vector2(rect.width / tex.width, rect.height / tex.height),
                        new Vector2(rect.x / tex.width, rect.y / tex.height));
                    RenderTexture.active = rt;
                    var png = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    png.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                    png.Apply();
                    var path = System.IO.Path.Combine(Folder, file);
                    System.IO.File.WriteAllBytes(path, ImageConversion.EncodeToPNG(png));
                    Object.Destroy(png);
                    Mod.Log.Msg($"PORTRAIT '{npc.name}' ({sprite.name}, {w}x{h}) -> {path}");
                }
                finally
                {
                    // The previous target is put back before the temporary is released.
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);
                }
            }
            catch (System.Exception e) { Mod.Log.Warning($"PORTRAIT {file}: {e.Message}"); }
        }
    }
}

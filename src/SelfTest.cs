/*
 * Runs a file-triggered end-to-end test as a timed state machine that Update advances. While idle
 * or done, Update looks for the trigger file every two seconds; Start reads the mode word from it,
 * picks the item id and sets one flag per requested test. The steps then run Loading, Opening,
 * Selecting, Capturing, ModelShow and ModelCapture, each waiting until the unscaled time reaches
 * _next. In Opening the first set test flag takes over, often by handing off to another SelfTest
 * class until it reports done; otherwise the shop that lists the item is opened. Finish ends every
 * run, and any exception in Update ends it as a failure.
 */
using System;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.SceneManagement;
using MixingStationMkIII.Model;

namespace MixingStationMkIII
{
    /// <summary>
    /// End-to-end check. Create  UserData\MkIII_selftest.txt  containing a mode word. The mod then
    /// loads the newest save, waits until the world is in, opens the shop, scrolls to and selects
    /// the item, and writes a screenshot of the panel to UserData\MkIII_shop.png . For lights, pots
    /// and the bunk bed it builds the model in front of the camera and shoots that too (MkIII_model.png).
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Nothing ever sets the step back to Idle, so Done is the resting state after the first
        /// run.
        /// </summary>
        private enum Step { Idle, Loading, Opening, Selecting, Capturing, ModelShow, ModelCapture, Done }
        private static Step _step = Step.Idle;
        /// <summary>
        /// Replaced in Start from the mode word; this default is used when no light, pot or bunk
        /// bed id matches.
        /// </summary>
        private static string _itemId = MkIIIItem.Id;

        /// <summary>
        /// Stays true from the first Start onward, including after Done, because the step never
        /// returns to Idle.
        /// </summary>
        public static bool Started => _step != Step.Idle;

        /// <summary>
        /// Only the existence of this file starts a run, and Finish deletes it.
        /// </summary>
        private static string Trigger => Path.Combine(MelonEnvironment.UserDataDirectory, "MkIII_selftest.txt");
        /// <summary>
        /// Written in Capturing; Finish also names this path in its success message.
        /// </summary>
        private static string Shot => Path.Combine(MelonEnvironment.UserDataDirectory, "MkIII_shop.png");
        /// <summary>
        /// Written by the model steps and handed to the pot and bunk bed helpers.
        /// </summary>
        private static string ModelShot => Path.Combine(MelonEnvironment.UserDataDirectory, "MkIII_model.png");

        /// <summary>
        /// "give" in the selftest text puts one of each pot and a bunk bed straight into the inventory.
        /// </summary>
        private static void GiveItems()
        {
            // Called once in Opening when the mode word contains "give"; if there is no player
            // inventory yet it does nothing.
            PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return;
            // The ids are every pot spec id followed by the bunk bed id.
            string[] ids = CustomPots.Specs.Select(s => s.Id).Append(BunkBed.Id).ToArray();
            foreach (string id in ids)
            {
                // Ids that are not registered are logged and skipped, so the remaining ids are
                // still handed out.
                ItemDefinition def = Registry.ItemExists(id) ? Registry.GetItem(id) : null;
                if (def == null) { Mod.Log.Warning($"SELFTEST: {id} not registered"); continue; }
                ItemInstance inst = def.GetDefaultInstance();
                // One default instance per id, and it is added only if it fits; otherwise a
                // warning is logged.
                if (inv.CanItemFitInInventory(inst, 1))
                {
                    inv.AddItemToInventory(inst);
                    Mod.Log.Msg($"SELFTEST: gave {id}");
                }
                else Mod.Log.Warning($"SELFTEST: inventory full, could not give {id}");
            }
        }

        /// <summary>
        /// Set by either "rvforest" or "rvplace"; Start keeps the two words apart through
        /// SelfTestRvForest.PlaceMode.
        /// </summary>
        private static bool _rvForest;

        /// <summary>
        /// Earliest unscaled time at which the current step may run; Update returns early until
        /// then.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Limits File.Exists on the trigger to once every two seconds while idle or done.
        /// </summary>
        private static float _checkFile;
        /// <summary>
        /// The first shop found whose listings contain the item; reset in Start.
        /// </summary>
        private static ShopInterface _shop;
        /// <summary>
        /// The visible listing button for the item, found in Selecting and used in Capturing.
        /// </summary>
        private static ListingUI _ui;
        /// <summary>
        /// Object spawned for a shot; Finish destroys it only when the run fails, so after a
        /// success it stays in the scene.
        /// </summary>
        private static GameObject _preview;
        /// <summary>
        /// Each of these flags is set from the mode word in Start and cleared by Opening once its
        /// test has finished.
        /// </summary>
        private static bool _give;
        private static bool _bunkTest;
        private static bool _hired;
        private static bool _potTest;
        private static bool _bunkShot;
        private static bool _prismTest;
        private static bool _stationTest;
        private static bool _infoDump;
        private static bool _storageTest;
        private static bool _packTest;
        private static bool _heisInfo;
        private static bool _heisPreview;
        private static bool _heisTest;
        private static bool _capInfo;
        private static bool _capTest;
        private static bool _homeInfo;
        /// <summary>
        /// Zero means no shot is pending; otherwise it holds the time at which Opening takes the
        /// prism shot.
        /// </summary>
        private static float _prismShotAt;
        /// <summary>
        /// Same scheme for the second prism shot, taken after the flares have been triggered.
        /// </summary>
        private static float _flareShotAt;

        private static void Start(float now)
        {
            // If reading fails the mode stays empty, so no flag is set and the item falls back to
            // the MkIII item.
            string mode = "";
            try { mode = File.ReadAllText(Trigger).Trim().ToLowerInvariant(); } catch { /* blind */ }
            // The first light whose id appears in the mode word decides what gets selected.
            // Every entry reads the same way, so a new light needs no changes here.
            string lightId = CustomLights.Specs.FirstOrDefault(s => mode.Contains(s.Id)
                || (mode.Contains("hilight") && s.Id.StartsWith("highintensity", StringComparison.Ordinal)))?.Id;
            // Lights come first, then pots, then the bunk bed. Every test reads the mode by
            // substring, so words can be combined, e.g. "give pottest".
            _itemId = lightId
                ?? CustomPots.Specs.FirstOrDefault(s => mode.Contains(s.Id))?.Id
                ?? (mode.Contains(BunkBed.Id) ? BunkBed.Id : MkIIIItem.Id);
            _give = mode.Contains("give");
            _bunkTest = mode.Contains("bunktest");
            _potTest = mode.Contains("pottest");
            _bunkShot = mode.Contains("bunkshot");
            _prismTest = mode.Contains("prismtest");
            _stationTest = mode.Contains("stationtest");
            _infoDump = mode.Contains("infodump");
            // "packanim" switches on the pack test and also sets AnimMode.
            _packTest = mode.Contains("packtest") || mode.Contains("packanim");
            SelfTestPack.AnimMode = mode.Contains("packanim");
            _heisInfo = mode.Contains("heisinfo");
            _heisPreview = mode.Contains("heispreview");
            _heisTest = mode.Contains("heistest");
            _capInfo = mode.Contains("capinfo");
            _rvForest = mode.Contains("rvforest") || mode.Contains("rvplace");
            SelfTestRvForest.PlaceMode = mode.Contains("rvplace");
            SelfTestRvForest.Mode = mode;
            // A yaw is read only for "rvplace" or "woods"; e.g. "rvplace yaw-90" sets WoodsYaw to
            // -90 before ForTest(true).
            if (SelfTestRvForest.PlaceMode || mode.Contains("woods"))
            {
                System.Text.RegularExpressions.Match yaw = System.Text.RegularExpressions.Regex.Match(mode, "yaw(-?[0-9]+)");
                if (yaw.Success) RvSpot.WoodsYaw = float.Parse(yaw.Groups[1].Value);
                RvSpot.ForTest(true);
            }
            // "rvhome" switches on the home test and also sets SelfTestHome.RvMode.
            _homeInfo = mode.Contains("homeinfo") || mode.Contains("rvhome");
            SelfTestHome.RvMode = mode.Contains("rvhome");
            _capTest = mode.Contains("captest");
            // "bulktest" switches on the storage test and also sets BulkOnly.
            _storageTest = mode.Contains("storagetest") || mode.Contains("bulktest");
            SelfTestStorage.BulkOnly = mode.Contains("bulktest");
            _step = Step.Loading;
            // Clearing these stops a second run from reusing the shop and button found in an
            // earlier run.
            _shop = null;
            _ui = null;
            // The first Loading check happens three seconds after the trigger is seen.
            _next = now + 3f;
            Mod.Log.Msg($"SELFTEST: started ({_itemId}).");
        }

        public static void Update()
        {
            try
            {
                // Unscaled time keeps the delays running in real seconds even when game time is
                // scaled or paused.
                float now = Time.unscaledTime;
                // Once Start has run, control falls through in the same call, but _next is three
                // seconds ahead, so the next check returns.
                if (_step == Step.Idle || _step == Step.Done)
                {
                    if (now < _checkFile) return;
                    _checkFile = now + 2f;
                    if (!File.Exists(Trigger)) return;
                    Start(now);
                }
                if (now < _next) return;
                // May be null; each Loading branch checks it before use.
                var load = LoadManager.Instance;

                switch (_step)
                {
                    case Step.Loading:
                    {
                        // In the menu with nothing loading, a save is chosen and started.
                        // Otherwise the step waits until a game has been loaded for more than ten
                        // seconds, checking once a second.
                        Scene scene = SceneManager.GetActiveScene();
                        if (scene.name == "Menu" && load != null && !load.IsLoading)
                        {
                            // Starts from the last played save and takes any non-null save whose
                            // DateLastPlayed is later, so the newest one wins.
                            SaveInfo info = LoadManager.LastPlayedGame;
                            var all = LoadManager.SaveGames;
                            if (all != null)
                                for (int i = 0; i < all.Length; i++)
                                    if (all[i] != null && (info == null || all[i].DateLastPlayed.CompareTo(info.DateLastPlayed) > 0))
                                        info = all[i];
                            // With no save at all the run fails. break stops the case here,
                            // because Finish has already set Done.
                            if (info == null) { Finish("no save to load"); break; }
                            Mod.Log.Msg($"SELFTEST: loading {info.OrganisationName} ({info.SavePath}).");
                            // After StartGame the next check waits ten seconds.
                            load.StartGame(info, false, false);
                            _next = now + 10f;
                        }
                        else if (load != null && load.IsGameLoaded && load.TimeSinceGameLoaded > 10f)
                        {
                            _step = Step.Opening;
                            _next = now + 1f;
                        }
                        else _next = now + 1f;
                        break;
                    }
                    // Test flags are checked in this fixed order and the first set one handles the
                    // call. Tests that return true when done get no new _next, so they are called
                    // on every Update until they finish.
                    case Step.Opening:
                        // "give" runs once, before whichever test or shop step follows in this
                        // same call.
                        if (_give) { GiveItems(); _give = false; }
                        if (_bunkShot)
                        {
                            _bunkShot = false;
                            // The bunk shots go into the UserData directory, the folder of the
                            // model shot.
                            SelfTestBunk.ShootBunks(Path.GetDirectoryName(ModelShot));
                            Finish(null); break;
                        }
                        if (_capTest)
                        {
                            if (SelfTestCap.Story(now))
                            {
                                _capTest = false;
                                Mod.Log.Msg("CAPTEST: done");
                                Finish(null);
                            }
                            break;
                        }
                        if (_homeInfo)
                        {
                            if (SelfTestHome.Tick(now))
                            {
                                _homeInfo = false;
                                Mod.Log.Msg("INFO: done");
                                Finish(null);
                            }
                            break;
                        }
                        if (_rvForest)
                        {
                            if (SelfTestRvForest.Tick(now))
                            {
                                _rvForest = false;
                                Mod.Log.Msg("RVFOREST: done");
                                Finish(null);
                            }
                            break;
                        }
                        if (_capInfo)
                        {
                            if (SelfTestCap.Tick(now))
                            {
                                _capInfo = false;
                                Mod.Log.Msg("INFO: done");
                                Finish(null);
                            }
                            break;
                        }
                        if (_heisTest)
                        {
                            if (SelfTestHeis.Story(now))
                            {
                                _heisTest = false;
                                Mod.Log.Msg("HEISTEST: done");
                                Finish(null);
                            }
                            break;
                        }
                        if (_heisPreview)
                        {
                            if (SelfTestHeis.Preview(now))
                            {
                                _heisPreview = false;
                                Mod.Log.Msg("HEISPREVIEW: done");
                                Finish(null);
                            }
                            break;
                        }
                        if (_heisInfo)
                        {
                            _heisInfo = false;
                            // An exception from Info is logged, but the run still ends through
                            // Finish(null), the success path.
                            try { SelfTestHeis.Info(); }
                            catch (Exception e) { Mod.Log.Error("HEIS failed: " + e); }
                            Mod.Log.Msg("INFO: done");
                            Finish(null);
                            break;
                        }
                        if (_infoDump)
                        {
                            _infoDump = false;
                            try { SelfTestInfo.Run(); }
                            catch (Exception e) { Mod.Log.Error("INFO failed: " + e); }
                            Mod.Log.Msg("INFO: done");
                            Finish(null); break;
                        }
                        if (_storageTest)
                        {
                            if (SelfTestStorage.Tick(now))
                            {
                                _storageTest = false;
                                Mod.Log.Msg("STORAGETEST: done");
                                Finish(null);
                            }
                            break;
                        }
                        if (_packTest)
                        {
                            if (SelfTestPack.Tick(now))
                            {
                                _packTest = false;
                                Mod.Log.Msg("PACKTEST: done");
                                Finish(null);
                            }
                            break;
                        }
                        if (_stationTest)
                        {
                            if (SelfTestStations.Tick(now))
                            {
                                _stationTest = false;
                                Mod.Log.Msg("STATIONTEST: done");
                                Finish(null);
                            }
                            break;
                        }
                        if (_potTest)
                        {
                            _potTest = false;
                            if (File.Exists(ModelShot)) File.Delete(ModelShot);
                            // A leftover model shot is deleted first, so the file present
                            // afterwards comes from this run.
                            SelfTestBunk.RunPots(ModelShot);
                            // If "prismtest" was also given, Opening goes on to the prism test 1.5
                            // seconds later.
                            if (!_prismTest) Finish(null);
                            else { _next = now + 1.5f; }
                            break;
                        }
                        if (_prismTest)
                        {
                            _prismTest = false;
                            // The prism is kept in _preview; the bud plant spawned next is not
                            // tracked.
                            _preview = SelfTestBunk.SpawnPrism();
                            SelfTestBunk.SpawnBudPlant();
                            // The first prism shot is taken 2.5 seconds after spawning.
                            _prismShotAt = now + 2.5f;
                            break;
                        }
                        if (_prismShotAt > 0)
                        {
                            if (now < _prismShotAt) break;
                            _prismShotAt = 0;
                            // After the plain prism and bud plant shots, the flares are triggered
                            // and the "_flare" shot follows 0.45 seconds later.
                            SelfTestBunk.ShootPrism(MelonEnvironment.UserDataDirectory, "");
                            SelfTestBunk.ShootBudPlant(MelonEnvironment.UserDataDirectory);
                            HeliosEffects.TriggerFlares();
                            _flareShotAt = now + 0.45f;
                            break;
                        }
                        if (_flareShotAt > 0)
                        {
                            if (now < _flareShotAt) break;
                            _flareShotAt = 0;
                            SelfTestBunk.ShootPrism(MelonEnvironment.UserDataDirectory, "_flare");
                            Mod.Log.Msg("PRISMTEST: screenshot taken");
                            Finish(null); break;
                        }
                        // _hired is never reset, so hiring is tried at most once per session. When
                        // HireIfNeeded returns true, Run waits six seconds.
                        if (_bunkTest && !_hired)
                        {
                            _hired = true;
                            if (SelfTestBunk.HireIfNeeded())
                            {
                                _next = now + 6f;
                                break;
                            }
                        }
                        if (_bunkTest)
                        {
                            _bunkTest = false;
                            if (File.Exists(ModelShot)) File.Delete(ModelShot);
                            _preview = SelfTestBunk.Run(ModelShot);
                            Finish(null); break;
                        }
                        // Every shop that lists the item is logged, but only the first one found
                        // is used.
                        foreach (var shop in ShopInterface.AllShops)
                        {
                            if (shop?.Listings == null) continue;
                            bool lists = false;
                            for (int i = 0; i < shop.Listings.Count; i++)
                                lists |= shop.Listings[i]?.Item?.ID == _itemId;
                            if (!lists) continue;
                            Mod.Log.Msg($"SELFTEST: shop '{shop.ShopName}' lists {_itemId} ({shop.Listings.Count} listings, {shop.listingUI?.Count ?? -1} listing buttons).");
                            if (_shop == null) _shop = shop;
                        }
                        if (_shop == null) { Finish("no shop lists " + _itemId); break; }
                        // The shop is opened, and buttons are searched 1.5 seconds later.
                        _shop.SetIsOpen(true);
                        _step = Step.Selecting;
                        _next = now + 1.5f;
                        break;

                    case Step.Selecting:
                    {
                        // Pick the *visible* button for our item — there is one per listing per shop.
                        int visibleIndex = 0, visibleCount = 0;
                        // visibleIndex counts only active buttons. If several active buttons
                        // match, the last one wins.
                        for (int i = 0; i < _shop.listingUI.Count; i++)
                        {
                            ListingUI u = _shop.listingUI[i];
                            if (u == null || !u.gameObject.activeSelf) continue;
                            if (u.Listing?.Item?.ID == _itemId) { _ui = u; visibleIndex = visibleCount; }
                            visibleCount++;
                        }
                        if (_ui == null) { Finish("the shop has no visible button for " + _itemId); break; }
                        Mod.Log.Msg($"SELFTEST: button {visibleIndex + 1}/{visibleCount}, name '{_ui.NameLabel?.text}', price '{_ui.PriceLabel?.text}', locked={_ui.LockedContainer != null && _ui.LockedContainer.activeSelf}, shown={_ui.Listing.ShouldShow()}.");
                        // A normalized position of 1 is the top, so with 5 visible buttons and the
                        // item at index 2 this gives 1 - 2/4 = 0.5. The count check avoids
                        // dividing by zero.
                        if (_shop.ListingScrollRect != null && visibleCount > 1)
                            _shop.ListingScrollRect.verticalNormalizedPosition = 1f - (float)visibleIndex / (visibleCount - 1);
                        // HoverStart selects the button, and Capturing runs 1.5 seconds later.
                        _ui.HoverStart();
                        _step = Step.Capturing;
                        _next = now + 1.5f;
                        break;
                    }

                    case Step.Capturing:
                        // The detail panel is opened for the button before the screenshot, so the
                        // capture shows it.
                        _shop.DetailPanel?.Open(_ui);
                        if (File.Exists(Shot)) File.Delete(Shot);
                        ScreenCapture.CaptureScreenshot(Shot);
                        Mod.Log.Msg($"SELFTEST: detail '{_shop.DetailPanel?.DescriptionLabel?.text}'.");
                        // Only lights, pots and the bunk bed go on to a model shot; for any other
                        // item the run ends here.
                        if (CustomLights.Get(_itemId) == null && CustomPots.Get(_itemId) == null && _itemId != BunkBed.Id) { Finish(null); break; }
                        _step = Step.ModelShow;
                        _next = now + 1f;
                        break;

                    case Step.ModelShow:
                    {
                        // The shop is closed so it does not cover the model.
                        _shop.SetIsOpen(false);
                        Camera cam = Camera.main;
                        if (cam == null) { Finish("no camera for the model shot"); break; }
                        _preview = new GameObject("HI Selftest Preview");
                        Transform p = _preview.transform;
                        // The model is placed 0.95 units in front of the camera and 0.12 up,
                        // facing the camera, then tilted -25 degrees in pitch and 35 in yaw.
                        p.position = cam.transform.position + cam.transform.forward * 0.95f + cam.transform.up * 0.12f;
                        p.rotation = Quaternion.LookRotation(-cam.transform.forward, Vector3.up) * Quaternion.Euler(-25f, 35f, 0f);
                        Renderer built = null;
                        LightSpec lightSpec = CustomLights.Get(_itemId);
                        if (lightSpec != null) built = lightSpec.Model.Build(p, true);
                        else
                        {
                            // An item that is not a light uses its pot's model file, or the bunk
                            // bed file when it has none. The bunk bed is moved 2.2 units further
                            // out and 0.6 units lower.
                            ModelFile mf = CustomPots.Get(_itemId)?.ModelFile ?? new ModelFile("bunkbed.bin", BunkBed.DisplayName);
                            if (_itemId == BunkBed.Id) p.position += cam.transform.forward * 2.2f - cam.transform.up * 0.6f;
                            // The first renderer from Build is the one checked; a null here makes
                            // the run fail, and Finish then destroys the preview.
                            built = mf.Build(p).Values.FirstOrDefault();
                        }
                        if (built == null) { Finish("model failed to build"); break; }
                        _step = Step.ModelCapture;
                        _next = now + 1.5f;
                        break;
                    }

                    case Step.ModelCapture:
                        // The model shot is taken 1.5 seconds after building, and the run then
                        // ends.
                        if (File.Exists(ModelShot)) File.Delete(ModelShot);
                        ScreenCapture.CaptureScreenshot(ModelShot);
                        _step = Step.Done;
                        _next = now + 1f;
                        Finish(null);
                        break;
                }
            }
            catch (Exception e) { Finish("error: " + e.Message); }
        }

        /// <summary>
        /// Sets Done so step processing stops, while Started stays true. A success message is
        /// logged when problem is null, and a failure message otherwise.
        /// </summary>
        private static void Finish(string problem)
        {
            _step = Step.Done;
            // If this delete fails the trigger stays, and Update starts a new run two seconds
            // later.
            try { File.Delete(Trigger); } catch { /* blind */ }
            // Only a failed run removes the spawned object; after a success it stays in place.
            if (_preview != null && problem != null) UnityEngine.Object.Destroy(_preview);
            Mod.Log.Msg(problem == null
                ? "SELFTEST: DONE, screenshot " + Shot
                : "SELFTEST: FAILED, " + problem);
        }
    }
}

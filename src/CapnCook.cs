using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.Avatar;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using S1API.Entities;
using S1API.Interaction;
using Constraint = UnityEngine.UI.GridLayoutGroup.Constraint;

namespace MixingStationMkIII
{
	// Cap'n Cook. Once the intro quest is done and a few days have gone by,
	// his RV turns up. Knocking on the door gets you told to go away at
	// first; keep at it and he comes out to talk. Eight grand recruits him
	// as a dealer with twice the customers and a bigger inventory.
	internal static class CapnCook
	{
		/// <summary>
		/// The dialogue lines say "eight grand" in plain text, so changing Fee does not change what
		/// he says.
		/// </summary>
		public const float Fee = 8000f;
		public const float Cut = 0.10f;
		public const float Upsell = 1.35f;
		public const float Speed = 1.5f;
		public const float DealSpeed = 2f;
		public const int CustomerFactor = 2;
		/// <summary>
		/// This is compared with the game's total elapsed days, not days counted from when the
		/// quest finished.
		/// </summary>
		public const int DaysAfterIntro = 4;

		/// <summary>
		/// The order matters: stages are compared with &lt; and &gt;=.
		/// </summary>
		private enum Stage { None, RvPlaced, Met, Recruited }
		private static Dictionary<string, Stage> _stages;
		private static GameObject _rv, _knock;
		private static InteractionPrompt _prompt;
		private static bool _outside;
		private static float _nextCheck;

		// ---- where the RV is -------------------------------------------
		//
		// Spots are local offsets from the RV: turned with the woods spot
		// when that is active, otherwise with the old burnt-RV spot.
		private static readonly Vector3 OldRvPosition = new Vector3(13.1f, 0.2f, -83.9f);
		private static readonly Quaternion OldRvRotation = Quaternion.Euler(0, 180, 0);
		private static Vector3 Spot(Vector3 local) =>
			RvSpot.Active
				? RvSpot.WoodsPosition + Quaternion.Euler(0, RvSpot.WoodsYaw, 0) * local
				: OldRvPosition + OldRvRotation * local;

		public static Vector3 RvPosition => Spot(Vector3.zero);
		// Walkable ground just outside the door.
		public static Vector3 Door => Spot(RvSpot.Active ? new Vector3(2.5f, -0.1f, -3.4f) : new Vector3(2.5f, -0.1f, -2.7f));
		public static Vector3 Inside => Spot(new Vector3(0.1f, 0.9f, 0f));
		// Next to the door at chest height, where the knock box sits.
		private static Vector3 KnockPoint => Spot(new Vector3(2.53f, 1.4f, -1.7f));

		private static string StageFile => Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleMaintenance", "capncook.txt");

		private static Stage Current
		{
			// With no save loaded the key is empty. Nothing is ever stored under it (the setter
			// refuses it and the reader needs eq > 0), so the stage reads None.
			get => Stages().TryGetValue(SaveKey(), out var s) ? s : Stage.None;
			set
			{
				string key = SaveKey();
				if (key.Length == 0) return;   // no save loaded: don't record it
				Stages()[key] = value;
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(StageFile));
					// The whole file is rewritten on each change, holding the entries of every
					// save.
					File.WriteAllLines(StageFile, Stages().Select(kv => $"{kv.Key}={(int)kv.Value}"));
				}
				catch (Exception e) { Mod.Log.Warning($"Couldn't save {StageFile}: {e.Message}"); }
				Mod.Log.Msg($"Cap'n Cook: stage {value}.");
			}
		}

		public static int QuestProgress => Current switch
		{
			Stage.Met        => 1,
			Stage.Recruited  => 2,
			_                => 0,
		};

		// ---- per-save state --------------------------------------------
		//
		// The stage belongs to the save, keyed on the save folder's name plus
		// when it was created, so a re-made slot doesn't inherit it.
		internal static GameObject Rv => _rv;

		private static string SaveKey()
		{
			try
			{
				SaveInfo info = LoadManager.Instance?.ActiveSaveInfo;
				// Trailing separators are trimmed because GetFileName of a path ending in '/' is
				// empty. A folder "SaveGame_2/" gives "SaveGame_2@" followed by the creation
				// ticks.
				return info != null
					? $"{Path.GetFileName(info.SavePath?.TrimEnd('/', '\\') ?? "")}@{info.DateCreated.Ticks}"
					: "";
			}
			catch { return ""; }
		}

		private static Dictionary<string, Stage> Stages()
		{
			if (_stages != null) return _stages;
			_stages = new Dictionary<string, Stage>();
			try
			{
				if (File.Exists(StageFile))
					foreach (string line in File.ReadAllLines(StageFile))
					{
						// The split is at the last '=' so a key containing '=' stays whole. A line
						// whose value doesn't parse as an integer is skipped.
						int eq = line.LastIndexOf('=');
						if (eq > 0 && int.TryParse(line.Substring(eq + 1), out int v))
							_stages[line.Substring(0, eq)] = (Stage)v;
					}
			}
			catch (Exception e) { Mod.Log.Warning($"Couldn't read {StageFile}: {e.Message}"); }
			return _stages;
		}

		// The intro is over when the first quest is completed and enough
		// days have passed.
		private static bool IntroDone()
		{
			try
			{
				var quests = Il2CppScheduleOne.Quests.Quest.Quests;
				bool welcomeDone = false;
				for (int i = 0; quests != null && i < quests.Count; i++)
					if (quests[i] != null && quests[i].title == "Welcome to Hyland Point"
						&& quests[i].State == EQuestState.Completed) welcomeDone = true;
				int days = TimeManager.Instance?.ElapsedDays ?? 0;
				// For example, with the quest done, ElapsedDays 3 gives false and 4 gives true.
				return welcomeDone && days >= DaysAfterIntro;
			}
			catch { return false; }
		}

		internal static void TestPlace()
		{
			if (_rv != null && !_rv.WasCollected) UnityEngine.Object.Destroy(_rv);
			if (_knock != null && !_knock.WasCollected) UnityEngine.Object.Destroy(_knock);
			_rv = null;
			_knock = null;
			PlaceRv();
		}

		internal static GameObject TestShip => _rv;

		private static void PlaceRv()
		{
			// The RV is built only once; this is called every second and returns while it exists.
			// If Build returns null, the next check tries again.
			if (_rv != null && !_rv.WasCollected) return;
			try
			{
				// In the woods when that spot is active, clearing trees around
				// it; otherwise in place of the destroyed RV, which is hidden.
				bool inWoods = RvSpot.Active;
				Quaternion rot; Vector3 pos;
				if (inWoods)
				{
					rot = Quaternion.Euler(0, RvSpot.WoodsYaw, 0);
					pos = RvSpot.WoodsPosition;
					RvSpot.ClearTrees(pos, rot, Door);
				}
				else
				{
					// The burnt RV is hidden only when placing at the old spot.
					GameObject old = GameObject.Find("@Properties/RV/Destroyed RV");
					if (old != null) old.SetActive(false);
					Transform source = KrystalShip.FindSource();
					// The fallbacks are the old RV spot and rotation.
					rot = source != null ? source.rotation : OldRvRotation;
					pos = source != null ? source.position : RvPosition;
				}

				_rv = KrystalShip.Build(pos, rot);
				if (_rv == null) return;
				if (inWoods) { RvSpot.StripOtherMods(_rv); RvSpot.Carve(_rv); }
				_rv.name = inWoods ? RvSpot.WoodsShipName : "SM Krystal Ship (Cap'n Cook)";

				// The knock box sits by the door; when the ship has a real
				// door it is fitted to the door's opening instead.
				_knock = new GameObject(inWoods ? RvSpot.WoodsDoorName : "SM RV Door");
				_knock.transform.position = KnockPoint;
				BoxCollider kb = _knock.AddComponent<BoxCollider>();
				// This is the default size by the door; it is replaced when the ship has a real
				// door.
				kb.size = new Vector3(0.9f, 1.9f, 0.25f);
				if (KrystalShip.HasDoor)
				{
					_knock.transform.SetPositionAndRotation(
						KrystalShip.DoorCentre + KrystalShip.DoorOutward * 0.06f,
						Quaternion.LookRotation(KrystalShip.DoorOutward));
					kb.size = new Vector3(KrystalShip.DoorWidth, KrystalShip.DoorHeight, 0.12f);
				}
				_knock.layer = InteractionLayer();

				_prompt = InteractionPrompt.CreateBuilder(_knock)
					.WithMessage("Knock")
					.WithRange(3f)
					.WithPriority(5)
					.OnInteractionStarted(Knock)
					.Build();

				Mod.Log.Msg(inWoods
					? $"Cap'n Cook: the Krystal Ship is parked in the woods by Suburbia's park ({pos:F1})."
					: "Cap'n Cook: the Krystal Ship is parked where the old RV burned.");
			}
			catch (Exception e) { Mod.Log.Error($"Cap'n Cook RV failed: {e}"); }
		}

		// Knock prompts must sit on the interactables' collider layer or
		// they never show up. Lift it from a stock interactable we find.
		private static int InteractionLayer()
		{
			try
			{
				Il2CppScheduleOne.Interaction.InteractableObject io = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Interaction.InteractableObject>();
				if (io != null)
				{
					Collider c = io.GetComponentInChildren<Collider>();
					return c != null ? c.gameObject.layer : io.gameObject.layer;
				}
			}
			catch { }
			// With no stock interactable found, layer 0 is used.
			return 0;
		}

		private static Dealer GameNpc()
		{
			GameObject go = CapnCookNpc.Instance?.gameObject;
			return go != null ? go.GetComponent<Dealer>() : null;
		}

		// The conversation is watched every frame; the rest runs once a
		// second: advancing the stage, placing the RV, keeping his look,
		// inventory and speed, and keeping him inside until he comes out.
		public static void Update(float timeSinceLoad)
		{
			// Nothing runs during the first six seconds after load.
			if (timeSinceLoad < 6f) return;
			WatchConversation();
			float now = Time.unscaledTime;
			if (now < _nextCheck) return;
			_nextCheck = now + 1f;

			Stage stage = Current;
			if (stage == Stage.None && IntroDone())
			{
				Current = Stage.RvPlaced;
				stage = Stage.RvPlaced;
			}
			if (stage >= Stage.RvPlaced) PlaceRv();

			Dealer npc = GameNpc();
			if (npc == null) return;

			bool hired = npc.IsRecruited;
			// The game's recruit flag wins both ways. A dismissed dealer drops back to Met, so his
			// next knock brings him straight out with the offer.
			if (stage == Stage.Recruited && !hired) { Current = Stage.Met; stage = Stage.Met; }
			if (hired && stage < Stage.Recruited) { Current = Stage.Recruited; stage = Stage.Recruited; }

			// Returns early once he has 20 slots.
			if (npc.Inventory != null) DoubleInventory(npc.Inventory);
			if (npc.isVisible) ApplyLook(npc);
			HeisenbergLook.EarlyPortrait(npc);
			HeisenbergLook.KeepPortrait(npc);

			// Quicker on his feet, quicker still while on a deal.
			try { npc.Movement?.SpeedController?.SetSpeedMultiplier(OnDeal(npc) ? DealSpeed : Speed); }
			catch { }

			if (ModConfig.CapnRvHome)
			{
				BuildHome();
				SetDoorMode(hired);
				// Returning here skips keeping him hidden inside; the home building takes over.
				if (hired) { UseRvHome(npc); return; }
			}
			else if (hired)
			{
				// This restores the message SetDoorMode sets while the RV-home option is on.
				if (_prompt != null) _prompt.SetMessage("Knock");
				NightHome(npc, now);
				return;
			}

			// After he came out, give the exchange a beat to end before he
			// goes back inside.
			if (_backInsideAt > 0f && now >= _backInsideAt
				&& !npc.DialogueHandler.IsDialogueInProgress)
			{
				_outside = false;
				_backInsideAt = -1f;
				// Cleared so his next conversation can bring him out again.
				_cameOut = false;
			}

			// While inside he is kept hidden in the RV; Movement.Warp is a
			// plain move.
			if (!_outside)
			{
				// He is warped back only when more than 1.5 units from Inside.
				if (Vector3.Distance(npc.transform.position, Inside) > 1.5f)
					npc.Movement.Warp(Inside);
				npc.Movement.Stop();
				SetVisible(npc, false);
			}
		}

		// The ship becomes his home: a building with a copy of a stock
		// caravan door placed at the ship's own door, with a fixed GUID.
		private static NPCEnterableBuilding _home;
		private const string HomeGuid = "8e7d3c2a-4b1f-4e9a-a6c5-0d2f7b9e1c34";
		private static StaticDoor _homeDoor;
		private static bool _homeForNight;
		private static float _nextHomeOrder;

		private static void BuildHome()
		{
			// The home is built once; it needs the ship and its door geometry first.
			if (_home != null && !_home.WasCollected) return;
			if (_rv == null || !KrystalShip.HasDoor) return;
			try
			{
				// Copy the door of a stock caravan building.
				StaticDoor source = UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>()
					.FirstOrDefault(b => b != null
						&& (b.BuildingName == "Caravan" || b.BuildingName == "Jane's Caravan")
						&& b.Doors != null && b.Doors.Length > 0)?.Doors[0];
				if (source == null) { Mod.Log.Warning("Cap'n Cook: no caravan door to copy for the RV home."); return; }

				Vector3 outward = KrystalShip.DoorOutward;
				Vector3 centre = KrystalShip.DoorCentre;
				// The door sits at the ship door's x and z but at the ground height of the
				// walkable spot outside.
				Vector3 doorPos = new Vector3(centre.x, Door.y, centre.z);

				var go = new GameObject("SM Krystal Ship (home)");
				go.SetActive(false);                 // set up before it wakes
				go.transform.position = doorPos;
				var bld = go.AddComponent<NPCEnterableBuilding>();
				bld.BuildingName = "Krystal Ship";
				bld.BakedGUID = HomeGuid;

				GameObject doorGo = UnityEngine.Object.Instantiate(source.gameObject, go.transform);
				doorGo.name = "StaticDoor";
				doorGo.transform.SetPositionAndRotation(doorPos, Quaternion.LookRotation(outward));
				var door = doorGo.GetComponent<StaticDoor>();
				if (door.AccessPoint != null)
					door.AccessPoint.position = doorPos + outward * 0.6f;
				if (door.IntObj != null)
				{
					door.IntObj.transform.SetPositionAndRotation(
						centre + outward * 0.06f, Quaternion.LookRotation(outward));
					// Hide the copied door's mesh and size its collider to the
					// ship's door opening.
					var lmr = door.IntObj.GetComponent<MeshRenderer>();
					if (lmr != null) lmr.enabled = false;
					var lc = door.IntObj.GetComponent<BoxCollider>();
					if (lc != null)
					{
						Vector3 ls = door.IntObj.transform.lossyScale;
						lc.center = Vector3.zero;
						// Sizes are divided by the world scale so the collider ends up exactly the
						// door's size. Max stops a zero scale from dividing by zero.
						lc.size = new Vector3(KrystalShip.DoorWidth / Math.Max(0.001f, ls.x),
							KrystalShip.DoorHeight / Math.Max(0.001f, ls.y), 0.12f / Math.Max(0.001f, ls.z));
					}
				}

				door.Building = bld;
				var doors = new Il2CppReferenceArray<StaticDoor>(1);
				doors[0] = door;
				bld.Doors = doors;
				// Activated only after Doors is assigned, so the building wakes with its door in
				// place.
				go.SetActive(true);

				// Setting the backing field does not move an identity the
				// building may already have read in Awake; SetGUID does both.
				try
				{
					// Compared first so SetGUID runs only when the identity differs.
					if (bld.GUID.ToString() != HomeGuid)
						bld.SetGUID(new Il2CppSystem.Guid(HomeGuid));
				}
				catch (Exception e) { Mod.Log.Warning("Cap'n Cook home GUID: " + e.Message); }

				_home = bld;
				_homeDoor = door;
				Mod.Log.Msg("Cap'n Cook: the Krystal Ship is now his home (door at " + centre.ToString("F2") + ").");
			}
			catch (Exception e) { Mod.Log.Error($"Cap'n Cook RV home failed: {e}"); }
		}

		// Before hire you knock on the RV; after hire the door is his home's.
		private static void SetDoorMode(bool recruited)
		{
			try
			{
				Dealer npc = GameNpc();
				// Il2Cpp objects are compared by native pointer so two wrappers of the same
				// building match.
				bool inRv = recruited && npc != null
					&& _home != null && npc.isInBuilding && npc.CurrentBuilding != null
					&& npc.CurrentBuilding.Pointer == _home.Pointer;

				// The knock box is active whenever he is not inside the home, and the home door's
				// interactable only while he is.
				bool knocking = !inRv;
				if (_knock != null && !_knock.WasCollected && _knock.activeSelf != knocking)
					_knock.SetActive(knocking);
				var intDoor = _homeDoor != null && !_homeDoor.WasCollected ? _homeDoor.IntObj : null;
				if (intDoor != null && intDoor.gameObject.activeSelf != inRv)
					intDoor.gameObject.SetActive(inRv);
				if (_prompt != null && knocking)
				{
					// Once hired, the knock box stays up but shows "Cap'n Cook is out" and is
					// inactive.
					string want = recruited ? "Cap'n Cook is out" : "Knock";
					InteractionPromptState pst = recruited
						? InteractionPromptState.Inactive : InteractionPromptState.Active;
					if (_prompt.Message != want) _prompt.SetMessage(want);
					if (_prompt.State != pst) _prompt.SetState(pst);
				}
			}
			catch { }
		}

		private static void UseRvHome(Dealer npc)
		{
			if (_home == null || _home.WasCollected) return;
			try
			{
				if (npc.Home != _home)
				{
					npc.Home = _home;
					Mod.Log.Msg("Cap'n Cook: home set to the Krystal Ship.");
				}
				// The stay-in-building event is pointed at the RV home too, so his schedule goes
				// to this door rather than the old one.
				NPCEvent_StayInBuilding ev = npc.HomeEvent;
				if (ev != null && ev.Building != _home)
				{
					ev.Building = _home;
					ev.Door = _homeDoor;
				}
			}
			catch (Exception e) { Mod.Log.Warning("Cap'n Cook home: " + e.Message); }
		}

		// Between 22:00 and 06:00 he walks to the RV door and stays hidden
		// inside; he comes back out in the morning or as soon as he has
		// contracts, is on a restock trip or is knocked out.
		private static void NightHome(Dealer npc, float now)
		{
			try
			{
				// With no TimeManager the clock reads 1200, which counts as daytime.
				int clock = TimeManager.Instance?.CurrentTime ?? 1200;
				// The clock is HHMM: 2230 and 0545 are night, 0600 and 2159 are not.
				bool night = clock >= 2200 || clock < 600;
				bool busy = (npc.ActiveContracts != null && npc.ActiveContracts.Count > 0)
					|| DealerRestock.IsOnTrip(npc) || !npc.IsConscious;
				if (_homeForNight)
				{
					if (!night || busy)
					{
						_homeForNight = false;
						// He reappears at the door, not at the spot where he went in.
						npc.Movement.Warp(Door);
						SetVisible(npc, true);
					}
					else
					{
						if (Vector3.Distance(npc.transform.position, Inside) > 1.5f)
							npc.Movement.Warp(Inside);
						npc.Movement.Stop();
						SetVisible(npc, false);
					}
					return;
				}
				if (!night || busy) return;
				// Within 2.5 units of the door he is taken inside at once instead of pathing any
				// closer.
				if (Vector3.Distance(npc.transform.position, Door) < 2.5f)
				{
					_homeForNight = true;
					npc.Movement.Warp(Inside);
					npc.Movement.Stop();
					SetVisible(npc, false);
					Mod.Log.Msg("Cap'n Cook turned in for the night in the RV.");
				}
				else if (now >= _nextHomeOrder)
				{
					// The walk order is re-issued at most every five seconds rather than every
					// check.
					_nextHomeOrder = now + 5f;
					npc.Movement.SetDestination(Door);
				}
			}
			catch (Exception e) { Mod.Log.Warning("Cap'n Cook night: " + e.Message); }
		}

		private static void SetVisible(Dealer npc, bool on)
		{
			// SetVisible is called only on a change.
			try { if (npc.isVisible != on) npc.SetVisible(on, true); } catch { }
		}

		// Apply his look unless he's already wearing the collar jacket.
		private static void ApplyLook(Dealer npc)
		{
			try
			{
				AvatarAppearance ap = npc.GetComponentInChildren<AvatarAppearance>();
				if (ap == null) return;
				var worn = ap._wornObjects?.ToArray();
				bool collar = worn != null && worn.Any(o => o != null && o.Id == "collarjacket");
				if (!collar) HeisenbergLook.ApplyJesse(ap);
			}
			catch (Exception e) { Mod.Log.Warning("Cap'n Cook look: " + e.Message); }
		}

		// ---- door & conversation ----------------------------------------

		internal static void TestKnock() => Knock();

		internal static Dealer TestNpc() => GameNpc();

		private static void Knock()
		{
			try
			{
				Dealer npc = GameNpc();
				// With the RV home on, a hired dealer's door belongs to the building, so knocking
				// does nothing.
				if (npc == null || npc.IsRecruited && ModConfig.CapnRvHome) return;
				PlayKnock();
				if (npc.IsRecruited)
				{
					Say(npc, "Cap'n Cook", Narration("He's out moving product. Nobody answers."));
					return;
				}
				float now = Time.unscaledTime;
				// The counter restarts after 90 s without a knock. Knocks at 0, 30 and 200 s count
				// 1, 2, 1.
				if (now - _lastKnock > 90f) _knocks = 0;
				_lastKnock = now;
				_knocks++;

				if (Current == Stage.Met)
				{
					ComeOut(npc);
					_cameOut = true;
					Say(npc, "Cap'n Cook", Conversation(true));
				}
				else if (_knocks == 1)
					Say(npc, "???", Narration("You hear rustling inside, like you caught someone off guard."));
				else if (_knocks == 2)
					Say(npc, "???", Narration("Yo! Go away, bitch."));
				else if (Heisenberg.EverHired)
					Say(npc, "Cap'n Cook", Conversation(false));
			}
			catch (Exception e) { Mod.Log.Warning("Cap'n Cook knock: " + e.Message); }
		}

		private static void Say(Dealer npc, string speaker, Conversation c)
		{
			try
			{
				// The shown name follows the speaker: "???" before he is met, "Cap'n Cook" after.
				CapnCookNpc.Instance.FirstName = speaker == "???" ? "???" : "Cap'n";
				CapnCookNpc.Instance.LastName = speaker == "???" ? "" : "Cook";
			}
			catch { }
			// Any running dialogue is ended first so the new one can start.
			if (npc.DialogueHandler.IsDialogueInProgress) npc.DialogueHandler.EndDialogue();
			npc.DialogueHandler.StartDialogue(c, _outside, c.DialogueNodeData[0].DialogueNodeLabel);
		}

		private static void PlayKnock()
		{
			try
			{
				// Names are tried in order and the first clip found is kept. The lookup runs again
				// on each knock while none is found.
				if (_knockClip == null)
					foreach (string name in new[] { "metal door knock", "door-knock-3", "Single knock on wood" })
					{
						_knockClip = Resources.FindObjectsOfTypeAll<AudioClip>().FirstOrDefault(c => c != null && c.name == name);
						if (_knockClip != null) break;
					}
				// The audio source lives on the knock box, so there is no sound without one.
				if (_knockClip == null || _knock == null) return;
				if (_knockAudio == null)
				{
					_knockAudio = _knock.AddComponent<AudioSource>();
					_knockAudio.spatialBlend = 1f;
					_knockAudio.minDistance = 2f;
					_knockAudio.maxDistance = 25f;
					_knockAudio.playOnAwake = false;
				}
				// The pitch varies by up to 5% either way so repeated knocks differ.
				_knockAudio.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
				_knockAudio.PlayOneShot(_knockClip, 1.0f);
			}
			catch (Exception e) { Mod.Log.Warning("Knock sound: " + e.Message); }
		}

		private static Conversation Narration(string text)
		{
			var b = new SecretStock.Builder();
			DialogueNodeData narr = b.Line("C_NARR", text);
			b.Reply(narr, "", null, "");
			return b.Done();
		}

		private static Conversation Conversation(bool again)
		{
			var b = new SecretStock.Builder();
			DialogueNodeData offer;
			if (again)
			{
				DialogueNodeData cashCheck = b.Line("C_AGAIN", "You again. Got my eight grand?");
				offer = b.Line("C_OFFER", "Eight grand up front. Then we're good.");
				b.Reply(cashCheck, "", offer, "");
			}
			else
			{
				DialogueNodeData who = b.Line("C_WHO", "Yo, who the hell are you? Quit it with the knocking.");
				// C_WHAT is the label WatchConversation and StepOutDuringTalk look for; renaming
				// it stops him stepping out mid-talk.
				DialogueNodeData what = b.Line("C_WHAT", "...He what?");
				DialogueNodeData right = b.Line("C_RIGHT", "Damn right I do.");
				DialogueNodeData pitch = b.Line("C_PITCH",
					"You want me moving product, I'll move product, bitch. Hand me a few stacks and I'll sell whatever the hell you've got. Weed, meth, coke... shit, probably something even crazier if you find it.");
				offer = b.Line("C_OFFER", "Eight grand up front. Then we're good.");
				b.Reply(who, "Heisenberg sent me.", what, "");
				b.Reply(what, "Said you know how to move product.", right, "");
				b.Reply(right, "", pitch, "");
				b.Reply(pitch, "", offer, "");
			}
			// The branch is chosen from the cash held when the conversation is built, not when the
			// reply is picked.
			if (Cash() >= Fee)
			{
				DialogueNodeData paid = b.Line("C_PAID", "Shit, alright. Now we're talking.");
				DialogueNodeData load = b.Line("C_LOAD", "Load me up with whatever you've got, bitch. I'll move it.");
				b.Reply(offer, $"Pay ${Fee:N0}", paid, "");
				b.Reply(paid, "", load, "");
				b.Reply(load, "", null, "");
			}
			else
			{
				DialogueNodeData broke = b.Line("C_BROKE", "Seriously? You came all the way out here without eight grand? Come back when you've got the cash.");
				b.Reply(offer, $"Pay ${Fee:N0}", broke, "");
				b.Reply(broke, "", null, "");
			}
			DialogueNodeData decline = b.Line("C_DECLINE", "Whatever, man. You know where I live.");
			b.Reply(offer, "Not right now.", decline, "");
			b.Reply(decline, "", null, "");
			return b.Done();
		}

		private static void ComeOut(Dealer npc)
		{
			_outside = true;
			// He goes back inside four seconds after coming out unless the talk keeps going.
			_backInsideAt = Time.unscaledTime + 4f;
			SetVisible(npc, true);
			ApplyLook(npc);
			Camera cam = Camera.main;
			// With no main camera the player is assumed to stand 2 units along world forward from
			// the door.
			Vector3 player = cam != null ? cam.transform.position : Door + Vector3.forward * 2f;
			Vector3 toPlayer = Vector3.ProjectOnPlane(Door - player, Vector3.up);
			// A player more than 1.6 units from the door gets him 1.2 units in front of them. At 5
			// units he stands 3.8 from the door; closer than that, he stands at the door.
			Vector3 facing = toPlayer.magnitude > 1.6f
				? player + toPlayer.normalized * 1.2f
				: Door;
			facing.y = Door.y;
			Quaternion look = Quaternion.LookRotation(
				Vector3.ProjectOnPlane(player - facing, Vector3.up).normalized + Vector3.forward * 0.0001f);
			npc.Movement.Warp(facing, look);
		}

		// Once the talk reaches "He what?" he steps out to face the player:
		// the stage becomes Met and the conversation is restarted from that
		// node, now outside.
		private static void StepOutDuringTalk(Dealer npc)
		{
			// This never lowers a Recruited stage.
			if (Current < Stage.Met) Current = Stage.Met;
			ComeOut(npc);
			_cameOut = true;
			try
			{
				Conversation again = Conversation(false);
				npc.DialogueHandler.EndDialogue();
				npc.DialogueHandler.StartDialogue(again, true, "C_WHAT");
			}
			catch (Exception e) { Mod.Log.Warning("Cap'n Cook stepping out: " + e.Message); }
		}

		// ---- story mirroring -------------------------------------------

		// Conversations are followed by reading the active node off the
		// dialogue handler: reaching "C_WHAT" brings him outside, reaching
		// "C_PAID" with enough cash takes the fee and recruits him.
		private static string _lastNode;
		private static bool _paidNow;

		private static void WatchConversation()
		{
			Dealer npc = GameNpc();
			if (npc == null || npc.DialogueHandler == null) return;
			if (!npc.DialogueHandler.IsDialogueInProgress)
			{
				// This is cleared between talks so the same node fires again next conversation.
				_lastNode = null;
				if (!_outside) _cameOut = false;
				return;
			}
			string node;
			try { node = DialogueHandler.ActiveDialogueNode?.DialogueNodeLabel; }
			catch { return; }
			// Each node is acted on once, when it is first reached.
			if (node == null || node == _lastNode) return;
			_lastNode = node;
			// Each new node pushes the return inside four seconds further out.
			_backInsideAt = Time.unscaledTime + 4f;   // reset each turn of a long talk

			try
			{
				// _cameOut stops a loop. The restart lands on C_WHAT again, and with the flag
				// already set it is not taken as a second step-out.
				if (node == "C_WHAT" && !_cameOut) StepOutDuringTalk(npc);
				else if (node == "C_PAID" && !npc.IsRecruited && Cash() >= Fee)
				{
					// Charged before recruiting; the stage is then set to Recruited right away.
					MoneyManager.Instance.ChangeCashBalance(-Fee, true, true);
					CapnCookNpc.Instance.Dealer.RecruitDealer();
					Current = Stage.Recruited;
					Mod.Log.Msg("Cap'n Cook recruited.");
				}
			}
			catch (Exception e) { Mod.Log.Warning("Cap'n Cook story: " + e.Message); }
		}

		private static float Cash()
		{
			// Reads 0 when the money manager is missing, which gives the can't-pay branch.
			try { return MoneyManager.Instance?.cashBalance ?? 0f; } catch { return 0f; }
		}

		public static bool Is(Dealer d) => d != null && d.ID == CapnCookNpc.NpcId;

		// On a deal: he holds a contract or is attending one.
		private static bool OnDeal(Dealer d)
		{
			try { return d.currentContract != null
				|| (d._attendDealBehaviour != null && d._attendDealBehaviour.Active); }
			catch { return false; }
		}

		// He takes twice the customers of a stock dealer.
		internal static int CustomerCap(Dealer d)
			=> Is(d) ? Dealer.MAX_CUSTOMERS * CustomerFactor : Dealer.MAX_CUSTOMERS;

		private static void FixApp(DealerManagementApp app)
		{
			try
			{
				Dealer d = app?.SelectedDealer;
				var entries = app?.CustomerEntries;
				if (d == null || entries == null || entries.Length == 0) return;
				int baseCap = Dealer.MAX_CUSTOMERS;
				int cap = CustomerCap(d);

				// Entries are cloned from the last stock one up to his cap and stored back in the
				// app, so later calls find them already there.
				if (entries.Length < cap)
				{
					var list = entries.ToList();
					var template = entries[entries.Length - 1];
					while (list.Count < cap)
					{
						var e = UnityEngine.Object.Instantiate(template.gameObject, template.parent);
						e.name = $"AssignedCustomerEntry (SM {list.Count})";
						e.SetActive(false);
						list.Add(e.GetComponent<RectTransform>());
					}
					entries = new Il2CppReferenceArray<RectTransform>(list.Count);
					for (int i = 0; i < list.Count; i++) entries[i] = list[i];
					app.CustomerEntries = entries;
				}

				var customers = d.AssignedCustomers;
				int count = customers?.Count ?? 0;
				// Only rows past the stock cap are filled here. For any other dealer those rows
				// are hidden.
				for (int i = baseCap; i < entries.Length; i++)
				{
					RectTransform entry = entries[i];
					if (!Is(d) || i >= count) { entry.gameObject.SetActive(false); continue; }
					Customer c = customers[i];
					entry.gameObject.SetActive(true);
					Text name = entry.Find("Name")?.GetComponent<Text>();
					if (name != null) name.text = c.NPC?.FullName ?? "";
					Image mug = entry.Find("Mugshot")?.GetComponent<Image>();
					if (mug != null && c.NPC?.MugshotSprite != null) mug.sprite = c.NPC.MugshotSprite;
					Transform qNew = entry.Find("Mugshot/ExpectedQuality");
					if (qNew != null)
					{
						// The quality badge colour is copied from the first stock row.
						Transform qRef = entries[0].Find("Mugshot/ExpectedQuality");
						if (qRef != null)
						{
							Image a = qNew.GetComponent<Image>(), b = qRef.GetComponent<Image>();
							if (a != null && b != null) a.color = b.color;
						}
					}
					Button remove = entry.Find("Remove")?.GetComponent<Button>();
					if (remove != null)
					{
						// The listeners cloned from the template are dropped so the button removes
						// this row's customer.
						remove.onClick.RemoveAllListeners();
						remove.onClick.AddListener((UnityAction)(Action)(() =>
						{
							try { app.RemoveCustomer(c); } catch (Exception e) { Mod.Log.Warning("Remove customer: " + e.Message); }
						}));
					}
				}
				if (Is(d))
				{
					if (app.CustomerTitleLabel != null) app.CustomerTitleLabel.text = $"Assigned Customers ({count}/{cap})";
					// The assign button is hidden once he is at his cap.
					if (app.AssignCustomerButton != null) app.AssignCustomerButton.gameObject.SetActive(count < cap);
				}
			}
			catch (Exception e) { Mod.Log.Warning("Cap'n Cook customers (app): " + e.Message); }
		}

		// ---- inventory: twenty slots ------------------------------------

		public static void DoubleInventory(NPCInventory inv)
		{
			try
			{
				if (inv == null || inv.WasCollected) return;
				Il2CppScheduleOne.NPCs.NPC npc = null;
				try { npc = inv._npc; } catch { }
				if (npc == null) { try { npc = inv.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>(); } catch { } }
				string id = null;
				try { id = npc != null ? npc.ID : null; } catch { }
				// Only his inventory is enlarged.
				if (id != CapnCookNpc.NpcId) return;
				Il2CppSystem.Collections.Generic.List<ItemSlot> slots = inv.ItemSlots;
				// This does nothing on an empty list or once 20 slots exist, so the every-second
				// call adds slots only once. For example, 10 slots become 20, logged as "10 ->
				// 20".
				if (slots == null || slots.Count == 0 || slots.Count >= 20) return;
				int before = slots.Count;
				// The inventory is cast to the slot-owner interface that SetSlotOwner takes.
				var owner = inv.Cast<IItemSlotOwner>();
				while (slots.Count < 20)
				{
					var slot = new ItemSlot();
					slot.SetSlotOwner(owner);
					if (!slots.Contains(slot)) slots.Add(slot);
				}
				Mod.Log.Msg($"Cap'n Cook: inventory {before} -> {slots.Count} slots.");
			}
			catch (Exception e) { Mod.Log.Warning("Cap'n Cook inventory: " + e.Message); }
		}

		// His trade screen lays the slots out in rows of ten and moves the
		// close button down by one row; the old layout is restored after.
		public const int TradeColumns = 10;

		private static (Constraint, int)? _savedGrid;
		private static Vector2? _savedClose;

		public static void TradeLayout(StorageMenu menu, string title)
		{
			try
			{
				var layout = menu?.SlotGridLayout;
				if (layout == null || title == null || !title.Contains("Cap'n Cook")) return;
				// The stock layout is saved only the first time, so a repeat call doesn't save his
				// layout as the one to restore.
				if (_savedGrid == null)
					_savedGrid = (layout.constraint, layout.constraintCount);
				layout.constraint = Constraint.FixedColumnCount;
				// Ten columns put his 20 slots in two rows.
				layout.constraintCount = TradeColumns;
				var ct = menu.CloseButtonContainer;
				if (ct != null && _savedClose == null)
				{
					_savedClose = ct.anchoredPosition;
					// The close button drops by one row: the cell height plus the spacing.
					ct.anchoredPosition -= new Vector2(0, layout.cellSize.y + layout.spacing.y);
				}
			}
			catch (Exception e) { Mod.Log.Warning("Cap'n Cook trade layout: " + e.Message); }
		}

		public static void RestoreTradeLayout(StorageMenu menu)
		{
			try
			{
				// With nothing saved, the menu is left as it is.
				if (_savedGrid == null) return;
				if (menu?.SlotGridLayout == null) return;
				menu.SlotGridLayout.constraint = _savedGrid.Value.Item1;
				menu.SlotGridLayout.constraintCount = _savedGrid.Value.Item2;
				_savedGrid = null;
				if (_savedClose != null && menu.CloseButtonContainer != null)
					menu.CloseButtonContainer.anchoredPosition = _savedClose.Value;
				_savedClose = null;
			}
			catch { }
		}

		// Dev menu support: set the stage directly.
		internal static void DebugSetStage(int s) => Current = (Stage)s;

		/// <summary>
		/// References are dropped without destroying objects. The saved stages, the knock clip and
		/// the check timer are kept. HasDoor is reset so BuildHome waits for a rebuilt ship.
		/// </summary>
		public static void Clear()
		{
			_home = null;
			_homeDoor = null;
			KrystalShip.HasDoor = false;
			_rv = null;
			_knock = null;
			_prompt = null;
			_outside = false;
			_knocks = 0;
			_lastNode = null;
			_backInsideAt = -1f;
			_cameOut = false;
			_knockAudio = null;
			_homeForNight = false;
		}

		private static float _backInsideAt = -1f;
		private static int _knocks;
		private static float _lastKnock;
		private static AudioSource _knockAudio;
		private static AudioClip _knockClip;
		private static bool _cameOut;

		// The dealer app's customer list, extended to his larger cap.
		[HarmonyPatch(typeof(DealerManagementApp), nameof(DealerManagementApp.SetDisplayedDealer))]
		internal static class CapAppShowPatch
		{
			private static void Postfix(DealerManagementApp __instance) => FixApp(__instance);
		}

		[HarmonyPatch(typeof(DealerManagementApp), nameof(DealerManagementApp.Refresh))]
		internal static class CapAppRefreshPatch
		{
			private static void Postfix(DealerManagementApp __instance) => FixApp(__instance);
		}
	}
}

using MelonLoader.Utils;
using UnityEngine;
using Il2CppInterop.Runtime;
using System.Text.Json.Nodes;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Avatar;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Economy;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace MixingStationMkIII
{
    // Walter's working clothes plus a real mugshot. The portrait is a RenderTexture shot
    // aimed at his head from in front, under its own point light. His renderers are moved
    // to layer 31 for the frame and restored after, and the camera sees that layer alone.
    // The shot is saved to disk and reused on later loads.
    internal static class HeisenbergLook
    {
        private const int LookVersion = 2;

        private static Action _restoreLayers;
        public static Sprite DefaultSilhouette;
        private static float _nextScan;

        public static readonly string[] VariantNames = new string[]
        {
            "A: hat, black collar jacket, khaki shirt, khaki jeans",
            "B: no hat, black collar jacket, khaki shirt",
            "C: hat, charcoal blazer, green-grey shirt",
            "D: hat, khaki shirt only, cargo pants, boots"
        };

        private static readonly Dictionary<string, Sprite> Portraits = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, float> PortraitDue = new Dictionary<string, float>();
        internal static bool PortraitAllLayers = false;

        private static Color C(string hex)
        {
            if (!ColorUtility.TryParseHtmlString("#" + hex, out Color color))
            {
                return Color.white;
            }
            return color;
        }

        private static JsonObject Col(Color c)
            => new JsonObject { ["r"] = c.r, ["g"] = c.g, ["b"] = c.b, ["a"] = 1d };

        private static JsonObject Obj(string id, Color c)
        {
            JsonObject obj = new JsonObject();
            obj["Id"] = id;
            obj["Colors"] = new JsonArray(new JsonObject { ["PropertyId"] = "MainColor", ["Value"] = Col(c) });
            return obj;
        }

        public static void Apply(AvatarAppearance appearance, int variant)
        {
            NakedAppearance current = appearance.AppliedNakedAppearance;
            JsonObject naked = JsonNode.Parse(current != null ? current.ToJson() : "{}").AsObject();
            naked["Height"] = 1.79;
            naked["Gender"] = 0d;
            naked["Weight"] = 0.22;
            Color skin = C("e3c4ac");
            Color brows = C("");
            Color hair = C("57504a");
            naked["SkinColor"] = Col(skin);
            foreach (string side in new[] { "LeftEyebrowSettings", "RightEyebrowSettings" })
            {
                naked[side] = new JsonObject { ["Scale"] = 1d, ["Thickness"] = 1.35, ["RestingHeight"] = -0.2, ["RestingAngle"] = 6d, ["Color"] = Col(brows) };
            }
            foreach (string side in new[] { "LeftEyelidSettings", "RightEyelidSettings" })
            {
                naked[side] = new JsonObject
                {
                    ["EyelidTint"] = Col(skin),
                    ["EyelidTintStrength"] = 1d,
                    ["RestingState"] = new JsonObject { ["TopLidOpenness"] = 0.32, ["BottomLidOpenness"] = 0.3 }
                };
            }
            naked["HairColor"] = Col(hair);
            naked["AvatarObjects"] = new JsonArray(Obj("neutralface", Color.black), Obj("balding", hair), Obj("goatee", C("4d4038")));
            NakedAppearance applied = Il2CppNewtonsoft.Json.JsonConvert.DeserializeObject(naked.ToJsonString(), Il2CppType.Of<NakedAppearance>()).Cast<NakedAppearance>();
            appearance.ApplyNakedAppearance(applied);

            Color khaki = C("b8a682");
            Color shirt = C("");
            Color black = C("");
            Color shoes = C("");
            JsonArray worn = new JsonArray();
            if (variant != 1)
            {
                worn.Add(Obj("porkpiehat", black));
            }
            worn.Add(Obj("rectangularframeglasses", C("")));
            switch (variant)
            {
                case 0:
                case 1:
                    worn.Add(Obj("buttonupshirt", shirt));
                    worn.Add(Obj("collarjacket", black));
                    worn.Add(Obj("jeans", khaki));
                    worn.Add(Obj("dressshoes", shoes));
                    break;
                case 2:
                    worn.Add(Obj("buttonupshirt", C("7c8574")));
                    worn.Add(Obj("blazer", C("")));
                    worn.Add(Obj("jeans", khaki));
                    worn.Add(Obj("dressshoes", C("")));
                    break;
                default:
                    worn.Add(Obj("buttonupshirt", khaki));
                    worn.Add(Obj("cargopants", C("")));
                    worn.Add(Obj("combatboots", C("")));
                    break;
            }
            Portrait(appearance, applied, Wear(appearance, worn));
        }

        private static Il2CppSystem.Collections.Generic.List<SerializedAvatarObject> Wear(AvatarAppearance appearance, JsonArray worn)
        {
            Il2CppSystem.Collections.Generic.List<SerializedAvatarObject> outfit = Il2CppNewtonsoft.Json.JsonConvert
                .DeserializeObject(worn.ToJsonString(), Il2CppType.Of<Il2CppSystem.Collections.Generic.List<SerializedAvatarObject>>())
                .Cast<Il2CppSystem.Collections.Generic.List<SerializedAvatarObject>>();
            appearance.ApplyOutfit(outfit);
            return outfit;
        }

        private static void Portrait(AvatarAppearance appearance, NakedAppearance naked, Il2CppSystem.Collections.Generic.List<SerializedAvatarObject> worn)
        {
            try
            {
                NPC npc = appearance.GetComponentInParent<NPC>();
                if (npc == null)
                {
                    return;
                }
                if (Portraits.TryGetValue(npc.ID, out Sprite cached) && cached != null)
                {
                    SetPortrait(npc, cached);
                    return;
                }
                Sprite loaded = LoadPortrait(npc.ID);
                if (loaded != null)
                {
                    Portraits[npc.ID] = loaded;
                    SetPortrait(npc, loaded);
                }
                else
                {
                    PortraitDue[npc.ID] = Time.unscaledTime + 2.5f;
                }
            }
            catch
            {
            }
        }

        private static Sprite Snapshot(NPC npc)
        {
            Transform head = null;
            foreach (Transform child in npc.GetComponentsInChildren<Transform>())
            {
                string name = child.name;
                if (name.EndsWith("Head", StringComparison.OrdinalIgnoreCase) && !name.Contains("Top"))
                {
                    head = child;
                    break;
                }
            }
            Vector3 target = head != null ? head.position + Vector3.up * 0.13f : npc.transform.position + Vector3.up * 1.72f;
            Vector3 forward = Vector3.ProjectOnPlane(npc.transform.forward, Vector3.up).normalized;
            SkinnedMeshRenderer skinned = npc.GetComponentInChildren<SkinnedMeshRenderer>();
            int layer = skinned != null ? skinned.gameObject.layer : npc.gameObject.layer;
            Mod.Log.Msg($"Portrait aim: head '{head?.name}' at {target}, npc at {npc.transform.position}, layer {layer} ({LayerMask.LayerToName(layer)}), renderers {npc.GetComponentsInChildren<Renderer>().Length}");

            GameObject cameraObject = new GameObject("SM Portrait Camera");
            RenderTexture renderTexture = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
            try
            {
                Camera camera = cameraObject.AddComponent<Camera>();
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                var renderers = npc.GetComponentsInChildren<Renderer>();
                int[] savedLayers = new int[renderers.Length];
                for (int i = 0; i < renderers.Length; i++)
                {
                    savedLayers[i] = renderers[i].gameObject.layer;
                    renderers[i].gameObject.layer = 31;
                }
                camera.cullingMask = PortraitAllLayers ? -1 : 1 << 31;
                _restoreLayers = () =>
                {
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        if (renderers[i] != null)
                        {
                            renderers[i].gameObject.layer = savedLayers[i];
                        }
                    }
                };
                camera.fieldOfView = 24f;
                camera.nearClipPlane = 0.05f;
                camera.targetTexture = renderTexture;
                cameraObject.transform.position = target + forward * 1.25f + Vector3.up * 0.02f;
                cameraObject.transform.LookAt(target + Vector3.down * 0.1f);

                GameObject lightObject = new GameObject("SM Portrait Light");
                Light light = lightObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 4f;
                light.intensity = 2.2f;
                light.color = new Color(1f, 0.97f, 0.92f);
                lightObject.transform.position = cameraObject.transform.position + Vector3.up * 0.4f + cameraObject.transform.right * 0.3f;
                camera.Render();
                UnityEngine.Object.Destroy(lightObject);

                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = renderTexture;
                Texture2D texture = new Texture2D(512, 512, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0f, 0f, 512f, 512f), 0, 0);
                texture.Apply();
                RenderTexture.active = previous;
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 512f, 512f), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = "SM Portrait " + npc.ID;
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return sprite;
            }
            finally
            {
                try
                {
                    _restoreLayers?.Invoke();
                }
                catch
                {
                }
                _restoreLayers = null;
                UnityEngine.Object.Destroy(cameraObject);
                renderTexture.Release();
                UnityEngine.Object.Destroy(renderTexture);
            }
        }

        private static string PortraitFile(string id)
            => Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleMaintenance", $"portrait_{id}_v{LookVersion}.png");

        private static void SavePortrait(string id, Sprite sprite)
        {
            try
            {
                string file = PortraitFile(id);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, ImageConversion.EncodeToPNG(sprite.texture).ToArray());
            }
            catch (Exception ex)
            {
                Mod.Log.Warning("Portrait save: " + ex.Message);
            }
        }

        private static Sprite LoadPortrait(string id)
        {
            try
            {
                string file = PortraitFile(id);
                if (!File.Exists(file))
                {
                    return null;
                }
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(file)))
                {
                    return null;
                }
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = "SM Portrait " + id;
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return sprite;
            }
            catch
            {
                return null;
            }
        }

        public static void EarlyPortrait(NPC npc)
        {
            if (npc == null || Portraits.ContainsKey(npc.ID))
            {
                return;
            }
            Sprite loaded = LoadPortrait(npc.ID);
            if (loaded != null)
            {
                Portraits[npc.ID] = loaded;
                SetPortrait(npc, loaded);
            }
        }

        public static void SetPortrait(NPC npc, Sprite sprite)
        {
            try
            {
                Sprite old = npc.MugshotSprite;
                if (old != null && old != sprite && !Portraits.Values.Contains(old) && npc.ID == CapnCookNpc.NpcId && DefaultSilhouette is null)
                {
                    DefaultSilhouette = old;
                }

                Il2CppScheduleOne.NPCs.Framework.NPCData data = npc.NPCData;
                if (data != null && data.Appearance != null && data.Appearance.Mugshot != sprite)
                {
                    Il2CppScheduleOne.NPCs.Framework.Appearance copy = data.Appearance.GetCopy();
                    copy.Mugshot = sprite;
                    data._appearance = new Il2CppScheduleOne.Core.ValueOrReference<Il2CppScheduleOne.NPCs.Framework.Appearance, Il2CppScheduleOne.NPCs.Framework.AppearancePreset>(copy);
                }

                EmployeeHome home = npc.TryCast<Employee>()?.GetHome();
                if (home != null && home.MugshotSprite != null)
                {
                    home.MugshotSprite.sprite = sprite;
                }

                MSGConversation conversation = npc.MSGConversation;
                if (conversation != null)
                {
                    try
                    {
                        MessageContactInfo sender = conversation._sender;
                        string npcId = null;
                        try
                        {
                            npcId = sender._npcId;
                        }
                        catch
                        {
                        }
                        conversation._sender = new MessageContactInfo(sender.Name, npcId ?? npc.ID, sprite, sender.CanConversationBeHidden, sender.DisplayRelationshipInfo);
                    }
                    catch
                    {
                    }
                    Swap(conversation.entry, old, sprite);
                    try
                    {
                        Swap(conversation.senderInterface?.GetComponent<RectTransform>(), old, sprite);
                    }
                    catch
                    {
                    }
                }

                Dealer dealer = npc.TryCast<Dealer>();
                if (dealer != null)
                {
                    Swap(dealer.DealerPoI?.IconContainer, old, sprite);
                    Swap(dealer.PotentialDealerPoI?.IconContainer, old, sprite);
                }

                foreach (NPCPoI poi in UnityEngine.Object.FindObjectsOfType<NPCPoI>(true))
                {
                    if (poi != null && poi.NPC == npc)
                    {
                        Swap(poi.IconContainer, old, sprite);
                    }
                }
            }
            catch
            {
            }
        }

        private static void Swap(Transform root, Sprite old, Sprite sprite)
        {
            if (root == null)
            {
                return;
            }
            foreach (UnityEngine.UI.Image image in root.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                if (image != null && image.sprite != sprite)
                {
                    if (image.gameObject.name == "Icon" || (old != null && image.sprite == old))
                    {
                        image.sprite = sprite;
                    }
                }
            }
        }

        public static void FixOtherPortraits()
        {
            if (Time.unscaledTime < _nextScan)
            {
                return;
            }
            _nextScan = Time.unscaledTime + 2f;
            try
            {
                Il2CppSystem.Collections.Generic.List<NPC> registry = NPCManager.NPCRegistry;
                for (int i = 0; registry != null && i < registry.Count; i++)
                {
                    NPC npc = registry[i];
                    if (npc == null)
                    {
                        continue;
                    }
                    string id;
                    try
                    {
                        id = npc.ID;
                    }
                    catch
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(id) || npc.MSGConversation == null)
                    {
                        continue;
                    }
                    Sprite mugshot = npc.MugshotSprite;
                    if (mugshot != null && mugshot != DefaultSilhouette)
                    {
                        continue;
                    }
                    if (Portraits.TryGetValue(id, out Sprite cached) && cached != null)
                    {
                        SetPortrait(npc, cached);
                    }
                    else
                    {
                        Sprite loaded = LoadPortrait(id);
                        if (loaded != null)
                        {
                            Portraits[id] = loaded;
                            SetPortrait(npc, loaded);
                        }
                        else
                        {
                            if (!PortraitDue.ContainsKey(id))
                            {
                                PortraitDue[id] = Time.unscaledTime;
                            }
                            KeepPortrait(npc);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public static void KeepPortrait(NPC npc)
        {
            try
            {
                Camera main = Camera.main;
                bool closeEnough = main != null
                    && Vector3.Distance(main.transform.position, npc.transform.position) < 12f
                    && npc.GetComponentsInChildren<Renderer>().Length > 5;
                if (npc != null && PortraitDue.TryGetValue(npc.ID, out float due) && Time.unscaledTime >= due && npc.isVisible && closeEnough)
                {
                    PortraitDue.Remove(npc.ID);
                    Sprite shot = Snapshot(npc);
                    if (shot != null)
                    {
                        Portraits[npc.ID] = shot;
                        SetPortrait(npc, shot);
                        SavePortrait(npc.ID, shot);
                        Mod.Log.Msg("Portrait taken for " + npc.FirstName + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                Mod.Log.Warning("Portrait: " + ex.Message);
            }

            Sprite portrait;
            if (npc != null && Portraits.TryGetValue(npc.ID, out portrait) && portrait != null && npc.MugshotSprite != portrait)
            {
                SetPortrait(npc, portrait);
                return;
            }
            if (npc != null && Portraits.TryGetValue(npc.ID, out portrait) && portrait != null)
            {
                EmployeeHome home = npc.TryCast<Employee>()?.GetHome();
                if (home?.MugshotSprite != null && home.MugshotSprite.sprite != portrait)
                {
                    home.MugshotSprite.sprite = portrait;
                }
            }
        }

        public static void ApplyJesse(AvatarAppearance appearance)
        {
            NakedAppearance current = appearance.AppliedNakedAppearance;
            JsonObject naked = JsonNode.Parse(current != null ? current.ToJson() : "{}").AsObject();
            naked["Height"] = 1.74;
            naked["Gender"] = 0d;
            naked["Weight"] = 0.08;
            Color skin = C("");
            Color brows = C("6b5641");
            Color hair = C("6b5034");
            naked["SkinColor"] = Col(skin);
            foreach (string side in new[] { "LeftEyebrowSettings", "RightEyebrowSettings" })
            {
                naked[side] = new JsonObject { ["Scale"] = 1d, ["Thickness"] = 1d, ["RestingHeight"] = 0.1, ["RestingAngle"] = -3d, ["Color"] = Col(brows) };
            }
            foreach (string side in new[] { "LeftEyelidSettings", "RightEyelidSettings" })
            {
                naked[side] = new JsonObject
                {
                    ["EyelidTint"] = Col(skin),
                    ["EyelidTintStrength"] = 1d,
                    ["RestingState"] = new JsonObject { ["TopLidOpenness"] = 0.4, ["BottomLidOpenness"] = 0.35 }
                };
            }
            naked["HairColor"] = Col(hair);
            naked["AvatarObjects"] = new JsonArray(Obj("neutralface", Color.black), Obj("spiky", hair), Obj("stubble", C("6b5641")), Obj("goatee", C("6b5641")));
            NakedAppearance applied = Il2CppNewtonsoft.Json.JsonConvert.DeserializeObject(naked.ToJsonString(), Il2CppType.Of<NakedAppearance>()).Cast<NakedAppearance>();
            appearance.ApplyNakedAppearance(applied);
            Portrait(appearance, applied, Wear(appearance, new JsonArray(Obj("tshirt", C("151517")), Obj("collarjacket", C("d9b52c")), Obj("jeans", C("2d3440")), Obj("sneakers", C("")))));
        }
    }
}

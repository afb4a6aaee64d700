// Stand-in for the game's Il2CppScheduleOne.Core.Avatar (only what the mod uses): the avatar's data, kept as plain
// JSON-shaped objects (the mod reads and writes them as JSON).
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Il2CppScheduleOne.Core.Avatar
{
    public enum EGender { Male, Female }

    // Body settings without clothes: Gender 0 is male, 1 female; AvatarObjects are face, hair and the like.
    public class NakedAppearance : Il2CppSystem.Object
    {
        public float Height = 1f;
        public float Gender;
        public float Weight;
        public Color SkinColor = Color.white;
        public Color HairColor = Color.black;
        public EyebrowSettings LeftEyebrowSettings = new EyebrowSettings(), RightEyebrowSettings = new EyebrowSettings();
        public EyelidSettings LeftEyelidSettings = new EyelidSettings(), RightEyelidSettings = new EyelidSettings();
        public Il2CppSystem.Collections.Generic.List<SerializedAvatarObject> AvatarObjects = new Il2CppSystem.Collections.Generic.List<SerializedAvatarObject>();

        public string ToJson() => JsonConvert.SerializeObject(this, AvatarJson.Settings);
    }

    public class EyebrowSettings : Il2CppSystem.Object
    {
        public float Scale = 1f, Thickness = 1f, RestingHeight, RestingAngle;
        public Color Color = Color.black;
    }

    public class EyelidSettings : Il2CppSystem.Object
    {
        public Color EyelidTint = Color.white;
        public float EyelidTintStrength;
        public EyelidRestingState RestingState = new EyelidRestingState();
    }

    public class EyelidRestingState : Il2CppSystem.Object
    {
        public float TopLidOpenness = 0.5f, BottomLidOpenness = 0.5f;
    }

    // One avatar object (a garment, a hairstyle...) by id, with its colours.
    public class SerializedAvatarObject : Il2CppSystem.Object
    {
        public string Id = "";
        public Il2CppSystem.Collections.Generic.List<SerializedColorProperty> Colors = new Il2CppSystem.Collections.Generic.List<SerializedColorProperty>();
    }

    public class SerializedColorProperty : Il2CppSystem.Object
    {
        public string PropertyId = "";
        public Color Value;
    }

    public class AvatarColorProperty : Il2CppSystem.Object
    {
        public string PropertyId = "";
        public Color Value;
        public SerializedColorProperty Serialize() => new SerializedColorProperty { PropertyId = PropertyId, Value = Value };
    }

    public class AvatarPropertyCollection : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<AvatarColorProperty> _colors = new Il2CppReferenceArray<AvatarColorProperty>(0);
    }

    // An avatar object the game knows, as listed by AvatarObjectLibrary.
    public class AvatarObject : Il2CppSystem.Object
    {
        public string Id = "";
        public string Name = "";
        public string PrimaryType = "";
        public AvatarPropertyCollection PropertyCollection = new AvatarPropertyCollection();
    }

    public static class AvatarObjectLibrary
    {
        public static readonly List<AvatarObject> Objects = new List<AvatarObject>();
        public static Il2CppSystem.Collections.Generic.List<AvatarObject> GetAllAvatarObjects() => new Il2CppSystem.Collections.Generic.List<AvatarObject>(Objects);
    }

    // JSON of the avatar data: its own fields only (not the interop object's Pointer), colours as r g b a.
    static class AvatarJson
    {
        sealed class Resolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization ms)
                => base.CreateProperties(type, ms).Where(p => !p.DeclaringType.IsAssignableFrom(typeof(Il2CppSystem.Object))).ToList();
        }

        sealed class ColorConverter : JsonConverter<Color>
        {
            public override void WriteJson(JsonWriter w, Color c, JsonSerializer s)
            {
                w.WriteStartObject();
                w.WritePropertyName("r"); w.WriteValue(c.r); w.WritePropertyName("g"); w.WriteValue(c.g);
                w.WritePropertyName("b"); w.WriteValue(c.b); w.WritePropertyName("a"); w.WriteValue(c.a);
                w.WriteEndObject();
            }

            public override Color ReadJson(JsonReader r, System.Type t, Color existing, bool has, JsonSerializer s)
            {
                var o = Newtonsoft.Json.Linq.JObject.Load(r);
                return new Color((float?)o["r"] ?? 0f, (float?)o["g"] ?? 0f, (float?)o["b"] ?? 0f, (float?)o["a"] ?? 1f);
            }
        }

        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new Resolver(), Converters = { new ColorConverter() } };
    }
}

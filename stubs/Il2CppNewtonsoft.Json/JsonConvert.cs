// Stand-in for the game's Json.NET interop assembly, Il2CppNewtonsoft.Json (only what the mod uses): hands on to the real Newtonsoft.Json package.
namespace Il2CppNewtonsoft.Json
{
    public static class JsonConvert
    {
        public static Il2CppSystem.Object DeserializeObject(string value, Il2CppSystem.Type type)
            => (Il2CppSystem.Object)Newtonsoft.Json.JsonConvert.DeserializeObject(value, type.ManagedType);
    }
}

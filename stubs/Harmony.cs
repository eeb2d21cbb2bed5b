// The one member that src/ calls and the real Lib.Harmony package lacks.
namespace HarmonyLib {
    public static class HarmonyExtensions {
        /// <summary>
        /// Removes every patch made under this instance's Id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}

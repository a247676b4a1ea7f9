/*
 * Forwards the game's piece events to Batcher through Harmony patches. Visual changes use
 * prefix/postfix pairs: the prefix stores Batcher's state for the object in __state, and the
 * postfix calls OnChanged only if that state differs afterward, so calls that change nothing
 * trigger no rebuild. OnBeforeFragments and OnAfterFragments bracket RPC_CreateFragments, and the
 * Destructible.CreateFragments prefix reads the force flag inside that bracket. ZNetScene.Shutdown
 * calls Batcher.Clear.
 */
using HarmonyLib;

namespace PieceBatcher
{
    // Хуки в игру: каждый сообщает батчеру, что игра сделала с деталью.
    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), "Awake")]
        private static void WearNTearAwake(WearNTear __instance)
        {
            Batcher.Register(__instance);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), "OnDestroy")]
        private static void WearNTearOnDestroy(WearNTear __instance)
        {
            Batcher.Unregister(__instance);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), nameof(WearNTear.SetHealthVisual))]
        private static void SetHealthVisualPrefix(WearNTear __instance, out int __state)
        {
            __state = Batcher.VariantState(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), nameof(WearNTear.SetHealthVisual))]
        private static void SetHealthVisualPostfix(WearNTear __instance, int __state)
        {
            if (Batcher.VariantState(__instance) != __state) Batcher.OnChanged(__instance);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Container), "UpdateUseVisual")]
        private static void UpdateUseVisualPrefix(Container __instance, out int __state)
        {
            __state = Batcher.ContainerState(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Container), "UpdateUseVisual")]
        private static void UpdateUseVisualPostfix(Container __instance, int __state)
        {
            // The change is reported for the WearNTear on the container's own GameObject.
            if (Batcher.ContainerState(__instance) != __state) Batcher.OnChanged(__instance.GetComponent<WearNTear>());
        }

        [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Highlight))]
        private static void Highlight(WearNTear __instance)
        {
            Batcher.SetHighlighted(__instance, true);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ResetHighlight))]
        private static void ResetHighlight(WearNTear __instance)
        {
            Batcher.SetHighlighted(__instance, false);
        }

        // флаг навсегда: материал детали уже свой
        [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), nameof(WearNTear.SetAshlandsMaterialValue))]
        private static void SetAshlandsMaterialValue(WearNTear __instance, float v)
        {
            // A value of 0 or less leaves the flag as it is; nothing here sets it back to false.
            if (v > 0f) Batcher.SetMaterialTouched(__instance, true);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), "RPC_CreateFragments")]
        private static void BeforeFragments(WearNTear __instance)
        {
            Batcher.OnBeforeFragments(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), "RPC_CreateFragments")]
        private static void AfterFragments()
        {
            Batcher.OnAfterFragments();
        }

        // склеенная деталь в кадре: её рендереры выключены, но осколки должны быть
        [HarmonyPrefix, HarmonyPatch(typeof(Destructible), nameof(Destructible.CreateFragments))]
        private static void CreateFragments(ref bool visibleOnly)
        {
            // visibleOnly is overridden only when ConsumeForceFragments returns true; otherwise
            // the caller's value stands.
            if (Batcher.ConsumeForceFragments()) visibleOnly = false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
        private static void Shutdown()
        {
            Batcher.Clear();
        }
    }
}

using System;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace GroupBoard
{
    internal static class Patches
    {
        private static readonly AccessTools.FieldRef<Sign, string> CurrentText =
            AccessTools.FieldRefAccess<Sign, string>("m_currentText");

        // Every sign registers the board's RPCs, since any sign may become a
        // board later.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sign), "Awake")]
        private static void AwakePostfix(Sign __instance)
        {
            // A failure is only logged, and the sign stays without the board's handlers.
            try { BoardOps.Register(__instance); }
            catch (Exception e)
            {
                BoardOps.LogProblem("A sign could not take board changes: " + e.Message);
            }
        }

        // A board piece's text is its stored text, or question marks for a
        // player who may not read it.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sign), nameof(Sign.GetText))]
        private static void GetTextPostfix(Sign __instance, ref string __result)
        {
            try
            {
                if (__instance.GetComponent<BoardPiece>() == null) return;
                // Readers get the stored field, not what the game's GetText returned.
                __result = BoardPiece.Viewable(__instance)
                    ? (CurrentText(__instance) ?? "") : "????????????";
            }
            catch { }
        }

        // Whenever the game updates the sign's text, the task list goes back on.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sign), "UpdateText")]
        private static void UpdateTextPostfix(Sign __instance)
        {
            try
            {
                BoardPiece piece = __instance.GetComponent<BoardPiece>();
                if (piece != null) piece.ApplyText();
            }
            catch (Exception e) { GroupBoardPlugin.Log?.LogDebug("Board text failed: " + e.Message); }
        }

        // Using a board opens the plugin's dialog instead of the game's text
        // input; hold and alt keep the game's behaviour.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Sign), nameof(Sign.Interact))]
        private static bool InteractPrefix(Sign __instance, bool hold, bool alt, ref bool __result)
        {
            try
            {
                // Returning true runs the game's own Interact.
                if (hold || alt) return true; // alt-click renames — leave alone
                if (!GroupBoardPlugin.IsBoard(__instance, out _)) return true;
                GroupBoardPlugin.Instance?.Open(__instance);
                __result = true;
                // The game's Interact is skipped, and the call reports that it was handled.
                return false;
            }
            catch (Exception e)
            {
                GroupBoardPlugin.Log?.LogDebug("Interact failed: " + e.Message);
                return true;
            }
        }

        // A board's hover text: its name, the board's own info, the open
        // hint, and a rename hint for players with access.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
        private static void HoverPostfix(Sign __instance, ref string __result)
        {
            try
            {
                if (!GroupBoardPlugin.IsBoard(__instance, out string title)) return;

                // Tags are stripped so the hover shows the bare name and none of the board's
                // markup.
                string t = Regex.Replace(__instance.GetText() ?? "", "<[^>]*>", "");
                string use = "\n[<color=yellow><b>$KEY_Use</b></color>] Open board";
                // The rename hint is shown only where a private area allows access at the sign's
                // position.
                if (PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
                    use += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                        + (GroupBoardPlugin.IsBoardPiece(__instance) ? "Rename board" : "Edit sign");

                string line = Localization.instance.Localize(use);
                __result = "\"" + t + "\"" + GroupBoardPlugin.HoverInfo(__instance, title) + line;
            }
            catch (Exception e)
            {
                GroupBoardPlugin.Log?.LogDebug("Hover failed: " + e.Message);
            }
        }

        // While the board dialog is open, text input counts as visible.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
        private static void TextInputVisible(ref bool __result)
        {
            // This only ever turns the result on; an input that is already visible is left as it
            // is.
            if (!__result && GroupBoardPlugin.WindowOpen) __result = true;
        }
    }
}

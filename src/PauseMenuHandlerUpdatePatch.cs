using HarmonyLib;

namespace PeakTwitchIntegration;

/// <summary>
/// PEAK remains the authority for pausing the real game and choosing RESUME, Lobby, or
/// Give-Up. Its PauseMenuHandler also binds B/circle to its own Back input. Our clone
/// remains active, so suppress only that update while this plugin's page is open; PEAK's
/// resume action still runs unchanged.
/// </summary>
[HarmonyPatch(typeof(PauseMenuHandler), "Update")]
internal static class PauseMenuHandlerUpdatePatch
{
  [HarmonyPrefix]
  private static bool Prefix()
  {
    // Returning false makes Harmony skip the original Update for that frame, so PEAK's Back
    // binding stays idle while our page is open.
    return !TwitchIntegrationMenuController.ShouldBlockPauseMenuUpdate;
  }
}

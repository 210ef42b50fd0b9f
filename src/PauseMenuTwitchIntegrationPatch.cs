/*
 * Clones an existing pause-menu button into a TWITCH INTEGRATION entry after
 * PauseMenuMainPage.Start, and attaches TwitchIntegrationMenuController to the page to drive it.
 * The clone sits right after its template, gets a fixed label and a cleared onClick, and is
 * spliced into explicit navigation between the template and its neighbour below.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PeakTwitchIntegration;

/// <summary>
/// Adds a separately owned in-game menu and follows PEAK's own pause-menu page lifecycle.
/// A cloned pause-button label is automatically localized by LocalizedText.Start and
/// LocalizedText.OnLanguageSwitch. Disable only the clone's copies; in-game menu labels,
/// colors and interaction states are not overwritten. The existing RESUME, Lobby and
/// Give-Up buttons keep PEAK's own handlers unchanged.
/// </summary>
[HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
internal static class PauseMenuTwitchIntegrationPatch
{
  private const string ButtonName = "PeakTwitchIntegration_PauseMenuButton";

  [HarmonyPostfix]
  private static void Postfix(PauseMenuMainPage __instance)
  {
    // The controller added later also serves as a marker, so a page that already has one gets no
    // second button.
    if (__instance == null || __instance.GetComponent<TwitchIntegrationMenuController>() != null)
    {
      return;
    }

    try
    {
      // The private settings-button field is read by reflection; when it is absent, null or not a
      // Button, the resume button is used instead.
      Button? template = AccessTools.Field(typeof(PauseMenuMainPage), "m_settingsButton")?.GetValue(__instance) as Button
          ?? __instance.resumeButton;
      if (template == null || template.transform.parent == null)
      {
        Plugin.Log.LogWarning("Could not add the Twitch Integration button because the pause menu had no usable button template.");
        return;
      }

      GameObject buttonObject = Object.Instantiate(template.gameObject, template.transform.parent, false);
      buttonObject.name = ButtonName;
      // The clone goes right after the template, clamped to the last index. For example, a
      // template at index 2 among six children after cloning puts the clone at index 3.
      buttonObject.transform.SetSiblingIndex(Mathf.Min(template.transform.GetSiblingIndex() + 1, buttonObject.transform.parent.childCount - 1));

      foreach (LocalizedText localizedText in buttonObject.GetComponentsInChildren<LocalizedText>(true))
      {
        // With localization off on the copy, the fixed label set below is not replaced with the
        // template's localized text.
        localizedText.enabled = false;
      }

      foreach (TMPro.TMP_Text label in buttonObject.GetComponentsInChildren<TMPro.TMP_Text>(true))
      {
        label.text = "TWITCH INTEGRATION";
      }

      Button button = buttonObject.GetComponent<Button>();
      button.onClick.RemoveAllListeners();
      button.interactable = true;
      ConfigureNavigation(template, button);

      __instance.gameObject.AddComponent<TwitchIntegrationMenuController>().Initialize(button, buttonObject);
      buttonObject.SetActive(true);
      Plugin.Log.LogInfo("Added the Twitch Integration button to the pause menu.");
    }
    catch (System.Exception ex)
    {
      Plugin.Log.LogError($"Could not add the PEAK Twitch Integration button to the pause menu: {ex}");
    }
  }

  private static void ConfigureNavigation(Button template, Button button)
  {
    Navigation navigation = template.navigation;
    if (navigation.mode != Navigation.Mode.Explicit)
    {
      button.navigation = navigation;
      return;
    }

    // Navigation is a struct, so every edited copy is assigned back; the clone keeps the
    // template's left and right targets.
    Selectable? templateNext = navigation.selectOnDown;
    Navigation buttonNavigation = navigation;
    buttonNavigation.selectOnUp = template;
    buttonNavigation.selectOnDown = templateNext;
    button.navigation = buttonNavigation;

    navigation.selectOnDown = button;
    template.navigation = navigation;
    if (templateNext != null)
    {
      Navigation nextNavigation = templateNext.navigation;
      if (nextNavigation.mode == Navigation.Mode.Explicit)
      {
        nextNavigation.selectOnUp = button;
        templateNext.navigation = nextNavigation;
      }
    }
  }
}

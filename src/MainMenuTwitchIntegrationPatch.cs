/*
 * Adds a top-right Twitch logo button to PEAK's main menu scene after MainMenu.Start runs, and
 * builds all of it at runtime. The postfix skips any scene that already has a root object with the
 * menu's name. AddMenu then creates an overlay canvas host and draws the logo into a texture with
 * the polygon and rectangle helpers. It wraps the texture in a sprite, stores both on the host's
 * TwitchLogoAssetOwner, and passes the button to TwitchIntegrationMenuController.Initialize.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PeakTwitchIntegration;

/// <summary>
/// PEAK does not expose a public main menu API, so add one self-contained native Unity
/// button each time the real menu scene has been built. The button drives a plugin-owned
/// UI element.
/// </summary>
[HarmonyPatch(typeof(MainMenu), "Start")]
internal static class MainMenuTwitchIntegrationPatch
{
  /// <summary>
  /// HasMenu matches scene root names against this value, so it must stay equal to the name AddMenu
  /// gives the host object.
  /// </summary>
  private const string RootName = "PeakTwitchIntegration_Menu";

  [HarmonyPostfix]
  private static void Postfix(MainMenu __instance)
  {
    if (__instance == null)
    {
      return;
    }

    Scene scene = __instance.gameObject.scene;
    // An existing root named RootName means the menu was already added, so a repeated Start does
    // not create a second button.
    if (!scene.IsValid() || HasMenu(scene))
    {
      return;
    }

    try
    {
      AddMenu(scene);
    }
    catch (Exception ex)
    {
      Plugin.Log.LogError($"Could not add the PEAK Twitch Integration menu: {ex}");
    }
  }

  private static bool HasMenu(Scene scene)
  {
    foreach (GameObject root in scene.GetRootGameObjects())
    {
      if (root.name == RootName)
      {
        return true;
      }
    }

    return false;
  }

  private static void AddMenu(Scene menuScene)
  {
    Texture2D logoTexture = CreateTwitchLogoTexture();
    Sprite logoSprite = Sprite.Create(
        logoTexture,
        new Rect(0f, 0f, logoTexture.width, logoTexture.height),
        new Vector2(0.5f, 0.5f),
        pixelsPerUnit: 100f);
    logoSprite.name = "PEAK Twitch logo";

    GameObject host = new(RootName, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(TwitchLogoAssetOwner), typeof(TwitchIntegrationMenuController));
    // Moving the host makes it a root object of the menu scene, which is where HasMenu looks for
    // it.
    SceneManager.MoveGameObjectToScene(host, menuScene);

    Canvas canvas = host.GetComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    canvas.sortingOrder = 100;

    CanvasScaler scaler = host.GetComponent<CanvasScaler>();
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    scaler.referenceResolution = new Vector2(1920f, 1080f);
    scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
    // A match value of 0.5 blends the width and height ratios against 1920 by 1080, so the button
    // keeps a similar size on other aspect ratios.
    scaler.matchWidthOrHeight = 0.5f;

    TwitchLogoAssetOwner assetOwner = host.GetComponent<TwitchLogoAssetOwner>();
    assetOwner.Texture = logoTexture;
    assetOwner.Sprite = logoSprite;

    GameObject buttonObject = new("OpenTwitchIntegration", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
    buttonObject.transform.SetParent(host.transform, false);

    RectTransform buttonTransform = buttonObject.GetComponent<RectTransform>();
    // Anchor and pivot both sit at the top-right corner, so an anchored position of -22, -22
    // insets the button 22 units from the right and top edges.
    buttonTransform.anchorMin = new Vector2(1f, 1f);
    buttonTransform.anchorMax = new Vector2(1f, 1f);
    buttonTransform.pivot = new Vector2(1f, 1f);
    buttonTransform.anchoredPosition = new Vector2(-22f, -22f);
    buttonTransform.sizeDelta = new Vector2(64f, 64f);

    Image image = buttonObject.GetComponent<Image>();
    image.sprite = logoSprite;
    image.preserveAspect = true;
    image.raycastTarget = true;

    Button button = buttonObject.GetComponent<Button>();
    button.targetGraphic = image;
    // ColorBlock is a struct, so the copy is edited and then assigned back; without that the
    // button keeps its old colours.
    ColorBlock colors = button.colors;
    colors.normalColor = new Color(1f, 1f, 1f, 0.82f);
    colors.highlightedColor = Color.white;
    colors.pressedColor = new Color(0.78f, 0.68f, 0.96f, 1f);
    colors.selectedColor = colors.highlightedColor;
    colors.fadeDuration = 0.08f;
    button.colors = colors;

    host.GetComponent<TwitchIntegrationMenuController>().Initialize(button, buttonObject);
    Plugin.Log.LogInfo("Added the compact Twitch logo button to the main menu.");
  }

  // Keep the logo asset self-contained. No external image file is required next to the plugin.
  private static Texture2D CreateTwitchLogoTexture()
  {
    const int textureSize = 256;
    Color32 clear = new(0, 0, 0, 0);
    Color32 twitchPurple = new(145, 70, 255, 255);
    Color32 white = new(255, 255, 255, 255);
    // Rows are stored from the bottom-left, as SetPixels32 expects, so a pixel's index is y * 256
    // + x; every pixel starts transparent.
    Color32[] pixels = new Color32[textureSize * textureSize];
    Array.Fill(pixels, clear);

    // A hand-authored, self-contained approximation of the Twitch glitch mark. It is
    // intentionally native pixel data rather than an external asset or Unity dependency.
    Vector2[] outerPolygon =
    {
      new Vector2(20f, 236f),
      new Vector2(228f, 236f),
      new Vector2(228f, 88f),
      new Vector2(180f, 40f),
      new Vector2(124f, 40f),
      new Vector2(88f, 4f),
      new Vector2(88f, 40f),
      new Vector2(20f, 40f),
    };
    Vector2[] innerPolygon =
    {
      new Vector2(48f, 208f),
      new Vector2(200f, 208f),
      new Vector2(200f, 104f),
      new Vector2(164f, 68f),
      new Vector2(112f, 68f),
      new Vector2(76f, 32f),
      new Vector2(76f, 68f),
      new Vector2(48f, 68f),
    };

    // Each fill overwrites earlier ones, so the white inner shape cuts into the purple one and the
    // two purple bars are drawn over the white.
    FillPolygon(pixels, textureSize, outerPolygon, twitchPurple);
    FillPolygon(pixels, textureSize, innerPolygon, white);
    FillRectangle(pixels, textureSize, 88, 112, 112, 176, twitchPurple);
    FillRectangle(pixels, textureSize, 144, 112, 168, 176, twitchPurple);

    Texture2D texture = new(textureSize, textureSize, TextureFormat.RGBA32, mipChain: false)
    {
      name = "PEAK Twitch logo",
    };
    texture.filterMode = FilterMode.Bilinear;
    texture.wrapMode = TextureWrapMode.Clamp;
    texture.SetPixels32(pixels);
    texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
    return texture;
  }

  private static void FillPolygon(Color32[] pixels, int textureSize, Vector2[] polygon, Color32 color)
  {
    for (int y = 0; y < textureSize; y++)
    {
      for (int x = 0; x < textureSize; x++)
      {
        if (ContainsPoint(polygon, x + 0.5f, y + 0.5f))
        {
          pixels[(y * textureSize) + x] = color;
        }
      }
    }
  }

  private static bool ContainsPoint(Vector2[] polygon, float x, float y)
  {
    bool contains = false;
    // Even-odd test: each edge, paired with the vertex before it (the last vertex when i is 0),
    // that a rightward ray from the point crosses flips the result.
    for (int i = 0, previous = polygon.Length - 1; i < polygon.Length; previous = i++)
    {
      Vector2 current = polygon[i];
      Vector2 before = polygon[previous];
      // The first test requires the edge's ends to lie on opposite sides of y, which also rules
      // out a zero divisor; the second counts the crossing when the point lies left of the edge's
      // x at that height.
      if ((current.y > y) != (before.y > y) &&
          x < ((before.x - current.x) * (y - current.y) / (before.y - current.y)) + current.x)
      {
        contains = !contains;
      }
    }

    return contains;
  }

  private static void FillRectangle(Color32[] pixels, int textureSize, int left, int bottom, int right, int top, Color32 color)
  {
    // Bounds are half-open: 88, 112, 112, 176 fills x 88 to 111 and y 112 to 175, a 24 by 64
    // block; nothing is clamped.
    for (int y = bottom; y < top; y++)
    {
      for (int x = left; x < right; x++)
      {
        pixels[(y * textureSize) + x] = color;
      }
    }
  }
}

/*
 * Ties a runtime texture and sprite to a GameObject so both are destroyed along with that object.
 */
using UnityEngine;

namespace PeakTwitchIntegration;

internal sealed class TwitchLogoAssetOwner : MonoBehaviour
{
    internal Texture2D Texture { get; set; }

    internal Sprite Sprite { get; set; }

    private void OnDestroy()
    {
        // Unity's overloaded null check skips assets never assigned or already destroyed
        // elsewhere.
        if (Sprite != null)
        {
            UnityEngine.Object.Destroy(Sprite);
        }

        if (Texture != null)
        {
            UnityEngine.Object.Destroy(Texture);
        }
    }
}

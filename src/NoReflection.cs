using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// Keeps an object out of the reflection map. While Pixelator is rendering the reflection map, the material's
    /// reflection offset is pushed far off screen; afterwards the original value, remembered on first use, is restored.
    /// </summary>
    public class NoReflection : MonoBehaviour
    {
        /// <summary>
        /// Large enough to move the reflection well outside any visible area.
        /// </summary>
        private const float OffScreen = 100000f;

        private Renderer cachedRenderer;
        private float normalValue;
        private bool hasNormalValue;

        private void OnWillRenderObject()
        {
            if (cachedRenderer ==null) cachedRenderer =GetComponent<Renderer>();
            Material material =cachedRenderer !=null ? cachedRenderer.sharedMaterial : null;
            // Materials without the reflection property are left untouched.
            if (material ==null || !material.HasProperty("_ReflectionYOffset")) return;

            if (Pixelator.IsRenderingReflectionMap)
            {
                // Captured only once, so the value written during a reflection pass is never
                // mistaken for the normal one.
                if (!hasNormalValue)
                {
                    normalValue =material.GetFloat("_ReflectionYOffset");
                    hasNormalValue =true;
                }
                // This writes the shared material, so every renderer using it is shifted during
                // the reflection pass.
                material.SetFloat("_ReflectionYOffset", OffScreen);
            }
            else if (hasNormalValue)
            {
                material.SetFloat("_ReflectionYOffset", normalValue);
            }
        }
    }
}

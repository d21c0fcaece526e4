/*
 * Records and restores which of a character's customization body parts are active, and reapplies
 * the main body mesh by name. Parts lays the renderers out in a fixed slot order. Capture turns
 * the active state of the slots into a 16-bit mask and Apply writes a mask back, so both depend on
 * that same slot order for a recorded mask to restore the same parts. The mesh helpers do the same
 * job for the main renderer's mesh, keyed by its name rather than by reference.
 */
using UnityEngine;

namespace PeakRecord
{
    // Small helpers for the character body visuals that customization toggles at runtime.
    public static class CharacterVisualState
    {
        /// <summary>
        /// Fifteen fixed renderer slots plus up to five hat slots.
        /// </summary>
        public const int PartCount = 20;

        /// <summary>
        /// Slots 0–14 are fixed renderers and slots 15–19 hold the first five hats. Any missing
        /// reference, or a null refs, leaves its slot null. Reordering slots changes the meaning of
        /// every bit in masks that were already recorded.
        /// </summary>
        private static GameObject[] Parts(CustomizationRefs refs)
        {
            var parts = new GameObject[PartCount];
            if (refs == null)
                return parts;
            parts[0] = refs.skirt != null ? refs.skirt.gameObject : null;
            parts[1] = refs.shorts != null ? refs.shorts.gameObject : null;
            parts[2] = refs.skirtShadow != null ? refs.skirtShadow.gameObject : null;
            parts[3] = refs.shortsShadow != null ? refs.shortsShadow.gameObject : null;
            parts[4] = refs.accessoryRenderer != null ? refs.accessoryRenderer.gameObject : null;
            parts[5] = refs.thirdEye != null ? refs.thirdEye.gameObject : null;
            parts[6] = refs.sashRenderer != null ? refs.sashRenderer.gameObject : null;
            parts[7] = refs.medalRenderer != null ? refs.medalRenderer.gameObject : null;
            parts[8] = refs.blindRenderer != null ? refs.blindRenderer.gameObject : null;
            parts[9] = refs.chickenRenderer != null ? refs.chickenRenderer.gameObject : null;
            parts[10] = refs.headShadow != null ? refs.headShadow.gameObject : null;
            parts[11] = refs.skeletonRenderer != null ? refs.skeletonRenderer.gameObject : null;
            parts[12] = refs.mouthRenderer != null ? refs.mouthRenderer.gameObject : null;
            parts[13] = refs.mainRenderer != null ? refs.mainRenderer.gameObject : null;
            parts[14] = refs.mainRendererShadow != null ? refs.mainRendererShadow.gameObject : null;
            if (refs.playerHats != null)
            {
                // The PartCount bound drops hats beyond the fifth instead of writing past the
                // array.
                for (var i = 0; i < refs.playerHats.Length && 15 + i < PartCount; i++)
                    parts[15 + i] = refs.playerHats[i] != null ? refs.playerHats[i].gameObject : null;
            }

            return parts;
        }

        /// <summary>
        /// Bit i is set when slot i exists and its own activeSelf flag is on, whatever its parents'
        /// state. Only slots 0–15 fit in the ushort, so the first hat is bit 15 and the later hats
        /// are neither captured nor applied. Example: with only the skirt (slot 0) and main
        /// renderer (slot 13) active, the mask is 0x2001.
        /// </summary>
        public static ushort Capture(CustomizationRefs refs)
        {
            ushort mask = 0;
            var parts = Parts(refs);
            for (var i = 0; i < parts.Length && i < 16; i++)
            {
                if (parts[i] != null && parts[i].activeSelf)
                    mask |= (ushort)(1 << i);
            }

            return mask;
        }

        public static void Apply(CustomizationRefs refs, ushort mask)
        {
            if (refs == null)
                return;
            var parts = Parts(refs);
            for (var i = 0; i < parts.Length && i < 16; i++)
            {
                if (parts[i] == null)
                    continue;
                var on = (mask & (1 << i)) != 0;
                // SetActive is called only when the state differs, avoiding needless enable or
                // disable callbacks; null slots were skipped above.
                if (parts[i].activeSelf != on)
                    parts[i].SetActive(on);
            }
        }

        // Current head mesh name (options assign a per-style mesh instance, not the catalog original).
        public static string CaptureMeshName(CustomizationRefs refs)
        {
            try
            {
                // Returns "" when refs, the main renderer or its mesh is missing, or when reading
                // them throws.
                if (refs != null && refs.mainRenderer != null && refs.mainRenderer.sharedMesh != null)
                    return refs.mainRenderer.sharedMesh.name;
            }
            catch { }

            return "";
        }

        // Re-apply a recorded eye/mouth mesh by mesh name (the catalog option targets the local
        // player, so it cannot be reused for another character).
        public static bool ApplyMeshByName(CustomizationRefs refs, string meshName)
        {
            // Scans the Customization singleton's fits for the first option whose mesh name
            // matches. It assigns that mesh to both the main and shadow renderers so the two stay
            // in step, then returns true. It returns false for an empty name, a missing catalog,
            // no match or any exception. An empty name from CaptureMeshName therefore changes
            // nothing.
            if (string.IsNullOrEmpty(meshName))
                return false;
            try
            {
                var cust = Zorro.Core.Singleton<Customization>.Instance;
                if (cust == null || cust.fits == null)
                    return false;
                for (var i = 0; i < cust.fits.Length; i++)
                {
                    var option = cust.fits[i];
                    if (option == null || option.fitMesh == null || option.fitMesh.name != meshName)
                        continue;
                    if (refs.mainRenderer != null)
                        refs.mainRenderer.sharedMesh = option.fitMesh;
                    if (refs.mainRendererShadow != null)
                        refs.mainRendererShadow.sharedMesh = option.fitMesh;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}

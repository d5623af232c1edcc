/*
 * Gives each target renderer one material picked at random from a list, with picks that repeat
 * from run to run. ApplyRandomMaterial runs on Awake when enabled, or from the context menu.
 * GetTargetRenderers picks the renderers and GetStableSeed picks the seed when none is set.
 */
using UnityEngine;

namespace PainterlyMaterialLab
{
    [DisallowMultipleComponent]
    public sealed class PainterlyMaterialRandomizer : MonoBehaviour
    {
        [SerializeField]
        private Renderer[] targetRenderers;

        [SerializeField]
        private Material[] materials;

        [SerializeField]
        private bool randomizeOnAwake = false;

        [SerializeField]
        private int seed = 0;

        [SerializeField]
        private bool useSharedMaterial = true;

        private void Awake()
        {
            if (randomizeOnAwake)
            {
                ApplyRandomMaterial();
            }
        }

        [ContextMenu("Apply Random Painterly Material")]
        public void ApplyRandomMaterial()
        {
            if (materials == null || materials.Length == 0)
            {
                return;
            }

            Renderer[] renderers = GetTargetRenderers();

            if (renderers.Length == 0)
            {
                return;
            }

            // A seed of 0 means none was set, so the seed is built from the object's name and
            // position; the same object at the same place gets the same picks each time.
            System.Random random = seed == 0
                ? new System.Random(GetStableSeed())
                : new System.Random(seed);

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                // The upper bound of Next is exclusive, so the index is always in range. Each
                // non-null renderer uses one draw, so reordering renderers changes which material
                // each one gets. A null entry leaves that renderer's material as it was.
                Material selected = materials[random.Next(0, materials.Length)];

                if (selected == null)
                {
                    continue;
                }

                if (useSharedMaterial)
                {
                    renderer.sharedMaterial = selected;
                }
                else
                {
                    renderer.material = selected;
                }
            }
        }

        private int GetStableSeed()
        {
            Vector3 position = transform.position;
            // Unchecked lets the multiplies wrap on overflow instead of throwing in a checked
            // build.
            unchecked
            {
                int hash = gameObject.name.GetHashCode();
                hash = (hash * 397) ^ position.x.GetHashCode();
                hash = (hash * 397) ^ position.y.GetHashCode();
                hash = (hash * 397) ^ position.z.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// Tries the assigned list first, then this object's own renderer, then the renderers on
        /// its children.
        /// </summary>
        private Renderer[] GetTargetRenderers()
        {
            if (targetRenderers != null && targetRenderers.Length > 0)
            {
                return targetRenderers;
            }

            Renderer own = GetComponent<Renderer>();
            if (own != null)
            {
                return new Renderer[] { own };
            }

            return GetComponentsInChildren<Renderer>();
        }
    }
}

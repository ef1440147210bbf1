using UnityEngine;
using UniversalCartHitch.Hitching;

namespace UniversalCartHitch.Visuals
{
    /// <summary>
    /// One hitch bar's visuals: two hook plates on the carts and the bar between them.
    /// Follows its two vehicles every rendering frame.
    /// </summary>
    internal sealed class HitchVisual : MonoBehaviour
    {
        private HitchLink _link;
        private HitchRig _rig;
        private HookMount _mountA;
        private HookMount _mountB;

        /// <summary>One end of the bar.</summary>
        internal Vector3 BarStart => _rig != null ? _rig.BarStart : Vector3.zero;

        /// <summary>The other end of the bar.</summary>
        internal Vector3 BarEnd => _rig != null ? _rig.BarEnd : Vector3.zero;

        internal static HitchVisual Create(HitchLink link, IHitchVisualProvider provider)
        {
            var rig = HitchRig.Create("UniversalCartHitch Hitch Visual", provider, link.A, link.B);
            var visual = rig.Root.AddComponent<HitchVisual>();

            visual._link = link;
            visual._rig = rig;
            visual._mountA = HookMountFinder.Find(link.A, link.EndA);
            visual._mountB = HookMountFinder.Find(link.B, link.EndB);

            // Places the rig right away. If a vehicle is already gone, this removes the visual,
            // and the returned component is already on its way out.
            visual.Refresh();
            return visual;
        }

        internal void Remove()
        {
            // Cleared and deactivated before Destroy, which takes effect only at the end of the
            // frame. A Refresh in between then fails the null check and skips Remove, and
            // deactivating also unhooks onBeforeRender through OnDisable.
            _link = null;
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        // ---- per-frame ---------------------------------------------------------

        private void OnEnable()
        {
            // Refreshing again just before rendering catches vehicle movement made after
            // LateUpdate.
            Application.onBeforeRender += Refresh;
        }

        private void OnDisable()
        {
            // Must mirror OnEnable, or the static event keeps calling a destroyed component.
            Application.onBeforeRender -= Refresh;
        }

        private void LateUpdate()
        {
            Refresh();
        }

        private void Refresh()
        {
            var link = _link;
            if (link == null || _rig == null || !link.A.IsAlive || !link.B.IsAlive || !_rig.Place(_mountA, link.EndA, _mountB, link.EndB))
            {
                // A hitched object is gone or the rig could not be placed:
                // drop the visual.
                if (this != null && gameObject.activeSelf)
                {
                    Remove();
                }
            }
        }
    }
}

using UnityEngine;

namespace UniversalCartHitch.Visuals
{
    /// <summary>
    /// A flat see-through ring that floats above the selected cart and spins
    /// about the vertical axis. Follows its carrier in a LateUpdate.
    /// </summary>
    internal sealed class SelectionMarker : MonoBehaviour
    {
        private Transform _space;
        private Vector3 _local;
        private float _angle;

        internal void Follow(Transform space, Vector3 local, float scale)
        {
            _space = space;
            _local = local;
            // The marker has no parent, so this is also its world scale.
            transform.localScale = Vector3.one * scale;
            gameObject.SetActive(true);
            Place();
        }

        internal void Hide()
        {
            _space = null;
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        private void LateUpdate()
        {
            // 40 degrees per second; Repeat keeps the angle within [0, 360).
            _angle = Mathf.Repeat(_angle + 40f * Time.deltaTime, 360f);
            Place();
        }

        private void Place()
        {
            // The carrier was destroyed (Unity null) or Hide ran: the marker hides itself.
            if (_space == null)
            {
                if (gameObject.activeSelf)
                {
                    gameObject.SetActive(false);
                }
                return;
            }
            // The mesh's axis runs along its local Z.
            transform.SetPositionAndRotation(
                _space.TransformPoint(_local),
                Quaternion.Euler(90f, _angle, 0f));
        }
    }
}

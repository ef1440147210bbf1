using UnityEngine;

namespace UniversalCartHitch.Detection
{
    /// <summary>
    /// One hitch-able object discovered in the level: a cart or a vehicle, in a
    /// form the rest of the mod can use without caring which game type it was.
    /// </summary>
    internal sealed class HitchableObject
    {
        internal HitchableObject(
            HitchableKind kind,
            Component source,
            Rigidbody rigidbody,
            PhysGrabObject physGrabObject,
            ItemEquippable equippable,
            string itemName)
        {
            this.Kind = kind;
            Source = source;
            // When the source is neither a cart nor a vehicle, both Cart and Vehicle are null.
            Cart = source as PhysGrabCart;
            Vehicle = source as ItemVehicle;
            // The name is captured once, so a later rename of the GameObject is not reflected
            // here.
            ObjectName = source.gameObject.name;
            Rigidbody = rigidbody;
            PhysGrabObject = physGrabObject;
            Equippable = equippable;
            ItemName = itemName;
        }

        /// <summary>What kind of cart or vehicle this is.</summary>
        internal HitchableKind Kind { get; }

        /// <summary>The component the game actually sees (cart or vehicle).</summary>
        internal Component Source { get; }

        /// <summary>Set for carts.</summary>
        internal PhysGrabCart Cart { get; }

        /// <summary>Set for vehicles.</summary>
        internal ItemVehicle Vehicle { get; }

        /// <summary>The object's rigidbody.</summary>
        internal Rigidbody Rigidbody { get; }

        /// <summary>The object's grabbable component.</summary>
        internal PhysGrabObject PhysGrabObject { get; }

        /// <summary>
        /// The object's equippable component, if it has one. It holds the
        /// equip state that <see cref="IsStowed"/> reads.
        /// </summary>
        internal ItemEquippable Equippable { get; }

        /// <summary>
        /// True while the object is equipped, being equipped or unequipped, or
        /// in any state other than idle; false when it has no equippable part.
        /// </summary>
        internal bool IsStowed
        {
            get
            {
                var item = Equippable;
                return item != null
                       && (item.isEquipped || item.isEquipping || item.isUnequipping
                           || item.currentState != ItemState.Idle);
            }
        }

        /// <summary>Item name when known (for example Semiscooter variants).</summary>
        internal string ItemName { get; }

        /// <summary>GameObject name for traceability.</summary>
        internal string ObjectName { get; }

        /// <summary>Photon view ID of the object's own PhysGrabObject.</summary>
        internal int ViewId =>
            PhysGrabObject != null && PhysGrabObject.photonView != null
                ? PhysGrabObject.photonView.ViewID
                : 0;

        internal bool IsCart => Cart != null;
        internal bool IsVehicle => Vehicle != null;

        /// <summary>True until the underlying component has been destroyed.</summary>
        internal bool IsAlive => Source != null;

        /// <summary>
        /// Check IsAlive first: reading the transform of a destroyed source throws.
        /// </summary>
        internal Transform Transform => Source.transform;
    }
}

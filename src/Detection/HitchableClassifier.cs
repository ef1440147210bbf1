namespace UniversalCartHitch.Detection
{
    /// <summary>
    /// Stateless mapping from "what did the game hand us" to a
    /// <see cref="HitchableKind"/>.
    ///
    /// Carts are classified by the game's own small-cart flag. Vehicles are
    /// classified by name. The item name ("Semiscooter Small Hauler",
    /// "Semiscooter Scout") is checked first. If it names neither Hauler nor
    /// Scout, the object name is used instead. A Semiscooter object whose
    /// name has "Small" in it counts as the Scout, and any other Semiscooter
    /// counts as the Hauler.
    /// </summary>
    internal static class HitchableClassifier
    {
        /// <summary>Classifies a cart by the flag the game already uses.</summary>
        internal static HitchableKind Classify(PhysGrabCart cart)
        {
            // Only the game's own flag decides the cart kind; names are not looked at.
            return cart.isSmallCart ? HitchableKind.PocketCart : HitchableKind.LargeCart;
        }

        /// <summary>
        /// Classifies a vehicle from the two names the game gives it. The item
        /// name wins; the object name is the fallback.
        /// </summary>
        internal static HitchableKind Classify(string itemName, string objectName)
        {
            // Item name matches win over object-name matches. "Hauler" is tested before "Scout",
            // so a name with both counts as the Hauler. Matching ignores case.
            if (Contains(itemName, "Hauler")) return HitchableKind.Hauler;
            if (Contains(itemName, "Scout")) return HitchableKind.Scout;
            if (Contains(objectName, "Hauler")) return HitchableKind.Hauler;
            if (Contains(objectName, "Scout")) return HitchableKind.Scout;
            if (Contains(objectName, "Semiscooter"))
                return Contains(objectName, "Small") ? HitchableKind.Scout : HitchableKind.Hauler;
            // Names that match nothing, including empty ones, end up here.
            return HitchableKind.UnknownVehicle;
        }

        /// <summary>
        /// The text must not be null. GetItemName never returns null.
        /// </summary>
        private static bool Contains(string text, string value)
            => text.IndexOf(value, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

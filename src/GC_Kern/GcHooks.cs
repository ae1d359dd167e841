namespace GC.Shared
{
    /// <summary>Zustand, den mehrere Mods teilen.</summary>
    public static class GcHooks
    {
        /// <summary>Tiefe des Craft-Zusammenhangs: solange größer 0, zahlen rot gesperrte Items nicht (ItemLock).</summary>
        public static int RedCraft;

        public static void Leave(ref int depth) => depth = System.Math.Max(0, depth - 1);

        /// <summary>Wie viele Items dieses Namens im Craft-Zusammenhang zählen.</summary>
        public static int CountUsable(Inventory inventory, string name)
        {
            RedCraft++;
            try { return inventory.CountItems(name); }
            finally { Leave(ref RedCraft); }
        }
    }
}

namespace ElementalWeave
{
    /// <summary>How the Elemental Bolt picks its element (WeaveConfig.Bolt.ElementMode).</summary>
    public enum BoltElementMode
    {
        Cycle,
        DominantOrb
    }
}

namespace ElementalWeave.Core
{
    /// <summary>An orb's element. Packed two bits an orb, so the values stay within 0 to 3.</summary>
    public enum Element
    {
        None = 0,
        Ice = 1,
        Lightning = 2,
        Fire = 3
    }
}

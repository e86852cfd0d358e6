namespace ElementalWeave.Core
{
    /// <summary>The woven spells, numbered as in the config's spell sections; sent as a byte.</summary>
    public enum SpellId : byte
    {
        None = 0,
        Icicle = 1,
        Vanish = 2,
        IceWall = 3,
        Vortex = 4,
        Tornado = 5,
        Mark = 6,
        FireImps = 7,
        Meteor = 8,
        SunBeam = 9,
        Wave = 10
    }
}

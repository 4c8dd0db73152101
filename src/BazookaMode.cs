namespace Peak.Bazooka;

/// <summary>
/// What a blast does to scouts: Standard injures and ragdolls them, RocketJump never hurts scouts
/// and turns the shooter's own blast into a rocket jump. The names are the config file's texts.
/// </summary>
public enum BazookaMode
{
    Standard,
    RocketJump
}

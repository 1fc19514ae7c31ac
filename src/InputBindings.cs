/*
 * Lists the nine player actions that can each be bound to input.
 */
namespace ZalveZo
{
    public enum BindAction
    {
        Thrust,
        Brake,
        SteerLeft,
        SteerRight,
        AirbrakeLeft,
        AirbrakeRight,
        Boost,
        Respawn,
        Camera,
    }
}

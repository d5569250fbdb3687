/*
 * Declares four byte-sized goal categories, numbered explicitly from 0 to 3.
 */
namespace BeetleballGoalSpeedometer
{
    internal enum GoalCategory : byte
    {
        Lobby = 0,
        InGame = 1,
        InGameVsYou = 2,
        Teammates = 3,
    }
}

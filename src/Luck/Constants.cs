/*
 * Game type identifiers numbered from 1: Vortex is 1, through DoublePlay at 4.
 */
namespace Luck
{
    public class Constants
    {
        public enum GameTypes
        {
            Vortex = 1,
            Equilebrium,
            TimeMachine,
            DoublePlay
        };
    }
}

/*
 * Four direction values, numbered 0 to 3 in declaration order.
 */
namespace Norrinix.Constants
{
  internal enum Direction
  {
    DirectionN = 0,
    DirectionA = 1,
    DirectionB = 2,
    DirectionX = 3
  }
}

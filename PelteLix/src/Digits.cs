/*
 * Names the decimal digits zero to nine by value, with None as 10.
 */
namespace PelteLix
{
     public enum Digits
    {
        Zero = 0,
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Five = 5,
        Six = 6,
        Seven = 7,
        Eighth = 8,
        Nine = 9,
        None = 10
    }
}

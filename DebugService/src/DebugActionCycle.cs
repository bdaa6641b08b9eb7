/*
 * Declares an enum with two values, BEFORE and AFTER.
 */
namespace DebugService
{
    public enum DebugActionCycle
    {
        BEFORE,
        AFTER,


    }
}

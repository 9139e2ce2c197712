/*
 * Converts a native timestamp pointer to whole seconds through the wrapper.
 */
namespace Platinum
{
    public static unsafe class Nptimestamp
    {
        public static long Seconds(NPT_TimeStamp* from)
        {
            return PlatinumWrapper.NPT_TimeStamp__ToSeconds(from);
        }
    }
}

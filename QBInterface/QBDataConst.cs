/*
 * Holds two public static int limits, writable by any code.
 */
namespace QBInterface
{
    class QBDataConst
    {
        public static int MaxItemNameLen = 25;
        public static int NFMaxItemNameLen = 30;
    }
}

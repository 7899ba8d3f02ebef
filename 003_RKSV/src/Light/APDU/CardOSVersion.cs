/*
 * Card OS versions; Unknown is zero, the value of an unset field.
 */
namespace RKSV.Light.APDU
{
    public enum CardOSVersion
    {
        Unknown = 0,
        GT_OS_5_3 = 1,

        GT_OS_5_0 = 2,

        AT_OS_4_0 = 3,

        AT_OS_5_3 = 4
    }

}

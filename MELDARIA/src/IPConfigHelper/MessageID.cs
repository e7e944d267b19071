/*
 * Keys of IPConfig's timers in its TimerHelper.
 */
namespace MELDARIA.IPConfigHelper
{
    public enum MessageID
    {
        ID_FIRST = 1,
    }
}

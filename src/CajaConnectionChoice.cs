/*
 * Four named choices; an unset value defaults to Cancel, the first member.
 */
namespace WPFPasterEditor
{
    public enum CajaConnectionChoice
    {
        Cancel,
        Retry,
        Host,
        Manual
    }
}

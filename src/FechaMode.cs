/*
 * Four FechaMode options; an unset value defaults to DateRange, the first member.
 */
namespace WPFPasterEditor
{
    public enum FechaMode
    {
        DateRange,
        UntilStockOut,
        TodayOnly,
        CustomText
    }
}

/*
 * Declares an empty internal class DatabaseUpdater with no fields or methods.
 */
namespace WPFPasterEditor.Code
{
    internal class DatabaseUpdater
    {
    }
}

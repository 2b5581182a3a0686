/*
 * Names the four visual styles a notification can take.
 */
namespace JBlazor
{
    public enum NotificationStyle
    {
        Success, Info, Warning, Error
    }
}

/*
 * Shared error text, worded exactly like DesktopStrings.error_something_wrong.
 */
namespace Lorvevo.Core.Resources
{
    public static class CommonStrings
    {
        public static string toast_error_something_wrong => "Something went wrong. Please try again later.";
    }
}

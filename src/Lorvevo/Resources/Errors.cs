namespace Lorvevo.Core.Resources
{
    /// <summary>
    /// Error texts, named after the server's error codes.
    /// </summary>
    public static class Errors
    {
        public static string error_82 => "Please enter a valid e-mail address.";
    }
}

namespace Lorvevo.Core.Resources
{
    /// <summary>
    /// Web pages opened in the browser, all on the Lorvevo service address (Utils.GetServerUrl).
    /// </summary>
    public static class Links
    {
        public static string terms => Utils.GetServerUrl(Utils.Settings) + "terms";

        public static string privacy => Utils.GetServerUrl(Utils.Settings) + "privacy";

        public static string contact_us => Utils.GetServerUrl(Utils.Settings) + "contact";

        public static string forgot_pass => Utils.GetServerUrl(Utils.Settings) + "account/forgot-password";
    }
}

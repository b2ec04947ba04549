namespace Lorvevo.Models.Rest
{
    /// <summary>
    /// Sharing rules of an album as the server sends them; the program only passes them along.
    /// </summary>
    public class AccessRules
    {
    }
}

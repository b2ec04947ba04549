namespace Lorvevo.Models.Rest
{
    public class AccessRules
    {
    }
}

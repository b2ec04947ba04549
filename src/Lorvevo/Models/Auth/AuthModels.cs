namespace Lorvevo.Models.Auth
{
    /// <summary>
    /// Body of the 201 answer to a registration.
    /// </summary>
    public class RegisterResponse
    {
        public string SpaceName { get; set; }

        /// <summary>Address of the new space's web gallery.</summary>
        public string PrivateURL { get; set; }
    }

    /// <summary>
    /// Body of the answer to a login.
    /// </summary>
    public class LoginResponse
    {
        public string SessionId { get; set; }

        public string SpaceName { get; set; }
    }
}

// Stand-in for CN.AspNetCore.Utility.Jwt of the maker's utility library: the token types that JWTService uses.
using System;

namespace CN.AspNetCore.Utility.Jwt
{
    public class Token
    {
        public string TokenContent { get; set; }
        public DateTime Expires { get; set; }
    }

    public class Tokens
    {
        public Token AccessToken { get; set; }
        public Token RefreshToken { get; set; }
        public string UserInfo { get; set; }
    }

    public enum TokenType
    {
        AccessToken,
        RefreshToken
    }

    public class JWTTokenOptions
    {
        public string Issuer { get; set; }
        public string AccessTokenAudience { get; set; }
        public string RefreshTokenAudience { get; set; }
        public int AccessTokenExpiresMinutes { get; set; }
        public int RefreshTokenExpiresMinutes { get; set; }
        public string SecurityKey { get; set; }
    }
}

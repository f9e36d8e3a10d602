/*
 * Names the sign-in routes passed to provider login, Default first.
 */
namespace Obderel.Api
{
    public enum LoginMethod
    {
        Default,
        Discord,
        Twitter,
        Google
    }
}

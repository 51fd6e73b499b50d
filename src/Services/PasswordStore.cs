/*
 * Encrypts and decrypts strings with Windows DPAPI for the current user account, stored as Base64.
 * An empty string passes through unchanged in both directions.
 */
using System.Security.Cryptography;
using System.Text;
namespace Zallalia.JinglePlayer.Services;
public static class PasswordStore
{
    public static string Protect(string value)=>value.Length==0?"":Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));
    public static string Unprotect(string value)=>value.Length==0?"":Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value),null,DataProtectionScope.CurrentUser));
}

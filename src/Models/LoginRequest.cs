/*
 * Login body with two lower-case string properties that default to empty strings.
 */
namespace BrireLor.Models;

public class LoginRequest
{
    public string login { get; set; } = string.Empty;
    public string password { get; set; } = string.Empty;
}

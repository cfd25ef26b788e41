/*
 * Sign-in shapes for the panel: a stored admin with user name and password hash, and a login form
 * with an optional return URL. A first-setup form also needs a setup token.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models
{
    public class PanelAdmin
    {
        public int Id { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
    }

    public class LoginRequest
    {
        [Required]
        public string UserName { get; set; } = string.Empty;

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; } = string.Empty;
        
        public string? ReturnUrl { get; set; }
    }

    public class SetupRequest
    {
        [Required]
        public string SetupToken { get; set; } = string.Empty;

        [Required]
        [RegularExpression(@"^[a-zA-Z0-9_-]{3,40}$")]
        public string UserName { get; set; } = "admin";

        [Required]
        [StringLength(128,MinimumLength=12)]
        [DataType(DataType.Password)]
        public string Password { get; set; } = string.Empty;
    }
}

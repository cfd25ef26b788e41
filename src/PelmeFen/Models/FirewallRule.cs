/*
 * Firewall rule model that validates itself. Attributes limit action, direction and protocol to
 * fixed lowercase words and the port to 1–65535. Validate adds a check on Source.
 */
using System.ComponentModel.DataAnnotations;

namespace PelmeFen.Models;

public class FirewallRule:IValidatableObject
{
    public int Id { get; set; }
    [Required,StringLength(80)]public string Name{get;set;}="";
    [Required,RegularExpression("^(allow|deny)$")]public string Action{get;set;}="allow";
    [Required,RegularExpression("^(in|out)$")]public string Direction{get;set;}="in";
    [Required,RegularExpression("^(tcp|udp)$")]public string Protocol{get;set;}="tcp";
    [Range(1,65535)]public int Port{get;set;}=443;
    [Required]public string Source{get;set;}="any";
    public bool Enabled{get;set;}=true;
    public string AppliedStatus{get;set;}="Not applied";
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // The literal "any" skips further checks. The comparison is case-sensitive, so "ANY" goes
        // on to IP parsing and fails.
        if(Source=="any")yield break;
        var parts=(Source??"").Split('/');
        if(parts.Length>2||!System.Net.IPAddress.TryParse(parts[0],out var addr)||(parts.Length==2&&(!int.TryParse(parts[1],out var prefix)||prefix<0||prefix>(addr.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?32:128))))
            yield return new ValidationResult("Enter any, an IP address, or a CIDR network.",new[]{nameof(Source)});
    }
}

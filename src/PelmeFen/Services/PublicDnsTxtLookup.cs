using System.Text;
using Microsoft.Extensions.Configuration;
using PelmeFen.Models;

namespace PelmeFen.Services;

/// <summary>
/// Reads the TXT values at a name from both public resolvers. Transport failures reach the caller.
/// </summary>
public class PublicDnsTxtLookup(HttpClient http, IConfiguration config) : IDnsTxtLookup
{
    public async Task<DnsTxtObservation> LookupAsync(string name)
    {
        var google = await DnsOverHttps.QueryAsync(http, DnsOverHttps.GoogleResolver(config), name, "TXT");
        var cloudflare = await DnsOverHttps.QueryAsync(http, DnsOverHttps.CloudflareResolver(config), name, "TXT");
        // NXDOMAIN is simply "no values yet"; other response codes are reported.
        var error = string.Join(" ", new[] { ("Google", google.Status), ("Cloudflare", cloudflare.Status) }
            .Where(x => x.Status is not (SiteDnsStatus.Resolved or SiteDnsStatus.Nxdomain)).Select(x => $"{x.Item1} answered DNS status {x.Status}."));
        return new DnsTxtObservation(google.Data.Select(Unquote).ToList(), cloudflare.Data.Select(Unquote).ToList(), error);
    }

    /// <summary>
    /// Joins the quoted character strings of one TXT record ("ab" "cd" gives abcd), undoing
    /// backslash escapes (\" and \DDD). Data without quotes is returned as it is.
    /// </summary>
    static string Unquote(string data)
    {
        if (!data.StartsWith('"')) return data;
        var value = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < data.Length; i++)
        {
            var c = data[i];
            if (c == '"') quoted = !quoted;
            else if (!quoted) continue;
            else if (c == '\\' && i + 3 < data.Length && char.IsAsciiDigit(data[i + 1]) && char.IsAsciiDigit(data[i + 2]) && char.IsAsciiDigit(data[i + 3]))
            { value.Append((char)int.Parse(data.AsSpan(i + 1, 3))); i += 3; }
            else if (c == '\\' && i + 1 < data.Length) value.Append(data[++i]);
            else value.Append(c);
        }
        return value.ToString();
    }
}

// Stand-in for the public DNS-over-HTTPS resolvers that the panel asks (Google's JSON API at
// /resolve and Cloudflare's at /dns-query, which needs "Accept: application/dns-json"). It answers
// Status, AD and Answer (name, type, TTL, data) from a plain records file, read again on every query.
//
// Records file: one record a line, "<name> <TYPE> <ttl> <data>"; the name lower-case without a
// trailing dot, the data the rest of the line exactly as a DoH JSON answer's "data" shows it (TXT
// values in double quotes, e.g.  _acme-challenge.example.com TXT 300 "abc" "def"). Blank lines and
// lines starting with # are ignored. Its path comes from --records <path> or the environment
// variable PELMEFEN_DNS_RECORDS.
//   - A name with no line at all answers NXDOMAIN (Status 3); a name with lines but none of the
//     asked type answers Status 0 with no Answer.
//   - "<name> SERVFAIL 0 -" makes every query for that name answer SERVFAIL (Status 2).
//   - AD is true when the name or a name above it has a DS or DNSKEY line (a signed zone).
//
// Start: dotnet run --project stubs/DnsServer --urls http://127.0.0.1:5053 --records dns-records.txt
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeFen.Stubs;

public static class DnsStandIn
{
    static readonly Dictionary<string, int> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = 1, ["NS"] = 2, ["CNAME"] = 5, ["SOA"] = 6, ["PTR"] = 12, ["MX"] = 15, ["TXT"] = 16, ["AAAA"] = 28,
        ["SRV"] = 33, ["DS"] = 43, ["RRSIG"] = 46, ["DNSKEY"] = 48, ["TLSA"] = 52, ["CAA"] = 257
    };

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        // Property names as the JSON API spells them (Status, AD, Answer, TTL, data).
        var json = new JsonSerializerOptions();
        var records = app.Configuration["records"] ?? Environment.GetEnvironmentVariable("PELMEFEN_DNS_RECORDS")
            ?? throw new InvalidOperationException("Give the records file with --records <path> or PELMEFEN_DNS_RECORDS.");
        app.MapGet("/resolve", (string name, string? type) => Results.Json(Answer(records, name, type ?? "A"), json, "application/json"));
        app.MapGet("/dns-query", (HttpRequest request, string name, string? type) =>
            request.Headers.Accept.ToString().Contains("application/dns-json")
                ? Results.Json(Answer(records, name, type ?? "A"), json, "application/dns-json")
                : Results.BadRequest());
        return app;
    }

    static Response Answer(string path, string name, string type)
    {
        name = name.TrimEnd('.').ToLowerInvariant();
        var wanted = int.TryParse(type, out var number) ? number : Types.GetValueOrDefault(type);
        var lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'))
            .Select(l => l.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length == 4).ToList();
        var signed = lines.Any(f => f[1] is "DS" or "DNSKEY" && (name == f[0] || name.EndsWith("." + f[0])));
        var own = lines.Where(f => f[0] == name).ToList();
        var question = new[] { new Question(name + ".", wanted) };
        if (own.Count == 0) return new(3, signed, question, null);
        if (own.Any(f => f[1] == "SERVFAIL")) return new(2, false, question, null);
        var answers = own.Where(f => Types.GetValueOrDefault(f[1]) == wanted)
            .Select(f => new Record(name + ".", wanted, int.Parse(f[2]), f[3].Trim())).ToArray();
        return new(0, signed, question, answers.Length == 0 ? null : answers);
    }

    record Question(string name, int type);
    record Record(string name, int type, int TTL, string data);
    record Response(int Status, bool AD, Question[] Question, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Record[]? Answer)
    {
        public bool TC => false;
        public bool RD => true;
        public bool RA => true;
        public bool CD => false;
    }
}

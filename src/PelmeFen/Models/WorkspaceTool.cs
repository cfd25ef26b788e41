/*
 * Immutable description of one workspace link: title, URL, icon, tone and optional description.
 */
namespace PelmeFen.Models;

public record WorkspaceTool(
    string Title,
    string Url,
    string Icon,
    string Tone = "blue",
    string? Description = null);

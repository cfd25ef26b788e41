/*
 * Names one resource by module and id, with its available actions.
 */
namespace PelmeFen.Models;

public record ResourceActions(string Module, int ResourceId, params string[] Actions);

/*
 * Holds the engine, root, site path and profile resolved for an app.
 */
namespace PelmeFen.Services;

public record HostingLocation(string Engine, string Root, string Path, string ProfileName);

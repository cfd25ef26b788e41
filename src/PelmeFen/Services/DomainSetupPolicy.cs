/*
 * Decides, for one step of a saved setup, whether it is selected, whether it may run now or be
 * retried, and the reason when it is blocked. Next scans the steps in stored order and returns the
 * index of the first one that may run, or -1 if none can.
 */
using PelmeFen.Models;

namespace PelmeFen.Services;

public record SetupStepAvailability(bool Requested, bool CanContinue, bool CanRetry, string BlockedReason, string[] Dependencies);

public static class DomainSetupPolicy {
  public static SetupStepAvailability For(DomainSetupState state, DomainSetupStep step) {
    var requested = DomainSetupService.IsRequested(state.Settings, step.Key);
    // Example: with CreateDns set, certificate depends on hosting and dns; without it, only on
    // hosting. Mailbox depends on maildomain only when a mail domain is being created.
    var dependencies = step.Key switch {
      "hosting" or "zone" or "maildomain" => new[] { "domain" },
      "dns" => new[] { "zone" },
      "certificate" => state.Settings.CreateDns ? new[] { "hosting", "dns" } : new[] { "hosting" },
      "mailbox" when state.Settings.CreateMailDomain => new[] { "maildomain" },
      _ => Array.Empty<string>()
    };
    // Reasons are checked in priority order and the first match wins; an empty reason is what
    // allows the step to run. Example: hosting Succeeded and dns Failed gives the certificate
    // "Complete " plus the dns step's title plus " first."
    var reason = "";
    if (!requested) reason = "Not requested; no changes will be made.";
    else if (step.Status == "Succeeded") reason = "Completed; this item will be retained.";
    else if (state.Steps.Any(x => x.Status == "Running")) reason = "A step is running or interrupted. Inspect its result first.";
    else foreach (var key in dependencies) {
        var dependency = state.Steps.FirstOrDefault(x => x.Key == key);
        // When no step has the dependency's key, the message uses the key itself.
        if (dependency?.Status != "Succeeded") { reason = $"Complete {dependency?.Title ?? key} first."; break; }
      }
    // Continue requires Pending and retry requires Failed or Blocked. Both also require the step
    // to be selected and to have an empty reason.
    return new(requested, requested && step.Status == "Pending" && reason == "", requested && step.Status is "Failed" or "Blocked" && reason == "", reason, dependencies);
  }
  public static int Next(DomainSetupState state) => state.Steps.FindIndex(x => For(state, x).CanContinue);
}

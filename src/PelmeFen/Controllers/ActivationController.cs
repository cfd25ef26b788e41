/*
 * Shows the license status for this installation and lets the user activate a key or refresh the
 * activation through LicenseClient. Each outcome is reported through TempData after a redirect.
 */
using PelmeFen.Services;
using Microsoft.AspNetCore.Mvc;

namespace PelmeFen.Controllers;

public class ActivationController(LicenseClient license) : Controller
{
    public IActionResult Index()
    {
        // The status and installation details must not be served from a cache.
        Response.Headers.CacheControl = "no-store";
        ViewBag.InstallationId = license.InstallationId;
        ViewBag.PortalUrl = license.PortalUrl;
        return View(license.Status());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Activate(string licenseKey, string label)
    {
        try
        {
            // Null form fields are passed on as empty strings.
            await license.Activate(licenseKey ?? "", label ?? "");
            TempData["Message"] = "Plan activated successfully.";
            return RedirectToAction("Index", "Home");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException or System.Security.Cryptography.CryptographicException)
        {
            // Only InvalidOperationException messages reach the user. Network, timeout, I/O and
            // cryptographic failures get a generic message, and any other exception type
            // propagates.
            TempData["Message"] = ex is InvalidOperationException ? ex.Message : "The licensing server is unavailable. Try again when connected.";
            return RedirectToAction(nameof(Index));
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Refresh()
    {
        try
        {
            await license.Refresh();
            TempData["Message"] = "Activation checked.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException or System.Security.Cryptography.CryptographicException)
        {
            // Every handled failure here, including InvalidOperationException, shows the same
            // generic message.
            TempData["Message"] = "Could not renew activation. Check your connection and licensing account.";
        }
        return RedirectToAction(nameof(Index));
    }
}

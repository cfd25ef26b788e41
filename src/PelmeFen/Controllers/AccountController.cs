/*
 * Handles panel administrator sign-in, first-run setup and sign-out using cookie authentication,
 * with every action rate limited under the "login" policy. The GET actions route between the two
 * flows: Login redirects to Setup while no PanelAdmin row exists, and Setup redirects to Login
 * once one does. Setup POST requires a configured token of at least 24 characters, matched in
 * constant time. It then creates the first admin under a process-wide lock. Both Login and Setup
 * finish through the shared SignIn helper, which issues the auth cookie.
 */
using PelmeFen.Data;
using PelmeFen.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace PelmeFen.Controllers;

[AllowAnonymous]
[EnableRateLimiting("login")]
public class AccountController : Controller
{
    /// <summary>
    /// Static, so every controller instance in the process shares it; it admits one first-admin
    /// creation at a time.
    /// </summary>
    private static readonly SemaphoreSlim SetupLock = new(1, 1);
    private readonly AppDbContext db;
    private readonly IConfiguration configuration;

    public AccountController(AppDbContext db, IConfiguration configuration)
    {
        this.db = db;
        this.configuration = configuration;
    }

    public async Task<IActionResult> Login(string? returnUrl)
    {
        var hasAdmin = await db.PanelAdmins.AnyAsync();
        if (!hasAdmin)
        {
            return RedirectToAction(nameof(Setup));
        }

        return View(new LoginRequest { ReturnUrl = returnUrl });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Login(LoginRequest item)
    {
        if (!ModelState.IsValid)
        {
            return View(item);
        }

        var admin = await db.PanelAdmins.SingleOrDefaultAsync(x => x.UserName == item.UserName);
        var hasher = new PasswordHasher<PanelAdmin>();
        // For an unknown user name, a throwaway admin holding the hash of a random GUID is
        // verified instead. A missing account therefore still costs a full hash verification
        // before the same error is shown.
        var adminToVerify = admin ?? new PanelAdmin { PasswordHash = hasher.HashPassword(new PanelAdmin(), Guid.NewGuid().ToString()) };
        var result = hasher.VerifyHashedPassword(adminToVerify, adminToVerify.PasswordHash, item.Password);
        if (admin is null || result == PasswordVerificationResult.Failed)
        {
            ModelState.AddModelError(string.Empty, "Invalid username or password.");
            return View(item);
        }

        // The stored hash used older hasher settings, so it is rewritten with the current ones and
        // saved before sign-in.
        if (result == PasswordVerificationResult.SuccessRehashNeeded)
        {
            admin.PasswordHash = hasher.HashPassword(admin, item.Password);
            await db.SaveChangesAsync();
        }

        await SignIn(admin);
        // ReturnUrl is used only when it is local; null, absolute or otherwise non-local values
        // fall back to the site root.
        return LocalRedirect(Url.IsLocalUrl(item.ReturnUrl) ? item.ReturnUrl! : "/");
    }

    public async Task<IActionResult> Setup()
    {
        if (await db.PanelAdmins.AnyAsync())
        {
            return RedirectToAction(nameof(Login));
        }

        return SetupView(new SetupRequest());
    }

    private ViewResult SetupView(SetupRequest item)
    {
        // Tells the view whether a usable token of 24 characters or more is configured; a missing
        // setting counts as empty.
        ViewBag.SetupTokenConfigured = (configuration["Authentication:SetupToken"] ?? "").Length >= 24;
        return View("Setup", item);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Setup(SetupRequest item)
    {
        if (await db.PanelAdmins.AnyAsync())
        {
            return RedirectToAction(nameof(Login));
        }

        var setupToken = configuration["Authentication:SetupToken"] ?? string.Empty;
        if (setupToken.Length < 24)
        {
            ModelState.AddModelError(string.Empty, "The running application has no valid setup token configured. Set Authentication__SetupToken in the process that launches the app, then restart it.");
        }
        else
        {
            // Hashing both sides gives two 32-byte arrays, so FixedTimeEquals compares equal
            // lengths whatever the entered token's length. A null entry is compared as an empty
            // string.
            var expected = SHA256.HashData(Encoding.UTF8.GetBytes(setupToken));
            var actual = SHA256.HashData(Encoding.UTF8.GetBytes(item.SetupToken ?? ""));
            if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            {
                ModelState.AddModelError(nameof(item.SetupToken), "The entered token does not match this application's configured setup token. Copy the complete token from the session that started this app, without extra spaces.");
            }
        }

        if (!ModelState.IsValid)
        {
            return SetupView(item);
        }

        // The lock serialises creation within this process. The check inside it catches an admin
        // that a concurrent request added after the earlier check.
        await SetupLock.WaitAsync();
        try
        {
            if (await db.PanelAdmins.AnyAsync())
            {
                return RedirectToAction(nameof(Login));
            }

            var admin = new PanelAdmin { UserName = item.UserName };
            admin.PasswordHash = new PasswordHasher<PanelAdmin>().HashPassword(admin, item.Password);
            db.PanelAdmins.Add(admin);
            await db.SaveChangesAsync();
            await SignIn(admin);
            return RedirectToAction("Index", "Home");
        }
        finally
        {
            SetupLock.Release();
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize]
    public async Task<IActionResult> Logout()
    {
        await HttpContext.SignOutAsync();
        return RedirectToAction(nameof(Login));
    }

    private Task SignIn(PanelAdmin admin)
    {
        // The claims carry the database id and the user name. The identity's scheme matches the
        // cookie scheme passed to SignInAsync.
        var identity = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, admin.Id.ToString()),
            new Claim(ClaimTypes.Name, admin.UserName)
        ], CookieAuthenticationDefaults.AuthenticationScheme);

        return HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
    }
}

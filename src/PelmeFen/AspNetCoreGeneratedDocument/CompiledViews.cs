using Microsoft.AspNetCore.Razor.Hosting;

// MVC finds precompiled views only through these assembly-level items.
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Domains_Index), "mvc.1.0.view", "/Views/Domains/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Shared__DomainWorkspace), "mvc.1.0.view", "/Views/Shared/_DomainWorkspace.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_DomainSetup_Details), "mvc.1.0.view", "/Views/DomainSetup/Details.cshtml")]

/*
 * Renders the domains page inside one workspace container: a toolbar with links to create hosting,
 * add a domain or open applications, then an optional banner repeating the current search, an
 * empty-state card when the model has no items, and one "_DomainWorkspace" partial per domain in
 * collection order. The search text is read from ViewBag, separately from the model.
 */
namespace AspNetCoreGeneratedDocument
{
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Domains/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Domains_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<System.Collections.Generic.IReadOnlyCollection<PelmeFen.Models.DomainOverview>>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Websites & Domains";

WriteLiteral("<div class=\"page workspace-page\"><div class=\"workspace-toolbar\"><h1>Websites & Domains</h1><div class=\"actions\"><a class=\"btn\" href=\"/Hosting/Create\">+ Create hosting</a><a class=\"btn secondary\" href=\"/DomainSetup/Create\">Add domain &amp; services</a><a class=\"btn secondary\" href=\"/HostingApps\">Applications</a></div></div>\n");



            // The `as string` cast turns a missing or non-string ViewBag.Search into null, so the
            // banner appears only for text that is not blank; for example, "  " shows nothing.
            if(!string.IsNullOrWhiteSpace(ViewBag.Search as string)) {

WriteLiteral(" <p class=\"workspace-search-result\">Results for <strong>");

            // Write HTML-encodes the search term before it is placed in the page.
            Write(ViewBag.Search);

WriteLiteral("</strong> <a href=\"/Domains\">Clear search</a></p> ");


            }

            // This check only adds the card. The loop below then runs zero times, and the
            // container div is still closed at the end.
            if(!Model.Any()) {

WriteLiteral(" <section class=\"card empty-state\"><h2>No domains found</h2><p>Add a domain or try another search.</p><a class=\"btn\" href=\"/DomainSetup/Create\">Add domain &amp; services</a></section> ");


            }


            foreach (var domain in Model)
            {

                // Each domain is rendered through the partial with that item as its model, and
                // awaiting each call keeps the output in collection order.
                Write(await Html.PartialAsync("_DomainWorkspace", domain));
            }

WriteLiteral("</div>\r\n\r\n");


        }
        #pragma warning restore 1998
        /// <summary>
        /// The Razor page activator assigns these injected helpers before ExecuteAsync runs. Html
        /// is the one this page uses, for its partials.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<System.Collections.Generic.IReadOnlyCollection<PelmeFen.Models.DomainOverview>> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591

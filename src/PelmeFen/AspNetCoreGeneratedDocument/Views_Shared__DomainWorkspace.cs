/*
 * Renders one domain's workspace as a collapsible details block with four parts: a header with the
 * domain's initial, name, status and counts, an aside with record statistics, four tabbed panels
 * of tool links, and a footer with hosting facts and a delete form. ExecuteAsync first derives
 * shared values from the DomainOverview model: the first application, an id prefix, fallback URLs
 * and a certificate-validity flag. It then writes the HTML strictly in document order, mixing
 * literal markup with encoded model values. Tool cards and per-website operation links come from
 * the _WorkspaceTool and _OperationLinks partials through the injected Html helper. The closing
 * delete form is built by FormTagHelper, which turns the Domains controller, Delete action and
 * domain id into a POST target.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line hidden
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Razor.Hosting;
    using global::Microsoft.AspNetCore.Razor.Runtime;
    using global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using global::Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using PelmeFen;
    using PelmeFen.Authorization;
    using PelmeFen.Data;
    using PelmeFen.Models;
    using PelmeFen.Models.ViewModels;
    using PelmeFen.Services;
#line default
    using global::Microsoft.AspNetCore.Html;
    
    #line default
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    /// <summary>
    /// This Identifier path is the same path the assembly-level RazorCompiledItem entry uses, so
    /// MVC resolves "_DomainWorkspace" to this class.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_DomainWorkspace.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__DomainWorkspace : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<PelmeFen.Models.DomainOverview>
    {
        /// <summary>
        /// These static attribute objects are built once and shared by every render of this view.
        /// HtmlString values, like this class and the onsubmit script, are written into the tag as
        /// they stand, with no HTML encoding.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("inline-form"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Plain string value: it is copied into FormTagHelper.Method further down, so changing it
        /// here changes the form's HTTP method.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Bound into FormTagHelper.Controller; together with the action and the id route value, it
        /// decides the URL the form posts to.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-controller", "Domains", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Bound into FormTagHelper.Action; renaming the Delete action means changing this value
        /// too.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Delete", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// In the browser, a false return from an onsubmit handler cancels the submission, so the
        /// POST is only sent after the user confirms the dialog.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_4 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("onsubmit", new global::Microsoft.AspNetCore.Html.HtmlString("return confirm('Delete this saved domain? Remove its hosting services first.')"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the context of the tag-helper element that is currently open; Begin replaces it
        /// and End restores the enclosing one.
        /// </summary>
        private TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs every tag helper added to a context, in the order added, so that each can reshape
        /// the element's output.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Scratch slot for the string captured between BeginWriteTagHelperAttribute and
        /// EndWriteTagHelperAttribute, used here for the id route value.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Starts as null; the property below creates the manager on first use.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Lazily creates the scope manager so that a render without any tag helper never allocates
        /// one.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            // Each access after the first returns the same manager, so the Begin and End calls
            // further down work on one scope stack.
            get
            {
                // Null only before the first access within this page instance.
                if (__backed__tagHelperScopeManager == null)
                {
                    // The manager is handed the page's own writing-scope methods, so that child
                    // content is written into a buffer and not straight into the response.
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                // Returned without any lock; each page instance renders one request at a time.
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Set afresh on each render through CreateTagHelper; it keeps the instance available to
        /// the attribute-binding steps that follow.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        /// <summary>
        /// Same lifetime as the form helper; added to the same form context so it can write any
        /// elements queued for the end of the form.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole fragment in a single pass. Each partial call is awaited before the next
        /// write, so the output order always matches the order of the statements.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#line 2 "/Views/Shared/_DomainWorkspace.cshtml"
  
    // The rest of the method assumes Model and Model.Domain are set; a missing domain would throw
    // at the first member access.
    var domain = Model.Domain;
    // Only the first application drives the single-app links and footer facts below. For a domain
    // with no applications this is null, and every dependent expression falls back through a null
    // check.
    var app = Model.Applications.FirstOrDefault();
    // Makes element ids unique per domain, for example "webspace-7" for Id 7, so that tab and
    // panel ids stay distinct when more than one workspace is on the same page.
    var prefix = "webspace-" + domain.Id.ToString();
    // With no app, the link goes to hosting creation, for example "/Hosting/Create?domainId=7".
    // With an app whose Id is 12, it goes to "/HostingApps/Edit/12".
    var appUrl = app is null ? "/Hosting/Create?domainId=" + domain.Id.ToString() : "/HostingApps/Edit/" + app.Id.ToString();
    // Uses the same fallback as appUrl, so both links lead to hosting creation until an
    // application exists. With app 12 this becomes "/WebFiles/Index/12".
    var fileUrl = app is null ? "/Hosting/Create?domainId=" + domain.Id.ToString() : "/WebFiles/Index/" + app.Id.ToString();
    // A certificate counts only if CertificateMaterial.HasMaterial accepts it and the current UTC
    // time is inside [ValidFrom, ValidTo). A certificate whose ValidTo equals the current time is
    // already treated as invalid. With no certificates, Any returns false.
    var validCertificate = Model.Certificates.Any(c => CertificateMaterial.HasMaterial(c) && c.ValidFrom <= DateTime.UtcNow && c.ValidTo > DateTime.UtcNow);
    // Without an app, the SSL link falls back to the domain's certificate list and not to hosting
    // creation, because the Let's Encrypt page is keyed by appId.
    var sslUrl = app is null ? "/Certificates?domainId=" + domain.Id.ToString() : "/Ssl/LetsEncrypt?appId=" + app.Id.ToString();

#line default
#line hidden
            // The open attribute makes the details element start expanded; the summary acts as the
            // toggle.
            WriteLiteral("<details class=\"webspace\" open>\n    <summary class=\"webspace-heading\"><span class=\"domain-mark\">");
#nullable restore
#line 15 "/Views/Shared/_DomainWorkspace.cshtml"
                                                            // Shows the first character of the name, upper-cased
                                                            // with invariant culture so the result does not
                                                            // depend on server locale: "example.com" gives "E".
                                                            // DomainName must hold at least one character for
                                                            // Substring(0, 1).
                                                            Write(domain.DomainName.Substring(0, 1).ToUpperInvariant());

#line default
#line hidden
#nullable disable
            WriteLiteral("</span><strong>");
#nullable restore
#line 15 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                 // Write HTML-encodes the value, so markup characters
                                                                                                                 // in a stored name are shown as text.
                                                                                                                 Write(domain.DomainName);

#line default
#line hidden
#nullable disable
            // The <i> tag is left open here so the class attribute written next lands inside it.
            WriteLiteral("</strong><span class=\"webspace-state\"><i");
            // The class attribute is assembled from two parts: the fixed status-dot class and a
            // second, conditional class.
            BeginWriteAttribute("class", " class=\"", 847, "\"", 913, 2);
            // The true flag marks this part as literal text that is written without encoding.
            WriteAttributeValue("", 855, "status-dot", 855, 10, true);
#nullable restore
#line 15 "/Views/Shared/_DomainWorkspace.cshtml"
// The comparison is exact and case-sensitive. Status "Active" gives class="status-dot is-active",
// while "active" or any other value leaves only status-dot.
WriteAttributeValue(" ", 865, domain.Status == "Active" ? "is-active" : "", 866, 47, false);

#line default
#line hidden
#nullable disable
            // Closes the quoted class value opened by BeginWriteAttribute; every Begin must be
            // paired with an End before more markup is written.
            EndWriteAttribute();
            // Closes the status icon element before the status text is written next to it.
            WriteLiteral("></i>");
#nullable restore
#line 15 "/Views/Shared/_DomainWorkspace.cshtml"
                                           // The raw Status string is displayed as it stands,
                                           // encoded, whatever its value.
                                           Write(domain.Status);

#line default
#line hidden
#nullable disable
            // Opens the first meta span, which shows the application count.
            WriteLiteral("</span><span class=\"webspace-meta\">");
#nullable restore
#line 15 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                      // Counts every application, while only the first one
                                                                                                      // drives the links above.
                                                                                                      Write(Model.Applications.Count);

#line default
#line hidden
#nullable disable
            // The "(s)" wording avoids choosing a plural form: 1 shows as "1 application(s)".
            WriteLiteral(" application(s)</span><span class=\"webspace-meta\">");
#nullable restore
#line 15 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                  // Mailbox count for the header; the mail panel
                                                                                                                                  // repeats it further down.
                                                                                                                                  Write(Model.Mailboxes.Count);

#line default
#line hidden
#nullable disable
            // Closes the summary and opens the aside. The preview block is static markup that only
            // carries the domain name and the platform text.
            WriteLiteral(" mailbox(es)</span><span class=\"webspace-header-icon\"><svg aria-hidden=\"true\"><use href=\"#icon-globe\"></use></svg></span></summary>\n    <div class=\"webspace-content\">\n        <aside class=\"webspace-aside\">\n            <div class=\"website-preview\" aria-label=\"Website preview placeholder\"><div class=\"preview-browser\"><span></span><span></span><span></span><svg aria-hidden=\"true\"><use href=\"#icon-globe\"></use></svg><strong>");
#nullable restore
#line 19 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                                             // Same encoded domain name as in the header,
                                                                                                                                                                                                                             // repeated inside the preview card.
                                                                                                                                                                                                                             Write(domain.DomainName);

#line default
#line hidden
#nullable disable
            // Separates the preview title from its caption.
            WriteLiteral("</strong><small>");
#nullable restore
#line 19 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                                                               // Falls back when there is no app or when the first
                                                                                                                                                                                                                                               // app's Platform is null; an empty string is still
                                                                                                                                                                                                                                               // shown as empty.
                                                                                                                                                                                                                                               Write(app?.Platform ?? "Hosting not configured");

#line default
#line hidden
#nullable disable
            // Opens the statistics list; each dt/dd pair below shows one count from the model.
            WriteLiteral("</small></div></div>\n            <section class=\"webspace-statistics\"><h2>Statistics <span title=\"Saved panel records\">ⓘ</span></h2><dl><div><dt>Applications</dt><dd>");
#nullable restore
#line 20 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                              // Repeats the header's application count inside the
                                                                                                                                                                              // statistics list.
                                                                                                                                                                              Write(Model.Applications.Count);

#line default
#line hidden
#nullable disable
            // Each count is written between its own dd tags, so the literals and the Write calls
            // must stay in step.
            WriteLiteral("</dd></div><div><dt>DNS records</dt><dd>");
#nullable restore
#line 20 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                                         // DnsRecords must be non-null; its Count is read
                                                                                                                                                                                                                         // directly.
                                                                                                                                                                                                                         Write(Model.DnsRecords.Count);

#line default
#line hidden
#nullable disable
            // Same mailbox count as the header.
            WriteLiteral("</dd></div><div><dt>Email accounts</dt><dd>");
#nullable restore
#line 20 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                                                                                       // Email accounts statistic, read from
                                                                                                                                                                                                                                                                       // Model.Mailboxes.
                                                                                                                                                                                                                                                                       Write(Model.Mailboxes.Count);

#line default
#line hidden
#nullable disable
            // Certificates are counted here whether or not they are valid; the validity flag is
            // used only on the SSL tool card.
            WriteLiteral("</dd></div><div><dt>SSL certificates</dt><dd>");
#nullable restore
#line 20 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                                                                                                                               // Counts every saved certificate.
                                                                                                                                                                                                                                                                                                               Write(Model.Certificates.Count);

#line default
#line hidden
#nullable disable
            // Leaves the anchor tag open for the href built next.
            WriteLiteral("</dd></div></dl><a");
            // The href is built from two parts, a fixed path and the domain id.
            BeginWriteAttribute("href", " href=\"", 1974, "\"", 2008, 2);
            // Fixed path part, written as it stands.
            WriteAttributeValue("", 1981, "/Domains/Details/", 1981, 17, true);
#nullable restore
#line 20 "/Views/Shared/_DomainWorkspace.cshtml"
// The id is converted to text and encoded, giving for example "/Domains/Details/7".
WriteAttributeValue("", 1998, domain.Id, 1998, 10, false);

#line default
#line hidden
#nullable disable
            // Ends the href value so that the link text can follow.
            EndWriteAttribute();
            // The data-workspace-tabs container wraps both the tab buttons and their panels.
            WriteLiteral(">Domain details <span aria-hidden=\"true\">›</span></a><small>Based on saved panel records</small></section>\n        </aside>\n        <div class=\"webspace-main\" data-workspace-tabs>\n            <div class=\"workspace-setup-actions\"><div><strong>Full configuration</strong><small>");
#nullable restore
#line 23 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                // SetupNeedsContinuation picks the helper text:
                                                                                                                                                                                                // "resume" wording when a setup is pending,
                                                                                                                                                                                                // otherwise the full-setup description.
                                                                                                                                                                                                Write(Model.SetupNeedsContinuation ? "Resume pending items. Completed services are kept." : "Configure selected hosting, DNS, SSL and optional email together.");

#line default
#line hidden
#nullable disable
            // The button-style link's href is filled in next.
            WriteLiteral("</small></div><a class=\"btn\"");
            // Single-part href: the whole URL comes from the expression below.
            BeginWriteAttribute("href", " href=\"", 2465, "\"", 2583, 1);
#nullable restore
#line 23 "/Views/Shared/_DomainWorkspace.cshtml"
// A pending setup links to its own details page, for example "/DomainSetup/Details/3"; otherwise
// the link starts a new setup for this domain, for example "/DomainSetup/Create?domainId=7".
WriteAttributeValue("", 2472, Model.SetupNeedsContinuation ? "/DomainSetup/Details/" + Model.SetupId.ToString() : "/DomainSetup/Create?domainId=" + domain.Id.ToString(), 2472, 111, false);

#line default
#line hidden
#nullable disable
            // Ends the href before the link label is written.
            EndWriteAttribute();
            // Ends the anchor's opening tag.
            WriteLiteral(">");
#nullable restore
#line 23 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                                                                                                                                 // The label follows the same flag as the target, so
                                                                                                                                                                                                                                                                                                                 // the text and the destination always agree.
                                                                                                                                                                                                                                                                                                                 Write(Model.SetupNeedsContinuation ? "Continue setup" : "Full setup");

#line default
#line hidden
#nullable disable
            // Closes the primary setup link; the progress link below is optional.
            WriteLiteral("</a>");
#nullable restore
#line 23 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                                                                                                    // Depends only on whether a setup record exists, not
                                                                                                                                                                                                                                                                                    // on whether it is still pending, so a finished
                                                                                                                                                                                                                                                                                    // setup still shows its progress link and status
                                                                                                                                                                                                                                                                                    // badge.
                                                                                                                                                                                                                                                                                    if (Model.SetupId.HasValue)
            {

#line default
#line hidden
#nullable disable
            // Written only inside the SetupId check, so the link never gets a path with no id.
            WriteLiteral("<a");
            // Two parts: a fixed path followed by the setup id.
            BeginWriteAttribute("href", " href=\"", 2680, "\"", 2722, 2);
            // Fixed prefix of the progress link.
            WriteAttributeValue("", 2687, "/DomainSetup/Details/", 2687, 21, true);
#nullable restore
#line 23 "/Views/Shared/_DomainWorkspace.cshtml"
// A nullable that holds a value is written as its number, for example "/DomainSetup/Details/3".
WriteAttributeValue("", 2708, Model.SetupId, 2708, 14, false);

#line default
#line hidden
#nullable disable
            // Closes the progress-link href.
            EndWriteAttribute();
            // The entity &amp; is written raw here, so the browser shows a single ampersand.
            WriteLiteral(">Progress &amp; individual steps</a><span class=\"badge\">");
#nullable restore
#line 23 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                          // SetupStatus is shown as encoded text inside the
                                                                                                                                                          // badge.
                                                                                                                                                          Write(Model.SetupStatus);

#line default
#line hidden
#nullable disable
            // Ends the badge; this is the last output inside the SetupId branch.
            WriteLiteral("</span>");
#nullable restore
#line 23 "/Views/Shared/_DomainWorkspace.cshtml"
                                                   }

#line default
#line hidden
#nullable disable
            // Closes the setup bar and opens the tablist, whose accessible label is built next.
            WriteLiteral("</div>\n            <div class=\"workspace-tabs\" role=\"tablist\"");
            // The label joins "Manage" and the domain name with a space, for example "Manage
            // example.com".
            BeginWriteAttribute("aria-label", " aria-label=\"", 2866, "\"", 2904, 2);
            // Fixed first word of the label.
            WriteAttributeValue("", 2879, "Manage", 2879, 6, true);
#nullable restore
#line 24 "/Views/Shared/_DomainWorkspace.cshtml"
// The " " prefix puts the separating space before the domain name.
WriteAttributeValue(" ", 2885, domain.DomainName, 2886, 18, false);

#line default
#line hidden
#nullable disable
            // Ends the aria-label before the tab buttons start.
            EndWriteAttribute();
            // Starts the first line inside the tablist.
            WriteLiteral(">\n");
#nullable restore
#line 25 "/Views/Shared/_DomainWorkspace.cshtml"
                 // The order of this array is the tab order. Each key must match the suffix of a
                 // panel section's id and its data-workspace-panel value further down. A key added
                 // here without a matching panel leaves aria-controls pointing to no element.
                 foreach (var (key, label) in new[] { ("dashboard", "Dashboard"), ("hosting", "Hosting & DNS"), ("mail", "Mail"), ("start", "Get Started") })

#line default
#line hidden
#nullable disable
            {
            // One button is written per key; type="button" keeps it from submitting any enclosing
            // form.
            WriteLiteral(" <button type=\"button\" role=\"tab\"");
            // Three-part id: prefix, "-tab-" and key, for example "webspace-7-tab-mail".
            BeginWriteAttribute("id", " id=\"", 3090, "\"", 3117, 3);
#nullable restore
#line 26 "/Views/Shared/_DomainWorkspace.cshtml"
// The per-domain prefix keeps the ids unique across several workspaces.
WriteAttributeValue("", 3095, prefix, 3095, 7, false);

#line default
#line hidden
#nullable disable
            // Literal separator between the prefix and the key.
            WriteAttributeValue("", 3102, "-tab-", 3102, 5, true);
#nullable restore
#line 26 "/Views/Shared/_DomainWorkspace.cshtml"
// The key closes the id; each panel's aria-labelledby points back to this exact value.
WriteAttributeValue("", 3107, key, 3107, 10, false);

#line default
#line hidden
#nullable disable
            // Ends the id attribute of the tab.
            EndWriteAttribute();
            // Points to the panel with the matching key, for example "webspace-7-panel-mail".
            BeginWriteAttribute("aria-controls", " aria-controls=\"", 3118, "\"", 3158, 3);
#nullable restore
#line 26 "/Views/Shared/_DomainWorkspace.cshtml"
// Same prefix as the tab id, so the tab and its panel share one per-domain namespace.
WriteAttributeValue("", 3134, prefix, 3134, 7, false);

#line default
#line hidden
#nullable disable
            // Literal separator for the panel id.
            WriteAttributeValue("", 3141, "-panel-", 3141, 7, true);
#nullable restore
#line 26 "/Views/Shared/_DomainWorkspace.cshtml"
// Key suffix that must equal the panel id's hard-coded suffix.
WriteAttributeValue("", 3148, key, 3148, 10, false);

#line default
#line hidden
#nullable disable
            // Ends aria-controls for this tab.
            EndWriteAttribute();
            // Only the dashboard tab starts selected, which matches the dashboard panel being the
            // only one without the hidden attribute.
            BeginWriteAttribute("aria-selected", " aria-selected=\"", 3159, "\"", 3221, 1);
#nullable restore
#line 26 "/Views/Shared/_DomainWorkspace.cshtml"
// Writes "true" for dashboard and "false" for every other key.
WriteAttributeValue("", 3175, key == "dashboard" ? "true" : "false", 3175, 46, false);

#line default
#line hidden
#nullable disable
            // Ends the aria-selected value.
            EndWriteAttribute();
            // Roving tabindex: the selected tab gets 0 and the others get -1, so the Tab key
            // reaches only one button.
            BeginWriteAttribute("tabindex", " tabindex=\"", 3222, "\"", 3273, 1);
#nullable restore
#line 26 "/Views/Shared/_DomainWorkspace.cshtml"
// Follows the same dashboard check as aria-selected, keeping the two attributes consistent.
WriteAttributeValue("", 3233, key == "dashboard" ? "0" : "-1", 3233, 40, false);

#line default
#line hidden
#nullable disable
            // Ends the tabindex value.
            EndWriteAttribute();
            // The data-workspace-tab value is the bare key, so each tab and its panel also pair
            // through their data attributes.
            WriteLiteral(" data-workspace-tab=\"");
#nullable restore
#line 26 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                             // The key is written encoded inside the quoted
                                                                                                                                                                                                             // attribute.
                                                                                                                                                                                                             Write(key);

#line default
#line hidden
#nullable disable
            // Closes the button's opening tag before its visible label.
            WriteLiteral("\">");
#nullable restore
#line 26 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                                            // The "&" in "Hosting & DNS" is encoded by Write, so
                                                                                                                                                                                                                            // it shows correctly.
                                                                                                                                                                                                                            Write(label);

#line default
#line hidden
#nullable disable
            // The trailing space separates the buttons in the inline flow.
            WriteLiteral("</button> ");
#nullable restore
#line 26 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                 }

#line default
#line hidden
#nullable disable
            // Closes the tablist; the dashboard panel that follows is visible from the start.
            WriteLiteral("            </div>\n            <section role=\"tabpanel\"");
            // The panel id joins the prefix with the fixed "-panel-dashboard", which must match
            // the "dashboard" key in the tab loop.
            BeginWriteAttribute("id", " id=\"", 3384, "\"", 3412, 2);
#nullable restore
#line 27 "/Views/Shared/_DomainWorkspace.cshtml"
// Same per-domain prefix as the tab buttons.
WriteAttributeValue("", 3389, prefix, 3389, 7, false);

#line default
#line hidden
#nullable disable
            // Hard-coded suffix; renaming the dashboard key means changing it here too.
            WriteAttributeValue("", 3396, "-panel-dashboard", 3396, 16, true);
            // Ends the panel id.
            EndWriteAttribute();
            // Links the panel back to its tab, for example "webspace-7-tab-dashboard".
            BeginWriteAttribute("aria-labelledby", " aria-labelledby=\"", 3413, "\"", 3452, 2);
#nullable restore
#line 27 "/Views/Shared/_DomainWorkspace.cshtml"
// Prefix part of aria-labelledby.
WriteAttributeValue("", 3431, prefix, 3431, 7, false);

#line default
#line hidden
#nullable disable
            // Hard-coded tab suffix paired with the dashboard key.
            WriteAttributeValue("", 3438, "-tab-dashboard", 3438, 14, true);
            // Ends aria-labelledby.
            EndWriteAttribute();
            // This panel has no hidden attribute, so it is the one shown first.
            WriteLiteral(" data-workspace-panel=\"dashboard\">\n                <h2 class=\"tool-group-title\">Files & Applications</h2><div class=\"workspace-tool-grid\">\n                    ");
#nullable restore
#line 29 "/Views/Shared/_DomainWorkspace.cshtml"
               // Each tool card is rendered by the _WorkspaceTool partial from a WorkspaceTool
               // value built here; its result is written as HTML content without being encoded
               // again.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Connection Info", "/Domains/Details/" + domain.Id.ToString(), "network", "green", "Hosting, IP and domain")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 30 "/Views/Shared/_DomainWorkspace.cshtml"
               // Uses fileUrl, so before an application exists this card leads to hosting
               // creation.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Files", fileUrl, "folder", "blue")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 31 "/Views/Shared/_DomainWorkspace.cshtml"
               // Links to the application list filtered by this domain's id.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Applications", "/HostingApps?domainId=" + domain.Id.ToString(), "server", "purple")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 32 "/Views/Shared/_DomainWorkspace.cshtml"
               // Uses appUrl: with an app it opens that app's editor, without one it leads to
               // hosting creation.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Hosting Settings", appUrl, "sliders", "purple")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 33 "/Views/Shared/_DomainWorkspace.cshtml"
               // Fixed link with no domain id, so it goes to the same place from every domain.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Hosting Folders", "/HostingFolders", "folder", "green")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 34 "/Views/Shared/_DomainWorkspace.cshtml"
               // DNS records are reached through the SubDomains path, filtered by domain id.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("DNS Records", "/SubDomains?domainId=" + domain.Id.ToString(), "network", "blue")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                </div>\n                <h2 class=\"tool-group-title\">Dev Tools</h2><div class=\"workspace-tool-grid\">\n                    ");
#nullable restore
#line 36 "/Views/Shared/_DomainWorkspace.cshtml"
               // The extra text falls back to "Create hosting first" when there is no app or its
               // Platform is null.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Runtime Settings", appUrl, "code", "purple", app?.Platform ?? "Create hosting first")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 37 "/Views/Shared/_DomainWorkspace.cshtml"
               // Shares appUrl with the other settings cards, so all of them open the first app's
               // editor.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Website Configuration", appUrl, "sliders", "blue", "HTTP port and application")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 38 "/Views/Shared/_DomainWorkspace.cshtml"
               // Fixed link with no domain filter.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Operation Logs", "/HostingOperations", "file", "blue")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 39 "/Views/Shared/_DomainWorkspace.cshtml"
               // Goes to the same filtered list as the Applications card.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Server Actions", "/HostingApps?domainId=" + domain.Id.ToString(), "server", "green")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 40 "/Views/Shared/_DomainWorkspace.cshtml"
               // Inline version of the app fallback: "/SiteDiagnostics/Index/12" for app 12,
               // otherwise hosting creation.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Site Diagnostics", app is null ? "/Hosting/Create?domainId=" + domain.Id.ToString() : "/SiteDiagnostics/Index/" + app.Id.ToString(), "shield", "purple", "Check and review repairs")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 41 "/Views/Shared/_DomainWorkspace.cshtml"
               // Always offers hosting creation, even when applications already exist.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Create Hosting", "/Hosting/Create?domainId=" + domain.Id.ToString(), "globe", "orange")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                </div>\n                <h2 class=\"tool-group-title\">Security</h2><div class=\"workspace-tool-grid\">\n                    ");
#nullable restore
#line 43 "/Views/Shared/_DomainWorkspace.cshtml"
               // The validCertificate flag from the top of the method chooses the card's status
               // text; the link itself is always the domain's certificate list.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("SSL/TLS Certificates", "/Certificates?domainId=" + domain.Id.ToString(), "lock", "orange", validCertificate ? "Valid certificate available" : "Certificate needed")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 44 "/Views/Shared/_DomainWorkspace.cshtml"
               // sslUrl falls back to the certificate list when there is no app.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Free Let's Encrypt", sslUrl, "shield", "purple")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 45 "/Views/Shared/_DomainWorkspace.cshtml"
               // Fixed link with no domain filter.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Server Firewall", "/Firewall", "shield", "orange")));

#line default
#line hidden
#nullable disable
            // Closes the dashboard panel and opens the hosting panel.
            WriteLiteral("\n                </div>\n            </section>\n            <section role=\"tabpanel\"");
            // Hosting panel id, built the same way as the dashboard's.
            BeginWriteAttribute("id", " id=\"", 6289, "\"", 6315, 2);
#nullable restore
#line 47 "/Views/Shared/_DomainWorkspace.cshtml"
// Per-domain prefix for the hosting panel id.
WriteAttributeValue("", 6294, prefix, 6294, 7, false);

#line default
#line hidden
#nullable disable
            // Must match the "hosting" key in the tab loop.
            WriteAttributeValue("", 6301, "-panel-hosting", 6301, 14, true);
            // Ends the hosting panel id.
            EndWriteAttribute();
            // Points back to the hosting tab.
            BeginWriteAttribute("aria-labelledby", " aria-labelledby=\"", 6316, "\"", 6353, 2);
#nullable restore
#line 47 "/Views/Shared/_DomainWorkspace.cshtml"
// Same prefix as the hosting tab's id.
WriteAttributeValue("", 6334, prefix, 6334, 7, false);

#line default
#line hidden
#nullable disable
            // Pairs with the hosting tab's id.
            WriteAttributeValue("", 6341, "-tab-hosting", 6341, 12, true);
            // Ends aria-labelledby for the hosting panel.
            EndWriteAttribute();
            // The hidden attribute keeps this panel out of view until it is revealed; the same
            // holds for the mail and start panels.
            WriteLiteral(" data-workspace-panel=\"hosting\" hidden>\n                <h2 class=\"tool-group-title\">Hosting & DNS</h2><div class=\"workspace-tool-grid\">\n                    ");
#nullable restore
#line 49 "/Views/Shared/_DomainWorkspace.cshtml"
               // Same Hosting Settings target as on the dashboard, shown here with a different
               // color argument.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Hosting Settings", appUrl, "sliders", "blue")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 50 "/Views/Shared/_DomainWorkspace.cshtml"
               // Same filtered DNS link as on the dashboard.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("DNS Records", "/SubDomains?domainId=" + domain.Id.ToString(), "network", "green")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 51 "/Views/Shared/_DomainWorkspace.cshtml"
               // Fixed link with no domain filter.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Name Servers", "/NameServers", "globe", "purple")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 52 "/Views/Shared/_DomainWorkspace.cshtml"
               // Fixed link with no domain filter.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("IP Addresses", "/IpAddresses", "network", "blue")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 53 "/Views/Shared/_DomainWorkspace.cshtml"
               // Opens the editor for this domain record.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Domain Settings", "/Domains/Edit/" + domain.Id.ToString(), "sliders", "purple")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    ");
#nullable restore
#line 54 "/Views/Shared/_DomainWorkspace.cshtml"
               // Repeats the dashboard's Hosting Folders card.
               Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Hosting Folders", "/HostingFolders", "folder", "green")));

#line default
#line hidden
#nullable disable
            // The Websites heading is written even when the list below is empty.
            WriteLiteral("\n                </div><h2 class=\"tool-group-title\">Websites</h2>\n");
#nullable restore
#line 56 "/Views/Shared/_DomainWorkspace.cshtml"
                 // Unlike the single-app links above, this lists every application; with none, it
                 // writes nothing and the empty-state check below takes over.
                 foreach (var website in Model.Applications)
                {

#line default
#line hidden
#nullable disable
            // Each website gets one row that holds its facts and its links.
            WriteLiteral(" <div class=\"workspace-app\"><div><strong>");
#nullable restore
#line 57 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                 // BindingHost is shown as encoded text.
                                                                 Write(website.BindingHost);

#line default
#line hidden
#nullable disable
            // Opens the caption for platform, port and deployment status.
            WriteLiteral("</strong><small>");
#nullable restore
#line 57 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                          // Platform is shown for every website, not only the
                                                                                          // first.
                                                                                          Write(website.Platform);

#line default
#line hidden
#nullable disable
            // The middle dot separates the caption fields.
            WriteLiteral(" · HTTP ");
#nullable restore
#line 57 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                  // HttpPort is written as text, for example "HTTP
                                                                                                                  // 8080".
                                                                                                                  Write(website.HttpPort);

#line default
#line hidden
#nullable disable
            // Separator before the deployment status.
            WriteLiteral(" · ");
#nullable restore
#line 57 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                       // DeploymentStatus is shown as stored.
                                                                                                                                       Write(website.DeploymentStatus);

#line default
#line hidden
#nullable disable
            // Opens the row's Edit link.
            WriteLiteral("</small></div><a class=\"btn secondary\"");
            // Fixed path plus the website id.
            BeginWriteAttribute("href", " href=\"", 7627, "\"", 7663, 2);
            // Fixed prefix of the Edit link.
            WriteAttributeValue("", 7634, "/HostingApps/Edit/", 7634, 18, true);
#nullable restore
#line 57 "/Views/Shared/_DomainWorkspace.cshtml"
// For example "/HostingApps/Edit/12" for website 12.
WriteAttributeValue("", 7652, website.Id, 7652, 11, false);

#line default
#line hidden
#nullable disable
            // Ends the Edit link's href.
            EndWriteAttribute();
            // Opens the Files link.
            WriteLiteral(">Edit</a><a");
            // Fixed path plus the website id.
            BeginWriteAttribute("href", " href=\"", 7675, "\"", 7709, 2);
            WriteAttributeValue("", 7682, "/WebFiles/Index/", 7682, 16, true);
#nullable restore
#line 57 "/Views/Shared/_DomainWorkspace.cshtml"
// Builds for example "/WebFiles/Index/12".
WriteAttributeValue("", 7698, website.Id, 7698, 11, false);

#line default
#line hidden
#nullable disable
            // Ends the Files link's href.
            EndWriteAttribute();
            // The Files link has no class, unlike the Edit button.
            WriteLiteral(">Files</a>");
#nullable restore
#line 57 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                 // The _OperationLinks partial receives a
                                                                                                                                                 // ResourceActions value holding the "Websites" name,
                                                                                                                                                 // the website id and four action names.
                                                                                                                                                 Write(await Html.PartialAsync("_OperationLinks", new PelmeFen.Models.ResourceActions("Websites", website.Id, "configure", "start", "stop", "status")));

#line default
#line hidden
#nullable disable
            // Closes the row; the trailing space separates one row from the next.
            WriteLiteral("</div> ");
#nullable restore
#line 57 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                                                                                        }

#line default
#line hidden
#nullable disable
#nullable restore
#line 58 "/Views/Shared/_DomainWorkspace.cshtml"
                 // Pairs with the loop above: exactly one of the two writes something, the rows or
                 // this message.
                 if (Model.Applications.Count == 0)
                {

#line default
#line hidden
#nullable disable
            // Empty-state message with an inline link to create hosting.
            WriteLiteral(" <p class=\"muted\">No website registered. <a");
            // Fixed path plus the domain id.
            BeginWriteAttribute("href", " href=\"", 7949, "\"", 7991, 2);
            // Fixed prefix of the create-hosting link.
            WriteAttributeValue("", 7956, "/Hosting/Create?domainId=", 7956, 25, true);
#nullable restore
#line 58 "/Views/Shared/_DomainWorkspace.cshtml"
// Builds for example "/Hosting/Create?domainId=7".
WriteAttributeValue("", 7981, domain.Id, 7981, 10, false);

#line default
#line hidden
#nullable disable
            // Ends the create-hosting href.
            EndWriteAttribute();
            // Ends the empty-state message.
            WriteLiteral(">Create hosting</a> to get started.</p> ");
#nullable restore
#line 58 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                } 
                
#line default
#line hidden
#nullable disable
            // Closes the hosting panel and opens the mail panel.
            WriteLiteral("            </section>\n            <section role=\"tabpanel\"");
            // Mail panel id, built from the prefix and "-panel-mail".
            BeginWriteAttribute("id", " id=\"", 8093, "\"", 8116, 2);
#nullable restore
#line 60 "/Views/Shared/_DomainWorkspace.cshtml"
// Per-domain prefix for the mail panel id.
WriteAttributeValue("", 8098, prefix, 8098, 7, false);

#line default
#line hidden
#nullable disable
            // Must match the "mail" key in the tab loop.
            WriteAttributeValue("", 8105, "-panel-mail", 8105, 11, true);
            // Ends the mail panel id.
            EndWriteAttribute();
            // Points back to the mail tab.
            BeginWriteAttribute("aria-labelledby", " aria-labelledby=\"", 8117, "\"", 8151, 2);
#nullable restore
#line 60 "/Views/Shared/_DomainWorkspace.cshtml"
// Same prefix as the mail tab's id.
WriteAttributeValue("", 8135, prefix, 8135, 7, false);

#line default
#line hidden
#nullable disable
            // Pairs with the mail tab's id.
            WriteAttributeValue("", 8142, "-tab-mail", 8142, 9, true);
            // Ends aria-labelledby for the mail panel.
            EndWriteAttribute();
            // Hidden at first, like every panel except the dashboard.
            WriteLiteral(" data-workspace-panel=\"mail\" hidden><h2 class=\"tool-group-title\">Mail</h2><div class=\"workspace-tool-grid\">\n                ");
#nullable restore
#line 62 "/Views/Shared/_DomainWorkspace.cshtml"
           // Lists the email accounts filtered by this domain's id.
           Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Email Accounts", "/Emails?domainId=" + domain.Id.ToString(), "mail", "blue")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                ");
#nullable restore
#line 63 "/Views/Shared/_DomainWorkspace.cshtml"
           // Opens account creation for this domain.
           Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Create Email Account", "/Emails/Create?domainId=" + domain.Id.ToString(), "mail", "green")));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                ");
#nullable restore
#line 64 "/Views/Shared/_DomainWorkspace.cshtml"
           // Mail settings reuse the domain details page.
           Write(await Html.PartialAsync("_WorkspaceTool", new PelmeFen.Models.WorkspaceTool("Mail Domain Settings", "/Domains/Details/" + domain.Id.ToString(), "sliders", "purple")));

#line default
#line hidden
#nullable disable
            // Summary line after the mail tool grid.
            WriteLiteral("\n                </div><p class=\"muted\">");
#nullable restore
#line 65 "/Views/Shared/_DomainWorkspace.cshtml"
                                  // Third place the mailbox count appears.
                                  Write(Model.Mailboxes.Count);

#line default
#line hidden
#nullable disable
            // Joins the count to the domain name in the summary sentence.
            WriteLiteral(" saved email account(s) for ");
#nullable restore
#line 65 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                      // Encoded domain name at the end of the summary.
                                                                                      Write(domain.DomainName);

#line default
#line hidden
#nullable disable
            // Closes the mail panel and opens the Get Started panel.
            WriteLiteral(".</p></section>\n            <section role=\"tabpanel\"");
            // Start panel id, built from the prefix and "-panel-start".
            BeginWriteAttribute("id", " id=\"", 8871, "\"", 8895, 2);
#nullable restore
#line 66 "/Views/Shared/_DomainWorkspace.cshtml"
// Per-domain prefix for the start panel id.
WriteAttributeValue("", 8876, prefix, 8876, 7, false);

#line default
#line hidden
#nullable disable
            // Must match the "start" key in the tab loop.
            WriteAttributeValue("", 8883, "-panel-start", 8883, 12, true);
            // Ends the start panel id.
            EndWriteAttribute();
            // Points back to the start tab.
            BeginWriteAttribute("aria-labelledby", " aria-labelledby=\"", 8896, "\"", 8931, 2);
#nullable restore
#line 66 "/Views/Shared/_DomainWorkspace.cshtml"
// Same prefix as the start tab's id.
WriteAttributeValue("", 8914, prefix, 8914, 7, false);

#line default
#line hidden
#nullable disable
            // Pairs with the start tab's id.
            WriteAttributeValue("", 8921, "-tab-start", 8921, 10, true);
            // Ends aria-labelledby for the start panel.
            EndWriteAttribute();
            // Hidden at first; it opens with the primary setup button.
            WriteLiteral(" data-workspace-panel=\"start\" hidden><h2 class=\"tool-group-title\">Get Started</h2><p><a class=\"btn\"");
            // Single-part href filled by the expression below.
            BeginWriteAttribute("href", " href=\"", 9031, "\"", 9149, 1);
#nullable restore
#line 67 "/Views/Shared/_DomainWorkspace.cshtml"
// Uses the same choice of target as the setup bar at the top, so both buttons lead to the same
// place.
WriteAttributeValue("", 9038, Model.SetupNeedsContinuation ? "/DomainSetup/Details/" + Model.SetupId.ToString() : "/DomainSetup/Create?domainId=" + domain.Id.ToString(), 9038, 111, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // Ends the setup button's opening tag.
            WriteLiteral(">");
#nullable restore
#line 67 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                                                                                                                                                     // Longer labels than the top bar, chosen by the same
                                                                                                                                                                                                                                                                                                     // flag.
                                                                                                                                                                                                                                                                                                     Write(Model.SetupNeedsContinuation ? "Continue pending configuration" : "Full configuration");

#line default
#line hidden
#nullable disable
            // The checklist steps follow in the order below.
            WriteLiteral("</a></p><ol class=\"workspace-checklist\"><li><a");
            // Fixed path plus the domain id.
            BeginWriteAttribute("href", " href=\"", 9282, "\"", 9324, 2);
            // Fixed prefix of the first checklist link.
            WriteAttributeValue("", 9289, "/Hosting/Create?domainId=", 9289, 25, true);
#nullable restore
#line 67 "/Views/Shared/_DomainWorkspace.cshtml"
// Domain-scoped hosting creation link.
WriteAttributeValue("", 9314, domain.Id, 9314, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // Ends the first step and opens the DNS step's link.
            WriteLiteral(">Create hosting</a> and configure the website on your server.</li><li><a");
            // Fixed path plus the domain id.
            BeginWriteAttribute("href", " href=\"", 9397, "\"", 9435, 2);
            // Fixed prefix of the DNS step's link.
            WriteAttributeValue("", 9404, "/SubDomains?domainId=", 9404, 21, true);
#nullable restore
#line 67 "/Views/Shared/_DomainWorkspace.cshtml"
// Domain-scoped DNS records link.
WriteAttributeValue("", 9425, domain.Id, 9425, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // Ends the DNS step and opens the upload step's link.
            WriteLiteral(">Point DNS records</a> to your hosting IP address.</li><li><a");
            // Single-part href taken from fileUrl.
            BeginWriteAttribute("href", " href=\"", 9497, "\"", 9512, 1);
#nullable restore
#line 67 "/Views/Shared/_DomainWorkspace.cshtml"
// Falls back to hosting creation when there is no app.
WriteAttributeValue("", 9504, fileUrl, 9504, 8, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // Ends the upload step and opens the SSL step's link.
            WriteLiteral(">Upload your website files</a> to its hosting directory.</li><li><a");
            // Single-part href taken from sslUrl.
            BeginWriteAttribute("href", " href=\"", 9580, "\"", 9594, 1);
#nullable restore
#line 67 "/Views/Shared/_DomainWorkspace.cshtml"
// Let's Encrypt page for the first app, or the certificate list when there is none.
WriteAttributeValue("", 9587, sslUrl, 9587, 7, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // Ends the SSL step and opens the email step's link.
            WriteLiteral(">Secure your website with Let\'s Encrypt</a> or import a certificate.</li><li><a");
            // Fixed path plus the domain id.
            BeginWriteAttribute("href", " href=\"", 9674, "\"", 9715, 2);
            // Fixed prefix of the email step's link.
            WriteAttributeValue("", 9681, "/Emails/Create?domainId=", 9681, 24, true);
#nullable restore
#line 67 "/Views/Shared/_DomainWorkspace.cshtml"
// Domain-scoped email creation link.
WriteAttributeValue("", 9705, domain.Id, 9705, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // Closes the tab area and opens the footer with hosting facts.
            WriteLiteral(">Create an email account</a> for your domain.</li></ol></section>\n        </div>\n        <footer class=\"webspace-footer\"><span>Website at <a");
            // The footer's path links to fileUrl.
            BeginWriteAttribute("href", " href=\"", 9856, "\"", 9871, 1);
#nullable restore
#line 69 "/Views/Shared/_DomainWorkspace.cshtml"
// Same fallback link as the Files card.
WriteAttributeValue("", 9863, fileUrl, 9863, 8, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // Ends the footer link's opening tag.
            WriteLiteral(">");
#nullable restore
#line 69 "/Views/Shared/_DomainWorkspace.cshtml"
                                                       // The null-conditional test covers both a missing
                                                       // app and a blank path, so app.PhysicalPath is read
                                                       // only when app is not null.
                                                       Write(string.IsNullOrWhiteSpace(app?.PhysicalPath) ? "Not configured" : app.PhysicalPath);

#line default
#line hidden
#nullable disable
            // Next footer item: the first app's IP address.
            WriteLiteral("</a></span><span>IP address <strong>");
#nullable restore
#line 69 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                              // Same guard pattern: no app, or a null, empty or
                                                                                              // whitespace address, shows "Not assigned".
                                                                                              Write(string.IsNullOrWhiteSpace(app?.RealIpAddress) ? "Not assigned" : app.RealIpAddress);

#line default
#line hidden
#nullable disable
            // Next footer item: the owner.
            WriteLiteral("</strong></span><span>Customer <strong>");
#nullable restore
#line 69 "/Views/Shared/_DomainWorkspace.cshtml"
                                                                                                                                                                    // A blank OwnerName is shown as "Administrator";
                                                                                                                                                                    // this is display text only.
                                                                                                                                                                    Write(string.IsNullOrWhiteSpace(domain.OwnerName) ? "Administrator" : domain.OwnerName);

#line default
#line hidden
#nullable disable
            // Opens the block that holds the settings link and the delete form.
            WriteLiteral("</strong></span><div class=\"domain-settings-link\"><a");
            // Fixed path plus the domain id.
            BeginWriteAttribute("href", " href=\"", 10253, "\"", 10284, 2);
            // Fixed prefix of the settings link.
            WriteAttributeValue("", 10260, "/Domains/Edit/", 10260, 14, true);
#nullable restore
#line 69 "/Views/Shared/_DomainWorkspace.cshtml"
// Builds for example "/Domains/Edit/7".
WriteAttributeValue("", 10274, domain.Id, 10274, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // The delete form is written right after this link.
            WriteLiteral(">Domain settings</a>");
            // Opens a form element handled by tag helpers. The lambda holds the submit button and
            // runs only when the content is requested.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "106fdad212c635e9f2a06e4e3084f40bb7bca8b1f3a5f15503d23bc02b66686647307", async() => {
                // This button is the form's only content.
                WriteLiteral("<button class=\"domain-delete-link\" type=\"submit\">Delete record</button>");
            }
            );
            // CreateTagHelper builds and activates the helper for the current view context before
            // it is added.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            // The helpers run in the order they are added to the context.
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            // Added to the same form so that anything queued for the end of the form is written
            // before it closes.
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // The class attribute is passed through to the output as a plain HTML attribute.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Binds "post" to Method; for a non-GET method, FormTagHelper by default also writes
            // an antiforgery token.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
            // Records the bound attribute on the context; the value comes from the shared static
            // object.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            // Controller and action together decide the form's action URL.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Controller = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            // Posts to the Delete action of the Domains controller.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Action = (string)__tagHelperAttribute_3.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
            // The id route value is written through the RouteValues indexer, so a null dictionary
            // would fail there; this check reports it with a clear message.
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper", "RouteValues"));
            }
            // Starts capturing the id route value as a string.
            BeginWriteTagHelperAttribute();
#nullable restore
#line 70 "/Views/Shared/_DomainWorkspace.cshtml"
                         // Writes the domain id into the capture buffer and not into the page.
                         WriteLiteral(domain.Id);

#line default
#line hidden
#nullable disable
            // Ends the capture; the buffer now holds the id as text, for example "7".
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // Sets the id route value, giving a form action such as /Domains/Delete/7.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.RouteValues["id"] = __tagHelperStringValueBuffer;
            // Also records asp-route-id on the context.
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.RouteValues["id"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Adds the confirm handler last, as a plain HTML attribute.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_4);
            // Runs both helpers, which fill in the form's action, method and any extra fields.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, the button lambda runs here to produce it.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished form element with its attributes and content.
            Write(__tagHelperExecutionContext.Output);
            // End pops this scope and restores the outer context; it pairs with the Begin above.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Closes the footer, the content block and the details element.
            WriteLiteral("</div></footer>\n    </div>\n</details>\r\n\r\n\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The page activator sets these injected properties before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        /// <summary>
        /// Injected URL helper, set by the activator.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        /// <summary>
        /// Injected view component helper, set by the activator.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        /// <summary>
        /// Injected JSON helper, set by the activator.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// Every PartialAsync call above goes through this helper, typed to the same DomainOverview
        /// model as the page.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<PelmeFen.Models.DomainOverview> Html { get; private set; }
    }
}
#pragma warning restore 1591

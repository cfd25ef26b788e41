/*
 * Renders the progress page for one domain setup operation from a DomainSetupPage model, plus
 * ViewBag flags and a TempData message. ExecuteAsync first derives three locals: the next step
 * value, a waiting flag and an unfinished flag. Those values then decide which of the page's parts
 * appear and which buttons are disabled. The page has a header with status and a progress meter,
 * an optional approval form, a one-click continue form, and one list item per step with its own
 * continue or retry form. Every form and the closing script tag go through the same lazily created
 * tag helper scope manager. Each one is begun, given its helpers and attributes, run, written and
 * ended, in that order.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line 1 "/Views/DomainSetup/Details.cshtml"
    using System;
    
    #nullable restore
    #line 3 "/Views/DomainSetup/Details.cshtml"
    using System.Linq;
    
    #nullable disable
    
    #nullable restore
    #line 4 "/Views/DomainSetup/Details.cshtml"
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    
    #nullable disable
    
    #nullable restore
    #line 5 "/Views/DomainSetup/Details.cshtml"
    using PelmeFen;
    
    #nullable disable
    
    #nullable restore
    #line 6 "/Views/DomainSetup/Details.cshtml"
    using PelmeFen.Models;
    
    #nullable disable
    
    #nullable restore
    #line 7 "/Views/DomainSetup/Details.cshtml"
    using PelmeFen.Services;
    
    #nullable disable
    
    #nullable restore
    #line 8 "/Views/DomainSetup/Details.cshtml"
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    
    #nullable disable
    
    #nullable restore
    #line 9 "/Views/DomainSetup/Details.cshtml"
    
    #nullable disable
    
    #nullable restore
    #line 12 "/Views/DomainSetup/Details.cshtml"
    using Microsoft.AspNetCore.Authorization;
    
    #nullable disable
    using Microsoft.AspNetCore.Mvc;

    // Registers the view path as this page's identifier so the view engine can match the page to
    // its view; the model type is fixed to DomainSetupPage, so Model is typed throughout
    // ExecuteAsync.
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/DomainSetup/Details.cshtml")]
    #nullable restore
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_DomainSetup_Details : Microsoft.AspNetCore.Mvc.Razor.RazorPage<PelmeFen.Models.DomainSetupPage>
    #nullable disable
    {
        /// <summary>
        /// One shared method="post" attribute instance, reused by all three forms; its value is
        /// also copied into each FormTagHelper's Method before the helpers run.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Script source attribute for the closing script tag; the leading tilde is resolved
        /// against the application base path by the URL resolution helper attached to that element.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/domain-setup.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        /// <summary>
        /// Holds the context of whichever tag helper element is currently being built; it is
        /// overwritten by each Begin and restored to the enclosing context by each End.
        /// </summary>
        private Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0169
        /// <summary>
        /// Scratch buffer for minimized attributes such as data-setup-next; it receives the empty
        /// captured content and is passed on as a valueless attribute.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Backing field for the scope manager; it stays null until the first tag helper element on
        /// the page asks for it.
        /// </summary>
        private Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Lazily creates the scope manager, wiring it to the page's StartTagHelperWritingScope and
        /// EndTagHelperWritingScope. Child content of a form is then captured in its own buffer
        /// instead of going straight to the response.
        /// </summary>
        private Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    // Created at most once per page instance, so every Begin and End in
                    // ExecuteAsync pushes and pops on the same stack.
                    __backed__tagHelperScopeManager = new Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Runs every tag helper added to an execution context; one runner instance is reused for
        /// all four elements.
        /// </summary>
        private readonly global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Reassigned for each form, so the field only ever holds the helper of the form being
        /// built at the moment.
        /// </summary>
        private Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        private Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        /// <summary>
        /// The script helper gets its Src and AppendVersion set just before it runs, near the end
        /// of ExecuteAsync.
        /// </summary>
        private Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in document order. Output must follow that order, because every
        /// Write and WriteLiteral appends to the current writer and the tag helper scopes swap that
        /// writer in and out.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            #nullable restore
            #line 1 "/Views/DomainSetup/Details.cshtml"
  
    // Sets the page title through ViewData, where a layout can read it.
    ViewData["Title"] = "Domain setup progress";
    // Asks the policy which step comes next for the saved state. The one-click form posts this
    // value as expectedStep, and a negative result disables that form's button.
    var next = DomainSetupPolicy.Next(Model.State);
    // Execution counts as waiting when the worker is pending or approval is still required. A
    // missing ViewBag entry compares unequal to true, so an unset flag counts as false.
    var waiting = ViewBag.WorkerPending == true || ViewBag.ApprovalRequired == true;
    // True when at least one requested step is Pending, Failed or Blocked. Steps that were not
    // requested never count, so a setup whose only leftovers are unrequested steps hides the
    // one-click form.
    var unfinished = Model.State.Steps.Any(x => DomainSetupService.IsRequested(Model.State.Settings, x.Key) && (x.Status is "Pending" or "Failed" or "Blocked"));

            #line default
            #line hidden
#nullable disable

            // Opens the root container and begins its status URL attribute; the operation id is
            // appended directly after the fixed path.
            WriteLiteral("<div class=\"page\" data-domain-setup data-status-url=\"/DomainSetup/Status/");
            #nullable restore
            #line 9 "/Views/DomainSetup/Details.cshtml"
                                                                   // Write HTML-encodes the id, so an id with quotes
                                                                   // cannot break out of the attribute.
                                                                   Write(Model.Operation.Id);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("\" data-execution-available=\"");
            #nullable restore
            #line 9 "/Views/DomainSetup/Details.cshtml"
                                                                                             // bool.ToString gives "True" or "False"; lowercasing
                                                                                             // makes the attribute read "true" or "false".
                                                                                             // Example: worker pending makes waiting true, so
                                                                                             // this writes "false".
                                                                                             Write((!waiting).ToString().ToLowerInvariant());

            #line default
            #line hidden
#nullable disable

            WriteLiteral("\" data-auto-run=\"");
            #nullable restore
            #line 9 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                        // AutoRun compares against true, so an absent or
                                                                                                                                                        // non-true ViewBag value renders "false".
                                                                                                                                                        Write((ViewBag.AutoRun == true).ToString().ToLowerInvariant());

            #line default
            #line hidden
#nullable disable

            WriteLiteral("\">\n<h1>Setting up ");
            #nullable restore
            #line 10 "/Views/DomainSetup/Details.cshtml"
       // Domain name shown in the heading, HTML-encoded by Write.
       Write(Model.State.Settings.DomainName);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</h1><p>Only selected services run. Completed work is retained. · <strong data-setup-status>");
            #nullable restore
            #line 10 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                              // The operation's status text sits inside an element
                                                                                                                                              // marked data-setup-status.
                                                                                                                                              Write(Model.Operation.Status);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</strong></p>\n<progress data-setup-meter");
            // The progress maximum is the count of all steps, including ones that were not
            // requested.
            BeginWriteAttribute("max", " max=\"", 804, "\"", 834, 1);
            WriteAttributeValue("", 810, 
            #nullable restore
#line 11 "/Views/DomainSetup/Details.cshtml"
Model.State.Steps.Count

            #line default
            #line hidden
#nullable disable
            , 810, 24, false);
            EndWriteAttribute();
            // The progress value counts only steps whose status is exactly "Succeeded". Example:
            // five steps with two succeeded renders value 2 of max 5; Failed and Blocked steps add
            // nothing.
            BeginWriteAttribute("value", " value=\"", 835, "\"", 893, 1);
            WriteAttributeValue("", 843, 
            #nullable restore
#line 11 "/Views/DomainSetup/Details.cshtml"
Model.State.Steps.Count(x => x.Status == "Succeeded")

            #line default
            #line hidden
#nullable disable
            , 843, 50, false);
            EndWriteAttribute();
            // Closes the meter and opens an alert paragraph that carries any one-off message.
            WriteLiteral(" aria-label=\"Setup progress\" style=\"width:100%\"></progress>\n<p class=\"validation-errors\" data-setup-error role=\"alert\">");
            #nullable restore
#line 12 "/Views/DomainSetup/Details.cshtml"
                                                              // Reading TempData marks the message for removal at
                                                              // the end of the request, so it shows on this render
                                                              // and not on later ones.
                                                              Write(TempData["Message"]);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</p>\n");
            #nullable restore
#line 13 "/Views/DomainSetup/Details.cshtml"
 // The worker note appears only when WorkerPending is exactly true; this check is independent of
 // the approval branch below, so both can show together.
 if (ViewBag.WorkerPending == true) { 

            #line default
            #line hidden
#nullable disable

            // Static notice with a fixed link to the hosting worker section of the server setup
            // page.
            WriteLiteral("<p class=\"note\">Pending work is saved. Execution is blocked because the protected local worker is not enabled. <a class=\"btn secondary\" href=\"/ServerSetup#hosting-worker\">Execution status / saved setups</a></p>");
            #nullable restore
#line 13 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                                                                                                                         }

            #line default
            #line hidden
#nullable disable

            #nullable restore
#line 14 "/Views/DomainSetup/Details.cshtml"
 // The approval card takes priority; the "approved by" note below is written only when no approval
 // is required and ApprovedOn has a value.
 if (ViewBag.ApprovalRequired == true) { 

            #line default
            #line hidden
#nullable disable

            // Opens the approval card and starts the bold domain name line.
            WriteLiteral("<section class=\"card\" data-domain-approval><h2>Approve this domain setup</h2><p><strong>");
            #nullable restore
#line 15 "/Views/DomainSetup/Details.cshtml"
                         Write(Model.State.Settings.DomainName);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</strong> · ");
            #nullable restore
#line 15 "/Views/DomainSetup/Details.cshtml"
                                                                              // Lists the titles of requested steps except the one
                                                                              // keyed "domain", comma-separated. Example: if
                                                                              // domain, A and B are requested, this writes "A, B";
                                                                              // if only domain is requested, nothing follows the
                                                                              // separator.
                                                                              Write(string.Join(", ", Model.State.Steps.Where(x => DomainSetupService.IsRequested(Model.State.Settings, x.Key) && x.Key!="domain").Select(x => x.Title)));

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</p><p>Hosting directory: ");
            #nullable restore
#line 15 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                                                                                                                                      // Hosting directory taken from the saved state,
                                                                                                                                                                                                                                                                      // HTML-encoded.
                                                                                                                                                                                                                                                                      Write(Model.State.HostingPath);

            #line default
            #line hidden
#nullable disable

            WriteLiteral(" · IP: ");
            #nullable restore
#line 15 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                                                         // The address printed after "IP:" comes from the
                                                                                                                                                                                         // WebsiteAddress setting.
                                                                                                                                                                                         Write(Model.State.Settings.WebsiteAddress);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</p>");
            // Begins the approval form element. The delegate renders its body only when the runner
            // asks for content, so everything inside executes later, during SetOutputContentAsync.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "7f4bc1245fdfcfb4ba5cb4f86b5faac4e8fa69d7f6ad89d654f0da29866e9e7811166", async() => {
                // Writes an antiforgery token field inside the form body.
                Write(Html.AntiForgeryToken());
                // The hidden requestId carries the saved settings' request id back with the
                // approval post.
                WriteLiteral("<input name=\"requestId\" type=\"hidden\"");
                BeginWriteAttribute("value", " value=\"", 1852, "\"", 1891, 1);
                WriteAttributeValue("", 1860, 
                #nullable restore
#line 17 "/Views/DomainSetup/Details.cshtml"
Model.State.Settings.RequestId

                #line default
                #line hidden
#nullable disable
                , 1860, 31, false);
                EndWriteAttribute();
                // The required checkbox must be ticked in the browser before the form submits; its
                // posted value is "true".
                WriteLiteral("/><label><input name=\"approveDomain\" type=\"checkbox\" value=\"true\" required/> I approve only the selected services for ");
                #nullable restore
#line 17 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                                                                                                                                    Write(Model.State.Settings.DomainName);

                #line default
                #line hidden
#nullable disable
                // Empty status paragraph that receives the approval result; nothing in this page
                // fills it.
                WriteLiteral(".</label><button class=\"btn\" type=\"submit\">Approve this domain and continue</button><p data-domain-approval-result role=\"status\"></p>");
            }
            );
            // Attaches a fresh FormTagHelper to this form's context; RenderAtEndOfFormTagHelper is
            // attached next so content queued for the form's end is emitted before it closes.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Copies "post" from the shared attribute into the helper and also records it on the
            // context so it appears in the output.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // Builds the action from two parts, a fixed path plus the operation id; for example id
            // 42 gives "/DomainSetup/ApproveDomain/42".
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "action", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            AddHtmlAttributeValue("", 1717, "/DomainSetup/ApproveDomain/", 1717, 27, true);
            #nullable restore
#line 16 "/Views/DomainSetup/Details.cshtml"
AddHtmlAttributeValue("", 1744, Model.Operation.Id, 1744, 19, false);

            #line default
            #line hidden
#nullable disable
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            // Captures empty content for a valueless attribute; the buffer ends up as an empty
            // string.
            BeginWriteTagHelperAttribute();
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // Adds data-domain-approval-form as a minimized attribute, so it renders with no
            // value.
            __tagHelperExecutionContext.AddHtmlAttribute("data-domain-approval-form", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
            // Runs the attached helpers, which can rewrite the tag and its attributes.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper supplied its own content, the body delegate is executed now to produce
            // the form's inner markup.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished form, start tag, body and end tag, to the page.
            Write(__tagHelperExecutionContext.Output);
            // Pops this form's scope and restores the previous context before the card is closed.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("</section>");
            #nullable restore
#line 18 "/Views/DomainSetup/Details.cshtml"
     } 
    else if (Model.State.ApprovedOn.HasValue)
    { 

            #line default
            #line hidden
#nullable disable

            // Shown only when no approval is pending and an approval time exists.
            WriteLiteral("<p class=\"note\">Domain setup approved by ");
            #nullable restore
#line 20 "/Views/DomainSetup/Details.cshtml"
                                Write(Model.State.ApprovedBy);

            #line default
            #line hidden
#nullable disable

            WriteLiteral(" on ");
            #nullable restore
#line 20 "/Views/DomainSetup/Details.cshtml"
                                                          // The "u" format writes a sortable date and time
                                                          // ending in Z.
                                                          Write(Model.State.ApprovedOn.Value.ToString("u"));

            #line default
            #line hidden
#nullable disable

            WriteLiteral(". Approval applies only to these saved selections.</p>");
            #nullable restore
#line 20 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                           }

            #line default
            #line hidden
#nullable disable

            // The one-click card is always written; only the form inside it can be hidden.
            WriteLiteral("<section class=\"card\"><h2>One-click full configuration</h2><p>Continue ready selected steps in dependency order. Failed steps need an approved retry; dependent steps wait.</p>\n");
            // Begins the one-click form; like the approval form, its body runs only when the
            // runner requests content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "7f4bc1245fdfcfb4ba5cb4f86b5faac4e8fa69d7f6ad89d654f0da29866e9e7816528", async() => {
                WriteLiteral("\n");
                Write(Html.AntiForgeryToken());
                // expectedStep posts back the next value computed at render time.
                WriteLiteral("<input name=\"expectedStep\" type=\"hidden\"");
                BeginWriteAttribute("value", " value=\"", 2751, "\"", 2764, 1);
                WriteAttributeValue("", 2759, 
                #nullable restore
#line 24 "/Views/DomainSetup/Details.cshtml"
next

                #line default
                #line hidden
#nullable disable
                , 2759, 5, false);
                EndWriteAttribute();
                WriteLiteral("/>\n");
                #nullable restore
#line 25 "/Views/DomainSetup/Details.cshtml"
 // The admin password field appears only while the step keyed "maildomain" is exactly Pending; a
 // Failed one adds no field here and relies on the per-step form.
 if (Model.State.Steps.Any(x => x.Key=="maildomain" && x.Status=="Pending")) { 

                #line default
                #line hidden
#nullable disable

                // Length 12 to 128 and required are enforced by the browser only.
                WriteLiteral("<label>Mail administrator password<input name=\"adminPassword\" type=\"password\" autocomplete=\"new-password\" minlength=\"12\" maxlength=\"128\" required/></label>");
                #nullable restore
#line 25 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                                                                                                 }

                #line default
                #line hidden
#nullable disable

                #nullable restore
#line 26 "/Views/DomainSetup/Details.cshtml"
 // Same rule for the "mailbox" step, using the field name mailboxPassword.
 if (Model.State.Steps.Any(x => x.Key=="mailbox" && x.Status=="Pending")) { 

                #line default
                #line hidden
#nullable disable

                WriteLiteral("<label>Mailbox password<input name=\"mailboxPassword\" type=\"password\" autocomplete=\"new-password\" minlength=\"12\" maxlength=\"128\" required/></label>");
                #nullable restore
#line 26 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                                                                        }

                #line default
                #line hidden
#nullable disable

                WriteLiteral("<button type=\"submit\" class=\"btn\"");
                // Razor drops a boolean attribute whose value is false and writes
                // disabled="disabled" when true. Example: waiting false and next -1 still disables
                // the button.
                BeginWriteAttribute("disabled", " disabled=\"", 3247, "\"", 3276, 1);
                WriteAttributeValue("", 3258, 
                #nullable restore
#line 27 "/Views/DomainSetup/Details.cshtml"
waiting||next<0

                #line default
                #line hidden
#nullable disable
                , 3258, 18, false);
                EndWriteAttribute();
                WriteLiteral(">Continue all ready steps</button>");
            }
            );
            // Same helper wiring as the approval form: a new FormTagHelper and end-of-form helper
            // for this element.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "action", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Action is "/DomainSetup/Next/" plus the operation id.
            AddHtmlAttributeValue("", 2607, "/DomainSetup/Next/", 2607, 18, true);
            #nullable restore
#line 22 "/Views/DomainSetup/Details.cshtml"
AddHtmlAttributeValue("", 2625, Model.Operation.Id, 2625, 19, false);

            #line default
            #line hidden
#nullable disable
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            BeginWriteTagHelperAttribute();
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // Valueless data-setup-next marker on the form.
            __tagHelperExecutionContext.AddHtmlAttribute("data-setup-next", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
            // hidden is written only when unfinished is false, so the form disappears once no
            // requested step is Pending, Failed or Blocked.
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "hidden", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            AddHtmlAttributeValue("", 2670, 
            #nullable restore
#line 22 "/Views/DomainSetup/Details.cshtml"
                                               !unfinished

            #line default
            #line hidden
#nullable disable
            , 2670, 14, false);
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            // Runs helpers, renders the body if untouched, writes the form and pops the scope, in
            // the same order as before.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Closes the card and opens the live region list, so changes in the list are announced
            // politely.
            WriteLiteral("</section>\n<ol class=\"setup-steps\" aria-live=\"polite\">\n");
            #nullable restore
#line 31 "/Views/DomainSetup/Details.cshtml"
 // The policy is evaluated per step against the whole state; its Requested, Dependencies,
 // BlockedReason, CanContinue and CanRetry drive the rest of the item.
 foreach (var step in Model.State.Steps) { var policy=DomainSetupPolicy.For(Model.State, step); 

            #line default
            #line hidden
#nullable disable

            WriteLiteral("<li data-setup-step");
            // The item id is "step-" followed by the key, which the dependency links below target.
            BeginWriteAttribute("id", " id=\"", 3483, "\"", 3502, 2);
            WriteAttributeValue("", 3488, "step-", 3488, 5, true);
            WriteAttributeValue("", 3493, 
            #nullable restore
#line 31 "/Views/DomainSetup/Details.cshtml"
                      step.Key

            #line default
            #line hidden
#nullable disable
            , 3493, 9, false);
            EndWriteAttribute();
            // Unrequested steps are hidden unless they already succeeded. Example: an unrequested
            // step with status "Succeeded" stays visible.
            BeginWriteAttribute("hidden", " hidden=\"", 3503, "\"", 3558, 1);
            WriteAttributeValue("", 3512, 
            #nullable restore
#line 31 "/Views/DomainSetup/Details.cshtml"
                                                                    !policy.Requested && step.Status!="Succeeded"

            #line default
            #line hidden
#nullable disable
            , 3512, 46, false);
            EndWriteAttribute();
            WriteLiteral(">\n<strong>");
            #nullable restore
#line 32 "/Views/DomainSetup/Details.cshtml"
 // Title, status and message of the step, each HTML-encoded by Write.
 Write(step.Title);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</strong> — <span data-step-status>");
            #nullable restore
#line 32 "/Views/DomainSetup/Details.cshtml"
                                              Write(step.Status);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</span><p data-step-message>");
            #nullable restore
#line 32 "/Views/DomainSetup/Details.cshtml"
                                                                   Write(step.Message);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</p>\n");
            #nullable restore
#line 33 "/Views/DomainSetup/Details.cshtml"
 // The "Requires" line is written only when the step has at least one dependency.
 if (policy.Dependencies.Length>0) { 

            #line default
            #line hidden
#nullable disable

            WriteLiteral("<p>Requires: ");
            #nullable restore
#line 34 "/Views/DomainSetup/Details.cshtml"
                      // Each dependency key becomes a link to that step's item id.
                      foreach (var key in policy.Dependencies) { 

            #line default
            #line hidden
#nullable disable

            WriteLiteral("<a");
            BeginWriteAttribute("href", " href=\"", 3763, "\"", 3780, 2);
            WriteAttributeValue("", 3770, "#step-", 3770, 6, true);
            WriteAttributeValue("", 3776, 
            #nullable restore
#line 34 "/Views/DomainSetup/Details.cshtml"
                                                key

            #line default
            #line hidden
#nullable disable
            , 3776, 4, false);
            EndWriteAttribute();
            WriteLiteral(">");
            #nullable restore
#line 34 "/Views/DomainSetup/Details.cshtml"
                                                                           // The title is looked up by key; First throws if no
                                                                           // step has that key, so every dependency must name
                                                                           // an existing step.
                                                                           Write(Model.State.Steps.First(x => x.Key == key).Title);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</a>");
            // A separator follows every link, the last one included.
            WriteLiteral(" · ");
            #nullable restore
#line 34 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                    }

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</p>");
            #nullable restore
#line 34 "/Views/DomainSetup/Details.cshtml"
                                                                                                       }

            #line default
            #line hidden
#nullable disable

            // Muted line explaining why a step cannot proceed.
            WriteLiteral("<p data-step-blocked class=\"muted\">");
            #nullable restore
#line 35 "/Views/DomainSetup/Details.cshtml"
                                           // While waiting, requested steps that have not
                                           // succeeded show the worker message instead of the
                                           // policy's reason; otherwise BlockedReason is written,
                                           // and a null reason writes nothing.
                                           Write(waiting && policy.Requested && step.Status != "Succeeded" ? "Execution worker is not enabled." : policy.BlockedReason);

            #line default
            #line hidden
#nullable disable

            WriteLiteral("</p>\n");
            #nullable restore
#line 36 "/Views/DomainSetup/Details.cshtml"
 // The step keyed "domain" never gets its own form.
 if (step.Key != "domain") { 

            #line default
            #line hidden
#nullable disable

            // Begins the per-step form. A new scope is pushed for each loop pass, so each step
            // gets its own context and helpers.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "7f4bc1245fdfcfb4ba5cb4f86b5faac4e8fa69d7f6ad89d654f0da29866e9e7827483", async() => {
                WriteLiteral("\n");
                Write(Html.AntiForgeryToken());
                // The hidden stepKey tells the server which step to continue or retry.
                WriteLiteral("<input name=\"stepKey\" type=\"hidden\"");
                BeginWriteAttribute("value", " value=\"", 4241, "\"", 4258, 1);
                WriteAttributeValue("", 4249, 
                #nullable restore
#line 38 "/Views/DomainSetup/Details.cshtml"
step.Key

                #line default
                #line hidden
#nullable disable
                , 4249, 9, false);
                EndWriteAttribute();
                WriteLiteral("/>\n");
                #nullable restore
#line 39 "/Views/DomainSetup/Details.cshtml"
 // Only the mail steps ask for a password here.
 if (step.Key is "maildomain" or "mailbox") { 

                #line default
                #line hidden
#nullable disable

                WriteLiteral("<label>New password<input");
                // The field name depends on the key: "maildomain" posts adminPassword, otherwise
                // mailboxPassword, matching the names used in the one-click form.
                BeginWriteAttribute("name", " name=\"", 4330, "\"", 4396, 1);
                WriteAttributeValue("", 4337, 
                #nullable restore
#line 39 "/Views/DomainSetup/Details.cshtml"
                                step.Key=="maildomain" ? "adminPassword" : "mailboxPassword"

                #line default
                #line hidden
#nullable disable
                , 4337, 59, false);
                EndWriteAttribute();
                WriteLiteral(" type=\"password\" autocomplete=\"new-password\" minlength=\"12\" maxlength=\"128\" required/></label>");
                #nullable restore
#line 39 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                                                                                                                                                       }

                #line default
                #line hidden
#nullable disable

                WriteLiteral("<label data-step-retry-consent");
                // The retry consent label is hidden unless the policy allows a retry.
                BeginWriteAttribute("hidden", " hidden=\"", 4523, "\"", 4551, 1);
                WriteAttributeValue("", 4532, 
                #nullable restore
#line 40 "/Views/DomainSetup/Details.cshtml"
                                          !policy.CanRetry

                #line default
                #line hidden
#nullable disable
                , 4532, 19, false);
                EndWriteAttribute();
                WriteLiteral("><input name=\"approveRetry\" type=\"checkbox\" value=\"true\"");
                // The consent checkbox is required only when a retry is possible; when CanRetry is
                // false the attribute is dropped entirely.
                BeginWriteAttribute("required", " required=\"", 4608, "\"", 4635, 1);
                WriteAttributeValue("", 4619, 
                #nullable restore
#line 40 "/Views/DomainSetup/Details.cshtml"
                                                                      policy.CanRetry

                #line default
                #line hidden
#nullable disable
                , 4619, 16, false);
                EndWriteAttribute();
                WriteLiteral("/> I reviewed partial changes and approve retrying this item.</label>\n<button class=\"btn secondary\" type=\"submit\"");
                // The button is disabled while waiting, or when the policy allows neither
                // continuing nor retrying.
                BeginWriteAttribute("disabled", " disabled=\"", 4749, "\"", 4811, 1);
                WriteAttributeValue("", 4760, 
                #nullable restore
#line 41 "/Views/DomainSetup/Details.cshtml"
waiting || (!policy.CanContinue && !policy.CanRetry)

                #line default
                #line hidden
#nullable disable
                , 4760, 51, false);
                EndWriteAttribute();
                WriteLiteral(">");
                #nullable restore
#line 41 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                                                                                                                       // The label says retry for Failed or Blocked steps
                                                                                                                                                                                                                                                       // and continue for any other status; the form posts
                                                                                                                                                                                                                                                       // to the same action either way.
                                                                                                                                                                                                                                                       Write(step.Status is "Failed" or "Blocked" ? "Retry this item" : "Continue this item");

                #line default
                #line hidden
#nullable disable

                WriteLiteral("</button>");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "action", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Action is "/DomainSetup/ContinueStep/" plus the operation id, shared by every step;
            // stepKey tells the steps apart.
            AddHtmlAttributeValue("", 4057, "/DomainSetup/ContinueStep/", 4057, 26, true);
            #nullable restore
#line 37 "/Views/DomainSetup/Details.cshtml"
AddHtmlAttributeValue("", 4083, Model.Operation.Id, 4083, 19, false);

            #line default
            #line hidden
#nullable disable
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            BeginWriteTagHelperAttribute();
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __tagHelperExecutionContext.AddHtmlAttribute("data-setup-step-form", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
            // The form is hidden for unrequested or already succeeded steps, the reverse of the
            // visibility rule on the list item.
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "hidden", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            AddHtmlAttributeValue("", 4133, 
            #nullable restore
#line 37 "/Views/DomainSetup/Details.cshtml"
                                                                     !policy.Requested || step.Status=="Succeeded"

            #line default
            #line hidden
#nullable disable
            , 4133, 46, false);
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            #nullable restore
#line 42 "/Views/DomainSetup/Details.cshtml"
 } 

            #line default
            #line hidden
#nullable disable

            // Every step, the domain step included, ends with a link to its own settings page
            // taken from step.Link.
            WriteLiteral("<a");
            BeginWriteAttribute("href", " href=\"", 4911, "\"", 4928, 1);
            WriteAttributeValue("", 4918, 
            #nullable restore
#line 42 "/Views/DomainSetup/Details.cshtml"
                                step.Link

            #line default
            #line hidden
#nullable disable
            , 4918, 10, false);
            EndWriteAttribute();
            WriteLiteral(" data-step-link>Individual settings</a></li>");
            #nullable restore
#line 42 "/Views/DomainSetup/Details.cshtml"
                                                                                                                                                              }

            #line default
            #line hidden
#nullable disable

            // Closes the list and the root container, then adds fixed navigation links.
            WriteLiteral("</ol><p><a href=\"/Domains\">Websites &amp; Domains</a> · <a href=\"/HostingOperations\">Operation history</a></p></div>\n");
            // Begins the script element; its body delegate is empty, so the element has no inline
            // content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "7f4bc1245fdfcfb4ba5cb4f86b5faac4e8fa69d7f6ad89d654f0da29866e9e7835750", async() => {
            }
            );
            // The URL resolution helper turns the tilde path in src into an application-relative
            // URL.
            __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            // AppendVersion adds a content-based version query string to the script URL, so a
            // changed file is fetched again rather than served from cache.
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // defer is added as a valueless attribute, so the script runs after the document is
            // parsed.
            __tagHelperExecutionContext.AddHtmlAttribute("defer", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Trailing line breaks end the page output.
            WriteLiteral("\r\n\r\n\r\n\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked for injection are assigned by the view activator before ExecuteAsync
        /// runs; default! only satisfies nullability until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Html is typed to DomainSetupPage; the page uses it for the antiforgery tokens and for
        /// the raw output of the empty minimized attribute values.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<PelmeFen.Models.DomainSetupPage> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591

/*
 * Shows the report menu as two panels: a left list of report groups and a right grid with the
 * reports of the selected group. The group field is the only state, and clicking a group button
 * changes it, so the next render shows that group's reports. On initialization a query string can
 * preselect a group. If it also names a known report, the page instead redirects to that report,
 * passing any range value along.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

[Route("/reports")]
public class Reports : ComponentBase
{
[Inject] private NavigationManager Nav { get; set; } = default!;

// Current group key (never empty). Drives which sub-menu shows in the right panel.
private string group = "Sales";

// Report chosen via query (?group=…&report=…[&range=…]) navigates on init.
protected override void OnInitialized()
{
    // report and range stay null unless the query supplies them.
    string? report = null, range = null;
    // Uri.Query includes the leading '?', which is trimmed before splitting. Empty segments from
    // '&&' are dropped.
    var qs = new Uri(Nav.Uri).Query.TrimStart('?');
    foreach (var part in qs.Split('&', StringSplitOptions.RemoveEmptyEntries))
    {
        // Splits on the first '=' only, so a value that contains '=' stays whole. Segments without
        // '=' are skipped.
        var kv = part.Split('=', 2);
        if (kv.Length != 2) continue;
        // Only the value is unescaped; keys are compared as written. When a key repeats, the last
        // valid occurrence wins.
        string v = Uri.UnescapeDataString(kv[1]);
        // A group or report is accepted only if it matches a known group key or report code. range
        // is taken without checking.
        if (kv[0] == "group" && ReportBook.Groups.Any(g => g.Key == v)) group = v;
        if (kv[0] == "report" && ReportBook.All.Any(r => r.Code == v)) report = v;
        if (kv[0] == "range") range = v;
    }
    // For ?group=Sales&report=X&range=a b, with X a known code, this navigates to
    // /reports/X?range=a%20b. The group value plays no part in the redirect.
    if (report is not null)
        Nav.NavigateTo("/reports/" + report + (range is null ? "" : "?range=" + Uri.EscapeDataString(range)), replace: true);
}

/// <summary>
/// Falls back to the first group when the stored key matches none.
/// </summary>
private ReportGroup CurrentGroup =>
    ReportBook.Groups.FirstOrDefault(g => g.Key == group) ?? ReportBook.Groups[0];

protected override void BuildRenderTree(RenderTreeBuilder builder)
{
    builder.OpenElement(0, "div");
    builder.AddAttribute(1, "class", "wv-themed");
    builder.AddAttribute(2, "style", "display:contents");

    builder.OpenElement(3, "div");
    builder.AddAttribute(4, "class", "storebranch-screen");

    builder.OpenElement(5, "header");
    builder.AddAttribute(6, "class", "storebranch-header");
    builder.OpenElement(7, "div");
    builder.AddAttribute(8, "class", "storebranch-header-left");
    builder.OpenElement(9, "div");
    builder.OpenElement(10, "h1");
    builder.AddContent(11, Lang.T("Report Menu"));
    builder.CloseElement();
    builder.AddMarkupContent(12, "\n                ");
    builder.OpenElement(13, "p");
    builder.AddContent(14, Lang.T("Choose a main report, then the report you want."));
    builder.CloseElement();
    builder.CloseElement();
    builder.CloseElement();
    builder.CloseElement();
    builder.AddMarkupContent(15, "\n\n    ");

    builder.OpenElement(16, "main");
    builder.AddAttribute(17, "class", "rep-layout");

    // Left panel: main report groups.
    builder.OpenElement(18, "section");
    builder.AddAttribute(19, "class", "storebranch-panel rep-menu");
    builder.OpenComponent<TouchScroller>(20);
    builder.AddComponentParameter(21, "BodyClass", "rep-menu-list");
    // Each button's click lambda captures its own grp, because the foreach variable is new on
    // every iteration.
    builder.AddAttribute(22, "ChildContent", (RenderFragment)(menu =>
    {
        foreach (var grp in ReportBook.Groups)
        {
            menu.OpenElement(23, "button");
            menu.AddAttribute(24, "type", "button");
            menu.AddAttribute(25, "class", group == grp.Key ? "rep-main on" : "rep-main");
            // An EventCallback created with this as its receiver re-renders this component after
            // the click, so the right panel follows the new group.
            menu.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { group = grp.Key; }));
            menu.OpenElement(27, "span");
            menu.AddAttribute(28, "class", "rep-main-no");
            menu.AddContent(29, grp.Number);
            menu.CloseElement();
            menu.AddMarkupContent(30, "\n                        ");
            menu.OpenElement(31, "span");
            menu.AddAttribute(32, "class", "rep-main-text");
            menu.OpenElement(33, "strong");
            menu.AddContent(34, grp.Icon);
            menu.AddContent(35, " ");
            menu.AddContent(36, Lang.T(grp.Title));
            menu.CloseElement();
            menu.AddMarkupContent(37, "\n                            ");
            menu.OpenElement(38, "small");
            menu.AddContent(39, Lang.T(grp.Description));
            menu.CloseElement();
            menu.CloseElement();
            menu.AddMarkupContent(40, "\n                        ");
            menu.AddMarkupContent(41, "<span class=\"rep-main-arrow\">›</span>");
            menu.CloseElement();
        }
    }));
    builder.CloseComponent();
    builder.CloseElement();
    builder.AddMarkupContent(42, "\n\n        ");

    // Right panel: reports of the current group.
    builder.OpenElement(43, "section");
    builder.AddAttribute(44, "class", "storebranch-panel rep-subs");
    builder.OpenElement(45, "h2");
    builder.AddAttribute(46, "class", "rep-subs-title");
    builder.OpenElement(47, "span");
    // CurrentGroup is a property, so each use repeats the lookup in ReportBook.Groups.
    builder.AddContent(48, CurrentGroup.Number);
    builder.CloseElement();
    builder.AddContent(49, CurrentGroup.Icon);
    builder.AddContent(50, " ");
    builder.AddContent(51, Lang.T(CurrentGroup.Title));
    builder.CloseElement();
    builder.AddMarkupContent(52, "\n            ");
    builder.OpenComponent<TouchScroller>(53);
    builder.AddComponentParameter(54, "BodyClass", "rep-sub-grid");
    // Passes the current group key, so this parameter changes whenever a different group is
    // chosen.
    builder.AddComponentParameter(55, "ResetKey", group);
    builder.AddAttribute(56, "ChildContent", (RenderFragment)(subs =>
    {
        // Filters on the raw group field rather than CurrentGroup. A key that matches no group
        // still shows the first group's title but lists no reports.
        foreach (var info in ReportBook.All.Where(x => x.Group == group))
        {
            subs.OpenElement(57, "button");
            subs.AddAttribute(58, "type", "button");
            subs.AddAttribute(59, "class", "rep-sub");
            // Navigates without replace, so the menu stays in history behind the opened report.
            subs.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/reports/" + info.Code)));
            subs.OpenElement(61, "span");
            subs.AddAttribute(62, "class", "rep-code");
            subs.AddContent(63, info.Code);
            subs.CloseElement();
            subs.AddMarkupContent(64, "\n                        ");
            subs.OpenElement(65, "span");
            subs.AddAttribute(66, "class", "rep-sub-text");
            subs.OpenElement(67, "strong");
            subs.AddContent(68, Lang.T(info.Title));
            subs.CloseElement();
            subs.AddMarkupContent(69, "\n                            ");
            subs.OpenElement(70, "small");
            subs.AddContent(71, Lang.T(info.Description));
            subs.CloseElement();
            subs.CloseElement();
            subs.AddMarkupContent(72, "\n                        ");
            subs.AddMarkupContent(73, "<span class=\"rep-main-arrow\">›</span>");
            subs.CloseElement();
        }
    }));
    builder.CloseComponent();
    builder.CloseElement();

    // Closes main, the screen div, and the themed wrapper, in that order.
    builder.CloseElement();
    builder.CloseElement();
    builder.CloseElement();
}
}

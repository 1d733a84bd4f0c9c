/*
 * Wraps child content in a scrollable body and, once JS reports more than one page, adds a rail
 * with up and down buttons and a "page / total" indicator. Page state reaches the component from
 * JS in three ways: dorvinor.info after every render, dorvinor.scrollPage after a button press,
 * and OnScrolled callbacks enabled by the first-render dorvinor.watch registration. A ResetKey
 * change sets a flag in OnParametersSet, and OnAfterRenderAsync consumes it by calling
 * dorvinor.toTop before reading the page info. SetInfo is the single gate for new values and drops
 * malformed or unchanged data.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace DorviNor.Desktop.Components;

/// <summary>
/// Touch/mouse-drag page scroller for Settings dialogs. The body is scrolled
/// one "page" at a time through the JS helpers; .dx-tscroll-btn controls show
/// only when there is more than one page.
/// </summary>
public class TouchScroller : ComponentBase, IDisposable
{
    /// <summary>
    /// The body reference is filled in during render, so JS calls that use it are made only from
    /// OnAfterRenderAsync or from later events.
    /// </summary>
    private ElementReference body;
    /// <summary>
    /// This reference is created on the first render only and passed to JS, which uses it to call
    /// OnScrolled; Dispose releases it.
    /// </summary>
    private DotNetObjectReference<TouchScroller>? self;
    private object? lastResetKey;
    private bool resetPending;
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dx-tscroll " + (Class ?? ""));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dx-tscroll-body " + (BodyClass ?? ""));
        builder.AddElementReferenceCapture(4, element => { body = element; });
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
    // total starts at 1, so the rail is absent until JS reports at least two pages.
    if (total > 1) { 
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "dx-tscroll-rail");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "dx-tscroll-btn");
        // For example, at page 1 of 3 the up button is disabled.
        builder.AddAttribute(11, "disabled", currentPage <= 1);
        builder.AddAttribute(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Move(-1)));
        builder.AddMarkupContent(13, "▲");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n            ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "dx-tscroll-page");
        builder.AddContent(17, currentPage);
        builder.OpenElement(18, "small");
        builder.AddContent(19, "/ ");
        builder.AddContent(20, total);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n            ");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "dx-tscroll-btn");
        // For example, at page 3 of 3 the down button is disabled.
        builder.AddAttribute(25, "disabled", currentPage >= total);
        builder.AddAttribute(26, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Move(1)));
        builder.AddMarkupContent(27, "▼");
        builder.CloseElement();
        builder.CloseElement();
    } 
        builder.CloseElement();
    }

#pragma warning disable 649
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? BodyClass { get; set; } = "";
    [Parameter] public string? Class { get; set; } = "";
    /// <summary>
    /// When this value changes, scroll the body back to its top on the next
    /// render.
    /// </summary>
    [Parameter] public object? ResetKey { get; set; }
#pragma warning restore 649
    /// <summary>
    /// Both values default to 1 so that the first render shows no rail.
    /// </summary>
    private int currentPage = 1;
    private int total = 1;

    protected override void OnParametersSet()
    {
        // Flagged here, acted on after render, once the body reference is in place.
        if (!Equals(ResetKey, lastResetKey))
        {
            lastResetKey = ResetKey;
            resetPending = true;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Any JS failure is swallowed, which leaves the current page state unchanged.
        try
        {
            if (firstRender)
            {
                self = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("dorvinor.watch", body, self);
            }
            if (resetPending)
            {
                resetPending = false;
                await JS.InvokeVoidAsync("dorvinor.toTop", body);
            }
            // Info is read after every render, including renders that SetInfo itself triggers; the
            // loop ends because SetInfo skips StateHasChanged when nothing changed.
            int[] info = await JS.InvokeAsync<int[]>("dorvinor.info", body);
            SetInfo(info, render: true);
        }
        catch { }
    }

    private async Task Move(int direction)
    {
        try
        {
            int[] info = await JS.InvokeAsync<int[]>("dorvinor.scrollPage", body, direction);
            // No explicit render is needed here, because Move runs as an EventCallback bound to
            // this component, which re-renders after the handler's task completes.
            SetInfo(info, render: false);
        }
        catch { }
    }

    /// <summary>Called from JS with the current page and page count.</summary>
    [JSInvokable]
    public void OnScrolled(int newPage, int newTotal) => SetInfo(new[] { newPage, newTotal });

    private void SetInfo(int[]? info, bool render = true)
    {
        // Null input or an array with fewer than two entries is ignored.
        if (info == null || info.Length < 2) return;
        // Returning early when both values are unchanged avoids a redundant render.
        if (info[0] == currentPage && info[1] == total) return;
        currentPage = info[0];
        total = info[1];
        if (render) StateHasChanged();
    }

    /// <summary>
    /// self is null if no first render ever happened, hence the null-conditional call.
    /// </summary>
    public void Dispose() => self?.Dispose();
}

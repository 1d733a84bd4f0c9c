/*
 * Shows a modal overlay whenever AuthService raises ApprovalRequested, and settles that request's
 * Result. The pending request, the list of eligible approvers, the selected approver and the last
 * error are kept in fields and read by BuildRenderTree. Tapping a name and submitting a PIN
 * through PinPad completes Result with true only when Auth.Approve reports no error. Cancelling, a
 * replacing request or disposal completes it with false. Nothing is rendered while no request is
 * pending.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>Overlay shown while a restricted action waits for a manager's PIN.</summary>
public class ApprovalHost : ComponentBase, IDisposable
{
    [Inject] private AuthService Auth { get; set; } = default!;

    /// <summary>
    /// A null value means the overlay is hidden.
    /// </summary>
    private ApprovalRequest? request;
    private List<AppUser> approvers = [];
    private string approverId = "";
    private string? error;

    /// <summary>
    /// Dispose removes this handler again.
    /// </summary>
    protected override void OnInitialized() =>
        Auth.ApprovalRequested += OnRequest;

    private void OnRequest(ApprovalRequest r)
    {
        // Only one approval prompt at a time. A second request cancels the first.
        request?.Result.TrySetResult(false);

        request = r;
        // Leaves the signed-in user out of the list, so they are never offered as their own
        // approver.
        approvers = Auth.ApproversFor(r.Permission).Where(u => u.Id != Auth.Current?.Id).ToList();
        // With exactly one approver, that person is pre-selected and only the PIN is needed. With
        // several approvers, or none, the user must tap a name first.
        approverId = approvers.Count == 1 ? approvers[0].Id : "";
        error = null;
        // InvokeAsync runs the re-render on the renderer's dispatcher, whichever thread raised the
        // event.
        InvokeAsync(StateHasChanged);
    }

    private void Approve(string pin)
    {
        if (request is null) return;
        if (approverId.Length == 0) { error = Lang.T("Tap the manager's name first."); return; }

        // A null result means the PIN was accepted. Any other value is the message PinPad shows,
        // and the overlay stays open for another try.
        error = Auth.Approve(request, approverId, pin);
        if (error is not null) return;

        // The field is cleared before Result is set. If completing Result starts a new request,
        // that new request is not wiped out afterwards.
        var r = request;
        request = null;
        r.Result.TrySetResult(true);
    }

    private void Cancel()
    {
        // The same order as in Approve is used. A null request is ignored, so a repeated Cancel
        // does nothing.
        var r = request;
        request = null;
        r?.Result.TrySetResult(false);
    }

    private void SelectApprover(AppUser user)
    {
        approverId = user.Id;
        // Choosing another approver clears the error left by an earlier failed PIN.
        error = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (request is null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "approval-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "approval-box");

        // Header: title, explanation and close button.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "approval-head");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "small");
        builder.AddMarkupContent(8, "🔒 ");
        builder.AddContent(9, Lang.T("Manager approval needed"));
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");
        builder.OpenElement(11, "h2");
        builder.AddContent(12, Lang.T(request.Action));
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "p");
        var who = Auth.Current?.Name ?? Lang.T("This user");
        builder.AddContent(15, Lang.T("{0} is not allowed to do this. A manager can approve it with their PIN.", who));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "dxpos-close");
        // The close button cancels, which completes the request with false.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddMarkupContent(21, "×");
        builder.CloseElement();
        builder.CloseElement();

        // No one other than the current user may approve this permission. Only the OK button is
        // shown, and it cancels the request.
        if (approvers.Count == 0)
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "login-warning");
            builder.AddContent(24, Lang.T("Nobody is allowed to approve this. An Admin can change it in Settings → Users & Permissions."));
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n");
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "type", "button");
            builder.AddAttribute(28, "class", "pin-ok");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(30, Lang.T("OK"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "approval-users");
            foreach (var user in approvers)
            {
                var candidate = user;
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "type", "button");
                // The extra "on" class marks the selected approver.
                builder.AddAttribute(35, "class", approverId == candidate.Id ? "approval-user on" : "approval-user");
                // Each button's callback captures its own user.
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectApprover(candidate)));
                builder.OpenElement(37, "strong");
                builder.AddContent(38, candidate.Name);
                builder.CloseElement();
                builder.AddMarkupContent(39, "\n");
                builder.OpenElement(40, "small");
                builder.AddContent(41, Permissions.RoleName(candidate.Role));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n");

            // The hint asks for a name until an approver is chosen.
            var hint = approverId.Length == 0 ? Lang.T("Tap a name, then enter the PIN") : Lang.T("Enter PIN");
            builder.OpenComponent<PinPad>(43);
            builder.AddComponentParameter(44, "OnSubmit", EventCallback.Factory.Create<string>(this, Approve));
            builder.AddComponentParameter(45, "Error", error);
            builder.AddComponentParameter(46, "Hint", hint);
            builder.AddComponentParameter(47, "SubmitText", "✓ " + Lang.T("Approve"));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    public void Dispose()
    {
        Auth.ApprovalRequested -= OnRequest;
        // Completing the request with false means a caller still awaiting Result gets a denial
        // rather than staying pending.
        request?.Result.TrySetResult(false);
    }
}

/*
 * Collects up to MaxLength digits from on-screen keys or the physical keyboard, shows one dot for
 * each digit, and passes the digits to the OnSubmit callback. Press, Erase and Submit are the
 * methods that change the private entered string, and each UI event re-renders the dots and the
 * submit button's disabled state. Error and Hint are displayed exactly as the parent supplies
 * them, and the parent decides what a submission means.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components;

/// <summary>
/// A masked digit keypad for PINs and codes. The typed digits are handed to
/// <see cref="OnSubmit"/> and the pad is cleared, so a wrong PIN is typed again from the start.
/// </summary>
public class PinPad : ComponentBase
{
    /// <summary>
    /// Invoked with the typed digits and never with an empty string, because Submit returns early
    /// when nothing has been typed.
    /// </summary>
    [Parameter] public EventCallback<string> OnSubmit { get; set; }
    /// <summary>
    /// Shown below the dots only when it is neither null nor empty. The pad never clears it; that
    /// is up to the parent.
    /// </summary>
    [Parameter] public string? Error { get; set; }
    [Parameter] public string Hint { get; set; } = "";
    /// <summary>
    /// When empty, the submit button shows the default label: a tick followed by the translated
    /// word "Enter".
    /// </summary>
    [Parameter] public string SubmitText { get; set; } = "";
    // PINs are 4–6 digits (AuthService.ValidatePin); the master code passes 12.
    [Parameter] public int MaxLength { get; set; } = 6;

    /// <summary>
    /// Grows only through Press, which stops at MaxLength. For example, with MaxLength 6 a seventh
    /// digit press is ignored.
    /// </summary>
    private string entered = "";

    private void Press(char digit)
    {
        if (entered.Length < MaxLength) entered += digit;
    }

    private void Erase()
    {
        // Drops the last character using a range. When nothing is typed it does nothing, so
        // Backspace on a blank pad has no effect.
        if (entered.Length > 0) entered = entered[..^1];
    }

    private async Task Submit()
    {
        if (entered.Length == 0) return;
        // Cleared before the callback, so whatever the caller decides the pad starts empty.
        var value = entered;
        entered = "";
        await OnSubmit.InvokeAsync(value);
    }

    /// <summary>A PC with a keyboard types the PIN as well: digits, Backspace and Enter.</summary>
    private Task Key(KeyboardEventArgs e)
    {
        // Only single-character key values in ASCII 0–9 are taken. Letters and symbols are
        // ignored, as are named keys such as Tab whose values are longer than one character.
        if (e.Key.Length == 1 && char.IsAsciiDigit(e.Key[0])) Press(e.Key[0]);
        else if (e.Key == "Backspace") Erase();
        else if (e.Key == "Enter") return Submit();
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pin-pad");
        // The tabindex makes the div focusable, which it must be to receive keydown events. Typed
        // keys reach Key only while the pad has focus.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pin-hint");
        builder.AddContent(6, Hint);
        builder.CloseElement();

        // One dot per typed digit; the digits themselves are never shown.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "pin-dots");
        builder.AddContent(9, new string('●', entered.Length));
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Error))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "pin-error");
            builder.AddContent(12, Error);
            builder.CloseElement();
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "pin-keys");
        // Iterating the string yields one char per key, and each lambda captures its own digit.
        foreach (var digit in "123456789")
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "pin-key");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press(digit)));
            builder.AddContent(19, digit.ToString());
            builder.CloseElement();
        }
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "pin-key pin-clear");
        // C empties the whole entry at once, whereas the erase key removes only the last digit.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { entered = ""; }));
        builder.AddContent(24, "C");
        builder.CloseElement();
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "pin-key");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press('0')));
        builder.AddContent(29, "0");
        builder.CloseElement();
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "class", "pin-key pin-erase");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Erase));
        builder.AddContent(34, "⌫");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "type", "button");
        builder.AddAttribute(37, "class", "pin-submit");
        // Disabled while nothing is typed. The Enter key path is covered separately by the early
        // return in Submit.
        builder.AddAttribute(38, "disabled", entered.Length == 0);
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        builder.AddContent(40, string.IsNullOrEmpty(SubmitText) ? "✓ " + Lang.T("Enter") : SubmitText);
        builder.CloseElement();

        builder.CloseElement();
    }
}

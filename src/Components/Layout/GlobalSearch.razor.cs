/*
 * Builds the top-bar search box as a hand-written Blazor render tree. It merges two kinds of
 * result. Matches for screens, active catalogue items and corporate documents are recomputed from
 * the current query on every render. Order and customer matches are fetched from the database
 * after a short pause, and stale replies are dropped. Typing, Enter, row clicks and scanner events
 * all end in Go, OpenItem or OpenOrder, which reset the box through Leave before navigating. After
 * the first render the component subscribes to scanner events and registers an outside-tap
 * callback in JavaScript, and Dispose undoes both.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>
/// The top-bar search. Everything in one place: screens, menu items (so a service can be added
/// straight into the cart from any page), orders, customers and corporate documents.
///
/// Barcode scans are picked up here too: a corporate document or an order number opens it,
/// anything else is put into the box and searched.
/// </summary>
public class GlobalSearch : ComponentBase, IDisposable
{
    private ElementReference box;
    private string query = "";
    /// <summary>
    /// Controls whether the dropdown is shown. It is drawn only while this is true and the query
    /// has non-blank text.
    /// </summary>
    private bool open;
    /// <summary>
    /// Reference to the outer div, filled in by the render tree. It is handed to JavaScript both
    /// when the outside-tap handler is registered and when it is removed.
    /// </summary>
    private ElementReference wrap;
    /// <summary>
    /// Handle that lets JavaScript call CloseFromOutside. It is created after the first render and
    /// released in Dispose.
    /// </summary>
    private DotNetObjectReference<GlobalSearch>? self;
    /// <summary>
    /// Each call to SearchDatabaseAsync takes the next value. A call whose value no longer matches
    /// when it wakes up discards its own results.
    /// </summary>
    private int searchVersion;
    /// <summary>
    /// Stored rather than computed like the other hit lists, because these come from an
    /// asynchronous database call. Clear, Leave and queries shorter than three characters reset
    /// them to empty.
    /// </summary>
    private List<SavedOrder> orderHits = new();
    private List<CustomerRecord> customerHits = new();

    [Inject] private OrderService OrderDb { get; set; } = default!;
    [Inject] private CorporateService Corporate { get; set; } = default!;
    [Inject] private ScannerService Scanner { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private CatalogueService Catalogue { get; set; } = default!;

    /// <summary>
    /// Words is a lowercase, space-separated keyword string matched by substring. For example, a
    /// query of "tutup" finds Daily Closing even though its title does not contain that word.
    /// </summary>
    private sealed record PageHit(string Icon, string Title, string Hint, string Path, string Words);
    private sealed record ItemHit(string Icon, string Item, string Category, string Prices);

    /// <summary>
    /// Order matters here: PageHits keeps the first four matches in this order, and Enter opens the
    /// first of them.
    /// </summary>
    private static readonly List<PageHit> Pages = new()
    {
        new("🏠", "Dashboard", "Today's figures", "/", "dashboard home"),
        new("➕", "New Drop Order", "Create an order", "/drop", "drop order new order"),
        new("📋", "Orders", "All orders", "/orders", "orders hold"),
        new("👥", "Customers", "Customer list", "/customers", "customers"),
        new("✅", "Collection", "Pick-ups", "/ready", "ready collection pickup collect"),
        new("💳", "Payments", "Balances & cash drawer", "/payments", "payments cash drawer balance"),
        new("📊", "Reports", "Sales, payments, expenses", "/reports", "reports daily summary sales staff service"),
        new("💸", "Cash Expense", "Money out of the drawer", "/expenses", "cash expense expenses petty cash belanja"),
        new("🔒", "Daily Closing", "Count the drawer, close the day", "/closing", "closing close day z report count drawer tutup kedai"),
        new("⚙", "Settings", "All settings", "/settings", "settings setup"),
        new("💵", "Cash & Closing", "Settings", "/settings/cash", "cash expense categories notes coins float closing drawer"),
        new("🏪", "Store & Branch", "Settings", "/settings/store", "store branch address phone receipt ssm whatsapp"),
        new("🏷", "Items & Pricing", "Settings", "/settings/items", "items pricing price list services"),
        new("🧾", "Receipts & Printing", "Settings", "/settings/printing", "receipt printer printing paper barcode"),
        new("🔌", "Devices", "Settings", "/settings/devices", "devices scale weighing scanner barcode cash drawer"),
        new("⏸", "Hold Orders", "Parked orders", "/hold", "hold held park parked orders resume continue"),
        new("💾", "System & Backup", "Settings", "/settings/system", "system backup restore keyboard startup error log"),
        new("🏢", "Corporate Billing", "Estimates & invoices", "/corporate", "corporate company estimate invoice quotation billing"),
        new("🏢", "Corporate Accounts", "Settings", "/settings/corporate", "corporate company accounts logo bank tax sst"),
    };

    /// <summary>
    /// Trimmed, lowercased query, recomputed on every access. For example, "  Cash " becomes
    /// "cash".
    /// </summary>
    private string Q => query.Trim().ToLowerInvariant();

    /// <summary>
    /// A screen matches on its English title, its translated title or its keywords, and at most
    /// four are kept. Going by keywords and English titles alone, "cash" gives Payments, Cash
    /// Expense, Cash &amp; Closing and Devices, in list order.
    /// </summary>
    private List<PageHit> PageHits =>
        Q.Length == 0
            ? new()
            : Pages.Where(p => p.Title.ToLowerInvariant().Contains(Q)
                               || Lang.T(p.Title).ToLowerInvariant().Contains(Q)
                               || p.Words.Contains(Q))
                   .Take(4).ToList();

    /// <summary>
    /// Needs at least two characters. A document matches on its number or account name, the newest
    /// are listed first, and at most five are kept.
    /// </summary>
    private List<CorporateDocument> DocHits =>
        Q.Length < 2
            ? new()
            : Corporate.Data.Documents
                .Where(d => d.Number.ToLowerInvariant().Contains(Q) || d.AccountName.ToLowerInvariant().Contains(Q))
                .OrderByDescending(d => d.CreatedAt)
                .Take(5).ToList();

    /// <summary>
    /// Walks active categories, then their active items, both in SortOrder. An item matches when
    /// its name or any of its active service names contains the query. Scanning stops as soon as
    /// twelve items have matched across all categories.
    /// </summary>
    private List<ItemHit> ItemHits
    {
        get
        {
            if (Q.Length == 0) return new();
            var hits = new List<ItemHit>();
            foreach (var cat in Catalogue.Current.Categories.Where(c => c.Active).OrderBy(c => c.SortOrder))
            {
                foreach (var item in cat.Items.Where(i => i.Active).OrderBy(i => i.SortOrder))
                {
                    // Materialised once because the list is used three times: for matching, for
                    // the price text and for the overflow count.
                    var services = item.Services.Where(s => s.Active).OrderBy(s => s.SortOrder).ToList();
                    bool nameMatch = item.Name.ToLowerInvariant().Contains(Q);
                    bool serviceMatch = services.Any(s => s.Name.ToLowerInvariant().Contains(Q));
                    if (!nameMatch && !serviceMatch) continue;
                    // Shows at most the first three services with their prices. An item with five
                    // active services shows three prices followed by the "+2 more" text.
                    string prices = string.Join(" · ", services.Take(3).Select(s => $"{s.Name} {Money.Symbol} {s.Price:0.00}"));
                    if (services.Count > 3) prices += " · " + Lang.T("+{0} more", services.Count - 3);
                    hits.Add(new ItemHit(SmartIcons.ForItem(item.Name, item.Icon), item.Name, cat.Name, prices));
                    if (hits.Count >= 12) return hits;
                }
            }
            return hits;
        }
    }

    /// <summary>
    /// Runs only on the first render, because wrap is captured only once the element exists and the
    /// scanner must be subscribed just once. A failing JavaScript call is swallowed, so the search
    /// still works without closing on outside taps.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        self = DotNetObjectReference.Create(this);
        Scanner.Scanned += OnScanned;
        try { await JS.InvokeVoidAsync("dorvinor.onOutsideTap", wrap, self); }
        catch { }
    }

    /// <summary>
    /// Debounced database search. It does not call StateHasChanged itself: the oninput callback
    /// re-renders when this task finishes, and the scanner path renders explicitly.
    /// </summary>
    async Task SearchDatabaseAsync()
    {
        // The counter is bumped even for short queries, so a search still waiting to run sees a
        // newer version and gives up.
        int version = ++searchVersion;
        string q = query.Trim();
        if (q.Length < 3) { orderHits = new(); customerHits = new(); return; }
        // Example: typing "abc" then "abcd" within 250 ms gives versions 1 and 2. The first call
        // wakes up, sees 2, and returns without querying.
        await Task.Delay(250);
        if (version != searchVersion) return;
        var orders = await OrderDb.SearchAsync(new OrderQuery { Filter = "all", Text = q, Limit = 6 });
        var customers = await OrderDb.SearchCustomersAsync(q, 5);
        // Checked again because both database awaits can overlap with a newer keystroke. Without
        // this check, an older reply could overwrite newer results.
        if (version != searchVersion) return;
        orderHits = orders;
        customerHits = customers;
    }

    /// <summary>
    /// Orders that are in process or ready open on the collection screen, and all other orders open
    /// on the orders screen. The number is URL-escaped.
    /// </summary>
    Task OpenOrder(SavedOrder o) =>
        Go((o.Status is OrderStatus.InProcess or OrderStatus.Ready ? "/ready?number=" : "/orders?number=")
           + Uri.EscapeDataString(o.Number));

    /// <summary>
    /// Any status not listed, including InProcess, falls through to "In Process".
    /// </summary>
    static string OrderStatusName(OrderStatus s) => s switch
    {
        OrderStatus.Ready => Lang.T("Ready"),
        OrderStatus.Collected => Lang.T("Collected"),
        OrderStatus.Cancelled => Lang.T("Cancelled"),
        OrderStatus.WrittenOff => Lang.T("Written off"),
        _ => Lang.T("In Process"),
    };

    private void OnScanned(string code)
    {
        // Devices and Collection handle scans themselves.
        if (Nav.Uri.Contains("/settings/devices", StringComparison.OrdinalIgnoreCase)) return;
        if (Nav.Uri.Contains("/ready", StringComparison.OrdinalIgnoreCase)) return;
        // Corporate documents are checked first, so a code that matches both a document and an
        // order opens the document.
        var doc = Corporate.Find(code);
        // The scanner event is raised from the service, so navigation is marshalled onto the
        // component's renderer through InvokeAsync.
        if (doc != null) { _ = InvokeAsync(() => Go("/corporate?doc=" + Uri.EscapeDataString(doc.Number))); return; }
        _ = InvokeAsync(async () =>
        {
            // An order number jumps straight to its ticket. Otherwise the code is searched.
            var order = await OrderDb.GetAsync(code.Trim());
            if (order != null) { await OpenOrder(order); return; }
            // The raw scanned code, untrimmed, goes into the box and the dropdown opens.
            // StateHasChanged is needed because this path runs outside any UI event callback.
            query = code; open = true; await SearchDatabaseAsync(); StateHasChanged();
        });
    }

    /// <summary>
    /// Called from JavaScript through self. If the dropdown is already closed, it returns without
    /// rendering again.
    /// </summary>
    [JSInvokable]
    public void CloseFromOutside()
    {
        if (!open) return;
        open = false;
        StateHasChanged();
    }

    /// <summary>
    /// Escape clears the box but leaves it open. Enter tries these in priority order: an exact
    /// document number, an exact order number, a lone order hit, the first screen, then the first
    /// item. Customers are never picked by Enter.
    /// </summary>
    private void OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") { Clear(); return; }
        if (e.Key == "Enter")
        {
            var doc = DocHits.FirstOrDefault(d => d.Number.Equals(query.Trim(), StringComparison.OrdinalIgnoreCase));
            if (doc != null) { Go("/corporate?doc=" + Uri.EscapeDataString(doc.Number)); return; }
            // Example: with hits A120 and A12, a query of "a12" picks A12. With A120 as the only
            // hit, A120 is picked even though it is not an exact match.
            var order = orderHits.FirstOrDefault(o => o.Number.Equals(query.Trim(), StringComparison.OrdinalIgnoreCase))
                        ?? (orderHits.Count == 1 ? orderHits[0] : null);
            if (order != null) { OpenOrder(order); return; }
            var p = PageHits.FirstOrDefault();
            if (p != null) { Go(p.Path); return; }
            var it = ItemHits.FirstOrDefault();
            if (it != null) OpenItem(it);
        }
    }

    /// <summary>
    /// Unlike Leave, this keeps the dropdown open so the box is ready for the next entry.
    /// </summary>
    private void Clear() { query = ""; open = true; orderHits = new(); customerHits = new(); }

    /// <summary>
    /// Leave runs first, so the query and hit lists are already empty when the new page renders.
    /// </summary>
    private async Task Go(string path)
    {
        await Leave();
        Nav.NavigateTo(path);
    }

    /// <summary>
    /// Opens the drop-order screen with the category and item name as escaped query parameters.
    /// </summary>
    private async Task OpenItem(ItemHit hit)
    {
        await Leave();
        Nav.NavigateTo("/drop?cat=" + Uri.EscapeDataString(hit.Category) + "&item=" + Uri.EscapeDataString(hit.Item));
    }

    /// <summary>
    /// Resets every piece of search state and hides the on-screen keyboard. A failure to hide the
    /// keyboard is ignored so that navigation still happens.
    /// </summary>
    private async Task Leave()
    {
        query = ""; open = false; orderHits = new(); customerHits = new();
        try { await JS.InvokeVoidAsync("dorvinorKeyboard.hide"); } catch { }
    }

    /// <summary>
    /// Unsubscribes from the scanner so that later scans no longer call into this component. It
    /// then unregisters the outside-tap handler and releases the JavaScript handle.
    /// </summary>
    public void Dispose()
    {
        Scanner.Scanned -= OnScanned;
        try { JS.InvokeVoidAsync("dorvinor.offOutsideTap", wrap); } catch { }
        self?.Dispose();
    }

    /// <summary>
    /// Sequence numbers are fixed literals, as the diffing algorithm requires. Result groups render
    /// in a fixed order: screens, price list, documents, orders, customers, then a no-match
    /// message.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "top-search gsearch");
        builder.AddElementReferenceCapture(2, r => wrap = r);
        builder.AddMarkupContent(3, "<span class=\"search-icon\">⌕</span>\n");

        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "class", "gsearch-input");
        builder.AddAttribute(6, "placeholder", Lang.T("Search orders, customers, items, settings…"));
        builder.AddAttribute(7, "maxlength", "40");
        // Focusing the box reopens a dropdown that an outside tap has closed.
        builder.AddAttribute(8, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { open = true; }));
        builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(10, "value", query);
        // Every keystroke stores the text, opens the dropdown and starts a debounced database
        // search. The in-memory groups update on the render that follows.
        builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
        {
            query = e.Value?.ToString() ?? "";
            open = true;
            await SearchDatabaseAsync();
        }));
        // Marks value as updated by the input event. This keeps the renderer's copy in step with
        // what the browser shows, the same pairing that @bind produces.
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(12, r => box = r);
        builder.CloseElement();

        // The clear button appears for any text, even whitespace only, whereas the results panel
        // needs non-blank text.
        if (query.Length > 0)
        {
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "gsearch-clear");
            // Cancelling mousedown keeps focus in the input, so pressing the button does not blur
            // the box before its click fires.
            builder.AddEventPreventDefaultAttribute(16, "onmousedown", true);
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddMarkupContent(18, "×");
            builder.CloseElement();
        }

        if (open && query.Trim().Length > 0)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "gsearch-results");
            // Cancelling mouse and pointer down on the panel keeps focus in the input while a row
            // is tapped.
            builder.AddEventPreventDefaultAttribute(21, "onmousedown", true);
            builder.AddEventPreventDefaultAttribute(22, "onpointerdown", true);

            // PageHits, ItemHits and DocHits are recalculated on every access, so each group
            // filters the data again for its count and its loop.
            if (PageHits.Count > 0)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "gsearch-group");
                builder.AddContent(25, Lang.T("Screens"));
                builder.CloseElement();
                foreach (var h in PageHits)
                {
                    builder.OpenElement(26, "button");
                    builder.AddAttribute(27, "type", "button");
                    builder.AddAttribute(28, "class", "gsearch-row");
                    builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(h.Path)));
                    builder.OpenElement(30, "span");
                    builder.AddAttribute(31, "class", "gsearch-icon");
                    builder.OpenComponent<IconView>(32);
                    builder.AddComponentParameter(33, "Value", h.Icon);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(34, "\n");
                    builder.OpenElement(35, "span");
                    builder.AddAttribute(36, "class", "gsearch-main");
                    builder.OpenElement(37, "strong");
                    builder.AddContent(38, Lang.T(h.Title));
                    builder.CloseElement();
                    builder.OpenElement(39, "small");
                    builder.AddContent(40, Lang.T(h.Hint));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(41, "\n");
                    builder.AddMarkupContent(42, "<span class=\"gsearch-go\">›</span>");
                    builder.CloseElement();
                }
            }

            if (ItemHits.Count > 0)
            {
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "gsearch-group");
                builder.AddContent(45, Lang.T("Price list"));
                builder.CloseElement();
                foreach (var h in ItemHits)
                {
                    builder.OpenElement(46, "button");
                    builder.AddAttribute(47, "type", "button");
                    builder.AddAttribute(48, "class", "gsearch-row");
                    builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenItem(h)));
                    builder.OpenElement(50, "span");
                    builder.AddAttribute(51, "class", "gsearch-icon");
                    builder.OpenComponent<IconView>(52);
                    builder.AddComponentParameter(53, "Value", h.Icon);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(54, "\n");
                    builder.OpenElement(55, "span");
                    builder.AddAttribute(56, "class", "gsearch-main");
                    builder.OpenElement(57, "strong");
                    builder.AddContent(58, h.Item);
                    builder.CloseElement();
                    builder.AddMarkupContent(59, "\n");
                    builder.OpenElement(60, "small");
                    builder.AddContent(61, h.Category);
                    builder.AddMarkupContent(62, " • ");
                    builder.AddContent(63, h.Prices);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(64, "\n");
                    builder.AddMarkupContent(65, "<span class=\"gsearch-go\">＋</span>");
                    builder.CloseElement();
                }
            }

            if (DocHits.Count > 0)
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "gsearch-group");
                builder.AddContent(68, Lang.T("Corporate estimates & invoices"));
                builder.CloseElement();
                foreach (var d in DocHits)
                {
                    builder.OpenElement(69, "button");
                    builder.AddAttribute(70, "type", "button");
                    builder.AddAttribute(71, "class", "gsearch-row");
                    builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go("/corporate?doc=" + Uri.EscapeDataString(d.Number))));
                    builder.AddMarkupContent(73, "<span class=\"gsearch-icon\">📄</span>\n");
                    builder.OpenElement(74, "span");
                    builder.AddAttribute(75, "class", "gsearch-main");
                    builder.OpenElement(76, "strong");
                    builder.AddContent(77, d.Title);
                    builder.AddContent(78, " ");
                    builder.AddContent(79, d.Number);
                    builder.CloseElement();
                    builder.AddMarkupContent(80, "\n");
                    builder.OpenElement(81, "small");
                    builder.AddContent(82, d.AccountName);
                    builder.AddMarkupContent(83, " • ");
                    builder.AddContent(84, Money.Symbol);
                    builder.AddContent(85, " ");
                    builder.AddContent(86, d.Total.ToString("0.00"));
                    builder.AddMarkupContent(87, " • ");
                    builder.AddContent(88, Lang.T(CorporateDocument.StatusName(d.Status)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(89, "\n");
                    builder.AddMarkupContent(90, "<span class=\"gsearch-go\">›</span>");
                    builder.CloseElement();
                }
            }

            if (orderHits.Count > 0)
            {
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "gsearch-group");
                builder.AddContent(93, Lang.T("Orders"));
                builder.CloseElement();
                foreach (var o in orderHits)
                {
                    builder.OpenElement(94, "button");
                    builder.AddAttribute(95, "type", "button");
                    builder.AddAttribute(96, "class", "gsearch-row");
                    builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenOrder(o)));
                    builder.AddMarkupContent(98, "<span class=\"gsearch-icon\">📋</span>\n");
                    builder.OpenElement(99, "span");
                    builder.AddAttribute(100, "class", "gsearch-main");
                    builder.OpenElement(101, "strong");
                    builder.AddContent(102, o.Number);
                    builder.AddMarkupContent(103, " • ");
                    // Orders without a customer name are labelled as walk-in.
                    builder.AddContent(104, string.IsNullOrWhiteSpace(o.CustomerName) ? Lang.T("Walk-In Customer") : o.CustomerName);
                    builder.CloseElement();
                    builder.AddMarkupContent(105, "\n");
                    builder.OpenElement(106, "small");
                    builder.AddContent(107, o.CustomerPhone);
                    builder.AddMarkupContent(108, " • ");
                    builder.AddContent(109, Money.Show(o.GrandTotal, "0.00"));
                    builder.AddMarkupContent(110, " • ");
                    builder.AddContent(111, OrderStatusName(o.Status));
                    // A balance is shown only when it is positive and the order is not corporate.
                    builder.AddContent(112, o.Balance > 0 && !o.IsCorporate ? " • " + Lang.T("Bal") + " " + Money.Show(o.Balance, "0.00") : "");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(113, "\n");
                    builder.AddMarkupContent(114, "<span class=\"gsearch-go\">›</span>");
                    builder.CloseElement();
                }
            }

            if (customerHits.Count > 0)
            {
                builder.OpenElement(115, "div");
                builder.AddAttribute(116, "class", "gsearch-group");
                builder.AddContent(117, Lang.T("Customers"));
                builder.CloseElement();
                foreach (var c in customerHits)
                {
                    builder.OpenElement(118, "button");
                    builder.AddAttribute(119, "type", "button");
                    builder.AddAttribute(120, "class", "gsearch-row");
                    // Customers open by id rather than by name or phone.
                    builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go("/customers?id=" + c.Id.ToString())));
                    builder.AddMarkupContent(122, "<span class=\"gsearch-icon\">👤</span>\n");
                    builder.OpenElement(123, "span");
                    builder.AddAttribute(124, "class", "gsearch-main");
                    builder.OpenElement(125, "strong");
                    builder.AddContent(126, c.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(127, "\n");
                    builder.OpenElement(128, "small");
                    builder.AddContent(129, c.Phone);
                    builder.AddMarkupContent(130, " • ");
                    builder.AddContent(131, Lang.T("{0} orders", c.OrderCount));
                    builder.AddContent(132, c.Balance > 0 ? " • " + Lang.T("Bal") + " " + Money.Show(c.Balance, "0.00") : "");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(133, "\n");
                    builder.AddMarkupContent(134, "<span class=\"gsearch-go\">›</span>");
                    builder.CloseElement();
                }
            }

            // orderHits and customerHits change only when a database search completes or the box
            // is reset. This check therefore uses the last finished search for those two groups.
            if (PageHits.Count == 0 && ItemHits.Count == 0 && DocHits.Count == 0 && orderHits.Count == 0 && customerHits.Count == 0)
            {
                builder.OpenElement(135, "div");
                builder.AddAttribute(136, "class", "gsearch-empty");
                builder.AddContent(137, Lang.T("No match for “{0}”.", query.Trim()));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

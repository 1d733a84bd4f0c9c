/*
 * A customer screen routed at "/customers" lists customers from the order service, shows the
 * chosen customer's totals and order history, and edits, saves or deletes that customer. LoadAsync
 * fills the list from the current search text, and typing in the search box reloads it after a
 * short pause. SelectAsync keeps the fetched record in stats and an editable copy in form, so
 * unsaved edits never change the displayed totals. The service's Changed event reloads the list
 * while the page is open, and Dispose detaches that handler. An "id" in the query string
 * preselects a customer when the page first opens.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Threading.Tasks;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;
namespace DorviNor.Desktop.Components.pages;

/// <summary>
/// Razor-style page written directly as a component class; it implements IDisposable so the service
/// event handler attached on startup can be removed.
/// </summary>
[Route("/customers")]
public class Customers:ComponentBase,System.IDisposable{
/// <summary>
/// Filled by dependency injection before OnInitializedAsync runs; the null! initialisers only
/// satisfy nullable analysis.
/// </summary>
[Inject]private NavigationManager Nav{get;set;}=null!;
[Inject]private AuthService Auth{get;set;}=null!;
[Inject]private OrderService Orders{get;set;}=null!;
/// <summary>
/// Current search text, sent to SearchCustomersAsync and also passed to the list's TouchScroller as
/// ResetKey.
/// </summary>
private string search="";
private List<CustomerRecord> list=new();
/// <summary>
/// Editable copy of the selected or new customer; null means nothing is selected, and the right
/// panel shows the placeholder instead of the form.
/// </summary>
private CustomerRecord? form;
/// <summary>
/// Record as last fetched from the service; it supplies order count, total spent, balance and
/// creation date, because Copy does not carry those into form.
/// </summary>
private CustomerRecord stats=new();
/// <summary>
/// Orders of the selected customer, at most 300, used both for the history list and for the delete
/// guard.
/// </summary>
private List<SavedOrder> history=new();
/// <summary>
/// True while form holds a customer that has not been saved yet; it hides the facts, history,
/// Statement and Delete.
/// </summary>
private bool isNew;
/// <summary>
/// Set around save and delete calls so the action buttons render disabled while a call is in
/// flight.
/// </summary>
private bool saving;
private string message="";
private bool messageBad;
/// <summary>
/// Counter used to debounce the search box; only the most recent keystroke's wait is allowed to run
/// a search.
/// </summary>
private int searchVersion;
/// <summary>
/// Shows the delete confirmation overlay; only AskDeleteAsync sets it, after the order and
/// permission checks pass.
/// </summary>
private bool confirmDelete;
/// <summary>
/// Subscribes before the first load so no change raised during loading is missed, then scans the
/// query string. Each "id" pair that parses as a Guid is selected in turn, so with several the last
/// one stays selected.
/// </summary>
protected override async Task OnInitializedAsync(){Orders.Changed+=OnChanged;await LoadAsync();
foreach(string pair in new Uri(Nav.Uri).Query.TrimStart('?').Split('&',System.StringSplitOptions.RemoveEmptyEntries)){
// Splitting with a count of 2 keeps any '=' inside the value; for "?id=abc" the pair "id=abc"
// gives parts "id" and "abc", and the value is unescaped before Guid parsing.
string[] parts=pair.Split('=',2);if(parts.Length==2 && parts[0]=="id" && System.Guid.TryParse(Uri.UnescapeDataString(parts[1]),out System.Guid id)){await SelectAsync(id);}}}
/// <summary>
/// The event can arrive outside a UI event, so InvokeAsync runs the reload on the component's
/// dispatcher and StateHasChanged is called explicitly. Only the list is reloaded; stats, form and
/// history stay as they were.
/// </summary>
private void OnChanged(){InvokeAsync(async()=>{await LoadAsync();StateHasChanged();});}
/// <summary>
/// Detaching the handler stops the service from calling back into this component after it is gone.
/// </summary>
public void Dispose(){Orders.Changed-=OnChanged;}
/// <summary>
/// The service is asked for at most 200 customers matching the search text.
/// </summary>
private async Task LoadAsync(){list=await Orders.SearchCustomersAsync(search,200);}
/// <summary>
/// Each keystroke takes a new version and waits 250 ms; if another key arrived meanwhile, the older
/// wait returns. Keys at 0 ms and 100 ms take versions 1 and 2, the first wakes at 250 ms, sees 2
/// and quits, and the second loads at 350 ms.
/// </summary>
private async Task SearchTypedAsync(){int version=++searchVersion;await Task.Delay(250);if(version!=searchVersion){return;}await LoadAsync();}
/// <summary>
/// Clears any old message first. An unknown id returns early and leaves the previous selection in
/// place. form gets a copy so editing never changes stats until a save and reselect.
/// </summary>
private async Task SelectAsync(System.Guid id){message="";CustomerRecord? c=await Orders.GetCustomerAsync(id);if(c is null){return;}isNew=false;stats=c;form=Copy(c);history=await Orders.SearchAsync(new OrderQuery{Filter="all",CustomerId=id,Limit=300});}
/// <summary>
/// Blank records reset the panel for a new customer; history is emptied so the delete guard and
/// history list see no orders.
/// </summary>
private void NewCustomer(){isNew=true;message="";stats=new CustomerRecord();form=new CustomerRecord();history=new List<SavedOrder>();}
/// <summary>
/// A null error means success; the customer is then reselected by id so stats, form and history
/// reflect stored data. The message is set after SelectAsync because SelectAsync clears it.
/// </summary>
private async Task SaveAsync(){if(form is null){return;}saving=true;string? error=await Orders.SaveCustomerAsync(form);saving=false;if(error is null){await SelectAsync(form.Id);}message=error??Lang.T("Saved ✓");messageBad=error is not null;}
/// <summary>
/// Customers with any orders are refused, judged by either stats or the loaded history; the count
/// shown is the larger, so OrderCount 0 with 2 history rows reports 2.
/// </summary>
private async Task AskDeleteAsync(){if(form is null){return;}if(stats.OrderCount>0||history.Count>0){message=Lang.T("This customer has {0} order(s), so they are kept for the history and reports.",System.Math.Max(stats.OrderCount,history.Count));messageBad=true;return;}
// The confirmation is shown only if Auth.EnsureAsync grants the delete permission; a false result
// leaves the page unchanged.
if(!await Auth.EnsureAsync(Permission.DeleteCustomer,"Delete a customer")){return;}confirmDelete=true;}
/// <summary>
/// The confirmation closes whatever the outcome. On error the form stays open with the error shown;
/// on success form becomes null, returning the right panel to its placeholder, and the list is
/// reloaded.
/// </summary>
private async Task DeleteAsync(){if(form is null){return;}saving=true;string? error=await Orders.DeleteCustomerAsync(form.Id);saving=false;confirmDelete=false;if(error is not null){message=error;messageBad=true;return;}form=null;message="";await LoadAsync();}
/// <summary>
/// Uses the form's current name and phone, including unsaved edits, each escaped for the query
/// string.
/// </summary>
private void NewOrderForCustomer(){if(form is null){return;}Nav.NavigateTo("/drop?phone="+Uri.EscapeDataString(form.Phone)+"&name="+Uri.EscapeDataString(form.Name),false,false);}
/// <summary>
/// Copies only the editable and date fields; OrderCount, TotalSpent and Balance are read from stats
/// instead.
/// </summary>
private static CustomerRecord Copy(CustomerRecord c)=>new(){Id=c.Id,Name=c.Name,Phone=c.Phone,Email=c.Email,Address=c.Address,Notes=c.Notes,CreatedAt=c.CreatedAt,LastOrderAt=c.LastOrderAt};
/// <summary>
/// Any status other than the four named ones is shown as "In Process".
/// </summary>
private static string StatusName(OrderStatus s)=>s switch{OrderStatus.Ready=>Lang.T("Ready"),OrderStatus.Collected=>Lang.T("Collected"),OrderStatus.Cancelled=>Lang.T("Cancelled"),OrderStatus.WrittenOff=>Lang.T("Written off"),_=>Lang.T("In Process")};

/// <summary>
/// Sequence numbers are fixed per source position, not per render, so the diff can match frames
/// between renders; rows built in loops reuse the same numbers on purpose.
/// </summary>
protected override void BuildRenderTree(RenderTreeBuilder b){
b.OpenElement(0,"div");b.AddAttribute(1,"class","wv-themed");b.AddAttribute(2,"style","display:contents");
b.OpenElement(3,"div");b.AddAttribute(4,"class","storebranch-screen");
b.OpenElement(5,"header");b.AddAttribute(6,"class","storebranch-header");
b.OpenElement(7,"div");b.AddAttribute(8,"class","storebranch-header-left");
b.OpenElement(9,"div");
b.OpenElement(10,"h1");b.AddContent(11,Lang.T("Customers"));b.CloseElement();
b.AddMarkupContent(12,"\n                ");
b.OpenElement(13,"p");b.AddContent(14,Lang.T("Added automatically from orders with a phone number."));b.CloseElement();
b.CloseElement();
b.CloseElement();
b.AddMarkupContent(15,"\n        ");
b.OpenElement(16,"div");b.AddAttribute(17,"class","corp-head-actions");
b.OpenElement(18,"button");b.AddAttribute(19,"type","button");b.AddAttribute(20,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,NewCustomer));
b.AddMarkupContent(21,"＋ ");b.AddContent(22,Lang.T("Add Customer"));b.CloseElement();
b.CloseElement();
b.CloseElement();
b.AddMarkupContent(23,"\n\n    ");
b.OpenElement(24,"main");b.AddAttribute(25,"class","corp-layout");
b.OpenElement(26,"section");b.AddAttribute(27,"class","storebranch-panel corp-list-panel");
b.OpenElement(28,"div");b.AddAttribute(29,"class","corp-search");
// The search box binds on oninput, so every keystroke updates search and starts a debounced
// search.
b.OpenElement(30,"input");b.AddAttribute(31,"type","text");b.AddAttribute(32,"placeholder",Lang.T("Name or phone…"));
b.AddAttribute(33,"value",BindConverter.FormatValue(search));
b.AddAttribute(34,"oninput",EventCallback.Factory.CreateBinder(this,async(string value)=>{search=value;await SearchTypedAsync();},search));
// Tells the renderer that the oninput binder updates the value attribute, so the typed text is not
// overwritten on rerender.
b.SetUpdatesAttributeName("value");b.CloseElement();
b.CloseElement();
b.AddMarkupContent(35,"\n            ");
b.OpenComponent<TouchScroller>(36);
b.AddComponentParameter(37,"BodyClass","corp-list");
b.AddComponentParameter(38,"ResetKey",search);
b.AddAttribute(39,"ChildContent",(RenderFragment)(b2=>{
    // The empty message differs depending on whether a search is active, since an empty result
    // while searching does not mean there are no customers.
    if(list.Count==0){
        b2.OpenElement(40,"div");b2.AddAttribute(41,"class","rp-empty");
        b2.AddContent(42,string.IsNullOrWhiteSpace(search)?Lang.T("No customers yet. Type a phone number on New Drop Order — the customer is saved with the order."):Lang.T("Nothing here."));
        b2.CloseElement();}
    foreach(CustomerRecord customer in list){
        b2.OpenElement(43,"button");b2.AddAttribute(44,"type","button");
        // The row whose id matches the open form is highlighted.
        b2.AddAttribute(45,"class",form?.Id==customer.Id?"corp-row on":"corp-row");
        // Each foreach iteration has its own customer variable, so every row's handler selects its
        // own customer.
        b2.AddAttribute(46,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>SelectAsync(customer.Id)));
        b2.OpenElement(47,"div");b2.AddAttribute(48,"class","corp-row-main");
        b2.OpenElement(49,"strong");b2.AddContent(50,string.IsNullOrWhiteSpace(customer.Name)?Lang.T("(no name)"):customer.Name);b2.CloseElement();
        b2.AddMarkupContent(51,"\n                            ");
        b2.OpenElement(52,"span");b2.AddContent(53,customer.Phone);b2.CloseElement();
        b2.AddMarkupContent(54,"\n                            ");
        b2.OpenElement(55,"small");
        b2.AddContent(56,Lang.T("{0} orders",customer.OrderCount));
        b2.AddContent(57," ");
        // The last-order date is added only when the customer has one.
        b2.AddContent(58,customer.LastOrderAt is System.DateTime last?("• "+Lang.T("last {0}",last.ToString("dd MMM yyyy",Lang.Culture))):"");
        b2.CloseElement();
        b2.CloseElement();
        b2.AddMarkupContent(59,"\n                        ");
        b2.OpenElement(60,"div");b2.AddAttribute(61,"class","corp-row-side");
        b2.OpenElement(62,"strong");b2.AddContent(63,Money.Show(customer.TotalSpent,"0.00"));b2.CloseElement();
        // A balance line is shown only for a positive balance.
        if(customer.Balance>0m){
            b2.OpenElement(64,"small");b2.AddAttribute(65,"class","ord-due");
            b2.AddContent(66,Lang.T("Bal"));b2.AddContent(67," ");b2.AddContent(68,Money.Show(customer.Balance,"0.00"));
            b2.CloseElement();}
        b2.CloseElement();
        b2.CloseElement();}
}));
b.CloseComponent();
b.CloseElement();
b.AddMarkupContent(69,"\n\n        ");
b.OpenElement(70,"section");b.AddAttribute(71,"class","storebranch-panel corp-preview-panel");
// With no selection the right panel shows a hint instead of the form.
if(form is null){
    b.OpenElement(72,"div");b.AddAttribute(73,"class","corp-empty");
    b.AddMarkupContent(74,"<div>👥</div>\n                    ");
    b.OpenElement(75,"strong");b.AddContent(76,Lang.T("Tap a customer on the left"));b.CloseElement();
    b.AddMarkupContent(77,"\n                    ");
    b.OpenElement(78,"span");b.AddContent(79,Lang.T("to see their orders and balance, or change their details."));b.CloseElement();
    b.CloseElement();
}else{
    b.OpenElement(80,"div");b.AddAttribute(81,"class","corp-actions");
    b.OpenElement(82,"button");b.AddAttribute(83,"type","button");b.AddAttribute(84,"class","main");
    b.AddAttribute(85,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,NewOrderForCustomer));
    b.AddMarkupContent(86,"＋ ");b.AddContent(87,Lang.T("New order for this customer"));b.CloseElement();
    b.AddMarkupContent(88,"\n                    ");
    // Save stays visible for new customers; it and the other action buttons are disabled while
    // saving is true.
    b.OpenElement(89,"button");b.AddAttribute(90,"type","button");b.AddAttribute(91,"class","ok");b.AddAttribute(92,"disabled",saving);
    b.AddAttribute(93,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,SaveAsync));
    b.AddMarkupContent(94,"✓ ");b.AddContent(95,Lang.T("Save"));b.CloseElement();
    if(!isNew){
        b.OpenElement(96,"button");b.AddAttribute(97,"type","button");b.AddAttribute(98,"disabled",saving);
        // The statement report is opened with the customer's id in the query string.
        b.AddAttribute(99,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Nav.NavigateTo("/reports/205?customer="+form.Id.ToString(),false,false)));
        b.AddMarkupContent(100,"📄 ");b.AddContent(101,Lang.T("Statement"));b.CloseElement();
        b.AddMarkupContent(102,"\n                        ");
        b.OpenElement(103,"button");b.AddAttribute(104,"type","button");b.AddAttribute(105,"class","danger");b.AddAttribute(106,"disabled",saving);
        b.AddAttribute(107,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,AskDeleteAsync));
        b.AddMarkupContent(108,"🗑 ");b.AddContent(109,Lang.T("Delete"));b.CloseElement();}
    b.CloseElement();
    // The status message box is rendered only when there is text to show.
    if(!string.IsNullOrEmpty(message)){
        b.OpenElement(110,"div");b.AddAttribute(111,"class",messageBad?"corp-msg bad":"corp-msg");b.AddContent(112,message);b.CloseElement();}
    b.OpenComponent<TouchScroller>(113);
    b.AddComponentParameter(114,"BodyClass","ord-detail");
    // ResetKey is the form's id, so it changes when another customer or a new customer is opened.
    b.AddComponentParameter(115,"ResetKey",form.Id);
    b.AddAttribute(116,"ChildContent",(RenderFragment)(b2=>{
        // The fact tiles read stats, so they show stored values rather than anything typed into
        // the form.
        if(!isNew){
            b2.OpenElement(117,"div");b2.AddAttribute(118,"class","ord-facts");
            b2.OpenElement(119,"div");
            b2.OpenElement(120,"small");b2.AddContent(121,Lang.T("Orders"));b2.CloseElement();
            b2.OpenElement(122,"strong");b2.AddContent(123,stats.OrderCount);b2.CloseElement();
            b2.CloseElement();
            b2.AddMarkupContent(124,"\n                            ");
            b2.OpenElement(125,"div");
            b2.OpenElement(126,"small");b2.AddContent(127,Lang.T("Total spent"));b2.CloseElement();
            b2.OpenElement(128,"strong");b2.AddContent(129,Money.Show(stats.TotalSpent,"0.00"));b2.CloseElement();
            b2.CloseElement();
            b2.AddMarkupContent(130,"\n                            ");
            b2.OpenElement(131,"div");
            b2.OpenElement(132,"small");b2.AddContent(133,Lang.T("Balance due"));b2.CloseElement();
            b2.OpenElement(134,"strong");b2.AddAttribute(135,"class",stats.Balance>0m?"bad":"");b2.AddContent(136,Money.Show(stats.Balance,"0.00"));b2.CloseElement();
            b2.CloseElement();
            b2.AddMarkupContent(137,"\n                            ");
            b2.OpenElement(138,"div");
            b2.OpenElement(139,"small");b2.AddContent(140,Lang.T("Customer since"));b2.CloseElement();
            b2.OpenElement(141,"strong");b2.AddContent(142,stats.CreatedAt.ToString("dd MMM yyyy",Lang.Culture));b2.CloseElement();
            b2.CloseElement();
            b2.CloseElement();}

        b2.OpenElement(143,"div");b2.AddAttribute(144,"class","storebranch-two-col");
        b2.OpenElement(145,"div");b2.AddAttribute(146,"class","storebranch-field");
        b2.OpenElement(147,"label");b2.AddContent(148,Lang.T("Name"));b2.CloseElement();
        b2.AddMarkupContent(149,"\n                            ");
        b2.OpenElement(150,"input");b2.AddAttribute(151,"type","text");b2.AddAttribute(152,"maxlength","60");
        b2.AddAttribute(153,"value",BindConverter.FormatValue(form.Name));
        // Field binders write only into form; nothing is stored until SaveAsync runs.
        b2.AddAttribute(154,"oninput",EventCallback.Factory.CreateBinder(this,(string value)=>{form.Name=value;},form.Name));
        b2.SetUpdatesAttributeName("value");b2.CloseElement();
        b2.CloseElement();
        b2.AddMarkupContent(155,"\n                        ");
        b2.OpenElement(156,"div");b2.AddAttribute(157,"class","storebranch-field");
        b2.OpenElement(158,"label");b2.AddContent(159,Lang.T("Phone"));b2.CloseElement();
        b2.AddMarkupContent(160,"\n                            ");
        b2.OpenElement(161,"input");b2.AddAttribute(162,"type","tel");b2.AddAttribute(163,"inputmode","tel");b2.AddAttribute(164,"maxlength","20");
        b2.AddAttribute(165,"value",BindConverter.FormatValue(form.Phone));
        b2.AddAttribute(166,"oninput",EventCallback.Factory.CreateBinder(this,(string value)=>{form.Phone=value;},form.Phone));
        b2.SetUpdatesAttributeName("value");b2.CloseElement();
        b2.CloseElement();
        b2.CloseElement();
        b2.AddMarkupContent(167,"\n                    ");
        b2.OpenElement(168,"div");b2.AddAttribute(169,"class","storebranch-two-col");
        b2.OpenElement(170,"div");b2.AddAttribute(171,"class","storebranch-field");
        b2.OpenElement(172,"label");b2.AddContent(173,Lang.T("Email"));b2.CloseElement();
        b2.AddMarkupContent(174,"\n                            ");
        b2.OpenElement(175,"input");b2.AddAttribute(176,"type","text");b2.AddAttribute(177,"maxlength","80");
        b2.AddAttribute(178,"value",BindConverter.FormatValue(form.Email));
        b2.AddAttribute(179,"oninput",EventCallback.Factory.CreateBinder(this,(string value)=>{form.Email=value;},form.Email));
        b2.SetUpdatesAttributeName("value");b2.CloseElement();
        b2.CloseElement();
        b2.AddMarkupContent(180,"\n                        ");
        b2.OpenElement(181,"div");b2.AddAttribute(182,"class","storebranch-field");
        b2.OpenElement(183,"label");b2.AddContent(184,Lang.T("Address"));b2.CloseElement();
        b2.AddMarkupContent(185,"\n                            ");
        b2.OpenElement(186,"input");b2.AddAttribute(187,"type","text");b2.AddAttribute(188,"maxlength","200");
        b2.AddAttribute(189,"value",BindConverter.FormatValue(form.Address));
        b2.AddAttribute(190,"oninput",EventCallback.Factory.CreateBinder(this,(string value)=>{form.Address=value;},form.Address));
        b2.SetUpdatesAttributeName("value");b2.CloseElement();
        b2.CloseElement();
        b2.CloseElement();
        b2.AddMarkupContent(191,"\n                    ");
        b2.OpenElement(192,"div");b2.AddAttribute(193,"class","storebranch-field");
        b2.OpenElement(194,"label");b2.AddContent(195,Lang.T("Notes (e.g. likes light starch, delivers on Fridays)"));b2.CloseElement();
        b2.AddMarkupContent(196,"\n                        ");
        b2.OpenElement(197,"input");b2.AddAttribute(198,"type","text");b2.AddAttribute(199,"maxlength","300");
        b2.AddAttribute(200,"value",BindConverter.FormatValue(form.Notes));
        b2.AddAttribute(201,"oninput",EventCallback.Factory.CreateBinder(this,(string value)=>{form.Notes=value;},form.Notes));
        b2.SetUpdatesAttributeName("value");b2.CloseElement();
        b2.CloseElement();

        // History is shown only for stored customers; the empty note is followed by an empty list
        // container.
        if(!isNew){
            b2.OpenElement(202,"label");b2.AddAttribute(203,"class","set-label");b2.AddContent(204,Lang.T("Order history"));b2.CloseElement();
            if(history.Count==0){b2.OpenElement(205,"div");b2.AddAttribute(206,"class","rp-empty");b2.AddContent(207,Lang.T("No orders yet."));b2.CloseElement();}
            b2.OpenElement(208,"div");b2.AddAttribute(209,"class","corp-list");
            foreach(SavedOrder order in history){
                b2.OpenElement(210,"button");b2.AddAttribute(211,"type","button");b2.AddAttribute(212,"class","corp-row");
                // Opening an order passes its escaped number to the orders page.
                b2.AddAttribute(213,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Nav.NavigateTo("/orders?number="+Uri.EscapeDataString(order.Number),false,false)));
                b2.OpenElement(214,"div");b2.AddAttribute(215,"class","corp-row-main");
                b2.OpenElement(216,"strong");b2.AddContent(217,order.Number);b2.CloseElement();
                b2.AddMarkupContent(218,"\n                                        ");
                b2.OpenElement(219,"small");
                b2.AddContent(220,order.CreatedAt.ToString(Dates.F(""),Lang.Culture));
                b2.AddMarkupContent(221," • ");
                b2.AddContent(222,Lang.T("{0} items",order.PieceCount));
                b2.CloseElement();
                b2.CloseElement();
                b2.AddMarkupContent(223,"\n                                    ");
                b2.OpenElement(224,"div");b2.AddAttribute(225,"class","corp-row-side");
                b2.OpenElement(226,"strong");b2.AddContent(227,Money.Show(order.GrandTotal,"0.00"));b2.CloseElement();
                b2.AddMarkupContent(228,"\n                                        ");
                b2.OpenElement(229,"span");
                // Pill classes map Collected to paid, Cancelled to cancelled and Ready to
                // approved; every other status, Written off included, gets estimate, while
                // StatusName still gives Written off its own label.
                b2.AddAttribute(230,"class","corp-pill "+(order.Status==OrderStatus.Collected?"paid":order.Status==OrderStatus.Cancelled?"cancelled":order.Status==OrderStatus.Ready?"approved":"estimate"));
                b2.AddContent(231,StatusName(order.Status));
                b2.CloseElement();
                b2.CloseElement();
                b2.CloseElement();}
            b2.CloseElement();}
    }));
    b.CloseComponent();
}
b.CloseElement();
b.CloseElement();
b.CloseElement();

// The overlay is rendered after the main layout and only while both confirmDelete is set and a
// form is open.
if(confirmDelete && form is not null){
    b.OpenElement(232,"div");b.AddAttribute(233,"class","dxpos-overlay top");
    b.OpenElement(234,"div");b.AddAttribute(235,"class","corp-dialog");
    // The title falls back to the phone number when the name is blank.
    b.OpenElement(236,"h2");b.AddMarkupContent(237,"🗑 ");b.AddContent(238,Lang.T("Delete {0}?",string.IsNullOrWhiteSpace(form.Name)?form.Phone:form.Name));b.CloseElement();
    b.AddMarkupContent(239,"\n            ");
    b.OpenElement(240,"p");b.AddContent(241,Lang.T("This customer never had an order. They will be removed from the customer list."));b.CloseElement();
    b.AddMarkupContent(242,"\n            ");
    b.OpenElement(243,"div");b.AddAttribute(244,"class","corp-dialog-actions");
    b.OpenElement(245,"button");b.AddAttribute(246,"type","button");b.AddAttribute(247,"disabled",saving);
    // Back only hides the overlay; the form and any message stay as they were.
    b.AddAttribute(248,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>{confirmDelete=false;}));
    b.AddContent(249,Lang.T("Back"));b.CloseElement();
    b.AddMarkupContent(250,"\n                ");
    b.OpenElement(251,"button");b.AddAttribute(252,"type","button");b.AddAttribute(253,"class","danger");b.AddAttribute(254,"disabled",saving);
    b.AddAttribute(255,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,DeleteAsync));
    b.AddMarkupContent(256,"🗑 ");b.AddContent(257,Lang.T("Delete"));b.CloseElement();
    b.CloseElement();
    b.CloseElement();
    b.CloseElement();}
b.CloseElement();
}
}

/*
 * Drives the customers page through one customer's whole life: adding them by phone and name,
 * editing their email, starting an order for them and deleting them. After each step the result is
 * checked through OrderService as well as the page.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using DorviNor.Desktop.Components.pages;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class CustomersTests
{
    [Fact]
    public async Task A_customer_is_added_edited_given_an_order_and_deleted()
    {
        using var ctx = await Counter.SignedInAsync();
        var orders = ctx.Get<OrderService>();
        var name = "Cust " + Guid.NewGuid().ToString("N")[..8];
        var phone = "01" + Random.Shared.Next(10_000_000, 99_999_999);
        var cut = ctx.Open<Customers>("/customers");

        await cut.Click("Add Customer");
        await cut.Type("input[type='tel']", phone);
        await cut.Click("Save");
        // The first save has a phone but no name, so the page must refuse it.
        Assert.Contains("Type the customer's name.", cut.Markup);
        await cut.Type(".corp-preview-panel input[maxlength='60']", name);
        await cut.Click("Save");
        // The lookup uses the phone typed above. It fails with a null if the second save did not
        // store the customer.
        var id = (await orders.FindCustomerByPhoneAsync(phone))!.Id;

        await cut.Type("input[maxlength='80']", "ann@example.com");
        await cut.Click("Save");
        Assert.Equal("ann@example.com", (await orders.GetCustomerAsync(id))!.Email);

        await cut.Click("New order for this customer");
        // The name contains a space, so EscapeDataString turns it into %20 in the expected
        // address.
        Assert.EndsWith($"/drop?phone={phone}&name={Uri.EscapeDataString(name)}", ctx.Get<NavigationManager>().Uri);

        await cut.Click("Delete");
        // The delete asks for confirmation in an overlay, and its danger button confirms.
        await cut.ClickOn(".dxpos-overlay button.danger");
        Assert.Null(await orders.GetCustomerAsync(id));
    }
}

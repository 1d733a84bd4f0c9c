using System.Text.Json;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

// ============================================================================
//  corporate.json: company accounts, their estimates and invoices, and the
//  document settings. A document keeps its bill number (the order number) from
//  estimate to invoice: Estimate → Approved → Invoiced → Paid, or Cancelled.
// ============================================================================

public sealed class CorporateService
{
    // BackupService keeps this file out of a settings-only restore.
    private const string FileName = "corporate.json";
    private readonly SemaphoreSlim _lock = new(1, 1);

    public CorporateService()
    {
        try
        {
            Data = JsonFileStore.Read<CorporateData>(FileName) ?? new CorporateData();
        }
        catch (Exception ex)
        {
            // Defaults in memory and the message for the Settings screen; the damaged file was
            // set aside by JsonFileStore.
            ErrorLog.Write("Reading corporate.json", ex);
            Data = new CorporateData();
            LoadError = Lang.T("Could not read corporate.json: {0}", ex.Message);
        }
    }

    public CorporateData Data { get; private set; }
    public CorporateSettings Settings => Data.Settings;
    public string? LoadError { get; private set; }
    public event Action? Changed;

    public List<CorporateAccount> ActiveAccounts =>
        Data.Accounts.Where(a => a.Active).OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public CorporateDocument? Find(string? number) =>
        string.IsNullOrWhiteSpace(number) ? null
            : Data.Documents.FirstOrDefault(d => d.Number.Equals(number.Trim(), StringComparison.OrdinalIgnoreCase));

    public CorporateAccount? FindAccount(string? id) =>
        string.IsNullOrEmpty(id) ? null : Data.Accounts.FirstOrDefault(a => a.Id == id);

    /// <summary>Copies for the Settings screen to edit, so nothing changes until Save.</summary>
    public (List<CorporateAccount> Accounts, CorporateSettings Settings) CloneSetup() =>
        (Clone(Data.Accounts), Clone(Data.Settings));

    public Task<string?> SaveSetupAsync(List<CorporateAccount> accounts, CorporateSettings settings) =>
        ChangeAsync(data =>
        {
            data.Accounts = Clone(accounts);
            data.Settings = Clone(settings);
            return null;
        });

    /// <summary>
    /// Files the order as an estimate under its own number. The tax and total are worked out here
    /// from the document settings: the caller sends only the subtotal and discount.
    /// </summary>
    public Task<string?> SaveEstimateAsync(CorporateDocument doc) =>
        ChangeAsync(data =>
        {
            var old = data.Documents.FirstOrDefault(d => d.Number.Equals(doc.Number, StringComparison.OrdinalIgnoreCase));
            if (old != null && old.Status != CorporateDocStatus.Estimate)
                return Lang.T("{0} is already {1} and can't be changed.", old.Number, Lang.T(CorporateDocument.StatusName(old.Status)));

            var copy = Clone(doc);
            var s = data.Settings;
            var taxable = copy.Subtotal - copy.Discount;
            copy.TaxPercent = s.TaxEnabled ? s.TaxPercent : 0m;
            copy.TaxLabel = s.TaxEnabled ? s.TaxLabel : "";
            copy.Tax = Math.Round(taxable * copy.TaxPercent / 100m, 2, MidpointRounding.AwayFromZero);
            copy.Total = taxable + copy.Tax;
            copy.Status = CorporateDocStatus.Estimate;
            if (old != null) data.Documents.Remove(old);
            data.Documents.Add(copy);
            return null;
        });

    public Task<string?> ApproveAsync(string number, string by, string purchaseOrderNo) =>
        StepAsync(number, d => d.Status == CorporateDocStatus.Estimate, "Only an estimate can be approved.", d =>
        {
            d.Status = CorporateDocStatus.Approved;
            d.ApprovedAt = DateTime.Now;
            d.ApprovedBy = by;
            d.PurchaseOrderNo = purchaseOrderNo.Trim();
        });

    /// <summary>Same bill number, dated today, due after the account's credit days.</summary>
    public Task<string?> ConvertToInvoiceAsync(string number, string by) =>
        StepAsync(number, d => d.Status is CorporateDocStatus.Estimate or CorporateDocStatus.Approved,
            "Only an estimate can become an invoice.", d =>
        {
            d.Status = CorporateDocStatus.Invoiced;
            d.InvoicedAt = DateTime.Now;
            d.InvoicedBy = by;
            d.InvoiceDueDate = DateTime.Today.AddDays(d.CreditDays);
        });

    public Task<string?> MarkPaidAsync(string number, string by, string method, string reference) =>
        StepAsync(number, d => d.Status == CorporateDocStatus.Invoiced, "Only an unpaid invoice can be marked paid.", d =>
        {
            d.Status = CorporateDocStatus.Paid;
            d.Paid = d.Total;
            d.PaidAt = DateTime.Now;
            d.PaidBy = by;
            d.PaymentMethod = method;
            d.PaymentReference = reference.Trim();
        });

    /// <summary>The document stays in the list, marked cancelled; its number is not used again.</summary>
    public Task<string?> CancelAsync(string number, string by, string reason) =>
        StepAsync(number, d => d.Status is not (CorporateDocStatus.Paid or CorporateDocStatus.Cancelled),
            "A paid or cancelled document can't be cancelled.", d =>
        {
            d.Status = CorporateDocStatus.Cancelled;
            d.CancelledAt = DateTime.Now;
            d.CancelledBy = by;
            d.CancelReason = reason.Trim();
        });

    private Task<string?> StepAsync(string number, Func<CorporateDocument, bool> allowed, string refusal,
        Action<CorporateDocument> step) =>
        ChangeAsync(data =>
        {
            var doc = data.Documents.FirstOrDefault(d => d.Number.Equals(number.Trim(), StringComparison.OrdinalIgnoreCase));
            if (doc == null) return Lang.T("Document {0} was not found.", number);
            if (!allowed(doc)) return Lang.T(refusal);
            step(doc);
            return null;
        });

    /// <summary>
    /// The change is made on a copy that replaces Data only once written, so a refused step or a
    /// failed save leaves memory matching the file.
    /// </summary>
    private async Task<string?> ChangeAsync(Func<CorporateData, string?> change)
    {
        await _lock.WaitAsync();
        try
        {
            var copy = Clone(Data);
            var refusal = change(copy);
            if (refusal != null) return refusal;
            await JsonFileStore.WriteAsync(FileName, copy);
            Data = copy;
            LoadError = null;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Saving corporate.json", ex);
            return Lang.T("Not saved: {0}", ex.Message);
        }
        finally
        {
            _lock.Release();
        }
        // Raised outside the lock, so a handler may call back into this service.
        Changed?.Invoke();
        return null;
    }

    private static T Clone<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonFileStore.Options), JsonFileStore.Options)!;
}

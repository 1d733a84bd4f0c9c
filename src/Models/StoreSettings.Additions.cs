using System;
using System.Collections.Generic;

namespace DorviNor.Desktop.Models;

/// <summary>
/// POS order engine — the live settings: pricing rules (turnaround, express,
/// discount, storage), payments, WhatsApp, receipts, devices, and system setup.
/// </summary>
public sealed class PosSettings
{
    public TurnaroundSettings Turnaround { get; set; } = new();
    public ExpressSettings Express { get; set; } = new();
    public DiscountSettings Discounts { get; set; } = new();
    public StorageChargeSettings Storage { get; set; } = new();
    public PaymentSettings Payments { get; set; } = new();
    public WhatsAppSettings WhatsApp { get; set; } = new();
    public ReceiptSettings Receipts { get; set; } = new();
    public DeviceSettings Devices { get; set; } = new();
    public SystemSettings SystemSetup { get; set; } = new();
}

public sealed class TurnaroundSettings
{
    /// <summary>Standard service — default 3 calendar days.</summary>
    public int ReadyDays { get; set; } = 3;
    /// <summary>A later time on the ready date — default 6pm.</summary>
    public int ReadyMinutes { get; set; } = 1080;
    /// <summary>Roll a ready date that lands on a closed day forward to the next open day.</summary>
    public bool SkipClosedDays { get; set; } = true;
    /// <summary>Count days only on days the business is open.</summary>
    public bool CountOpenDaysOnly { get; set; }
    /// <summary>Drop-offs after this time move the ready date to the next open day.</summary>
    public bool CutOffEnabled { get; set; }
    public int CutOffMinutes { get; set; } = 1020; // 5pm
    /// <summary>Weekly closed days that don't count as "open".</summary>
    public List<DayOfWeek> ClosedWeekdays { get; set; } = new();
    /// <summary>Named holidays — they don't count as "open".</summary>
    public List<Holiday> Holidays { get; set; } = new();
}

public sealed class Holiday
{
    public DateTime Date { get; set; }
    public string Name { get; set; } = "";
}

public sealed class ExpressSettings
{
    /// <summary>Default 100 (= 2× the standard price).</summary>
    public decimal UpchargePercent { get; set; } = 100;
    public bool ChangesReadyDate { get; set; } = true;
    public int ReadyDays { get; set; } = 1;
    public int ReadyMinutes { get; set; } = 1080;
    /// <summary>Categories the express upcharge doesn't apply to.</summary>
    public List<string> ExcludedCategories { get; set; } = new() { "Added Service" };
}

public sealed class DiscountSettings
{
    public List<decimal> PresetPercents { get; set; } = new() { 5, 10, 15, 20 };
    public bool AllowCustomAmount { get; set; } = true;
    /// <summary>Cap on a single order's discount — managers override.</summary>
    public decimal MaxPercent { get; set; } = 50;
}

public sealed class StorageChargeSettings
{
    /// <summary>Default off — a charge starts only after the grace period below.</summary>
    public bool Enabled { get; set; }
    public int ChargeAfterDays { get; set; } = 90;
    /// <summary>true = % of order total, false = fixed amount.</summary>
    public bool IsPercent { get; set; } = true;
    public decimal Amount { get; set; } = 10;
    /// <summary>Floor when the percentage works out small — default RM10.</summary>
    public decimal MinimumCharge { get; set; } = 10;
    /// <summary>Charge again every X days after the first.</summary>
    public bool RepeatEnabled { get; set; } = true;
    public int RepeatEveryDays { get; set; } = 30;
    public bool RepeatIsPercent { get; set; } = true;
    public decimal RepeatAmount { get; set; } = 10;
    /// <summary>Stop charging after this long in storage.</summary>
    public int WriteOffAfterDays { get; set; } = 180;
    public bool PrintNotice { get; set; } = true;
    public string NoticeText { get; set; } = "Items not collected within 90 days of the ready date will be charged a storage fee.";
}

public sealed class PaymentSettings
{
    /// <summary>Customises like other option lists: Edit, Disable/Enable, Add,
    /// Remove(unless in use), Move Up / Move Down.</summary>
    public List<PaymentMethodSetting> Methods { get; set; } = PaymentMethodSetting.Defaults();
    /// <summary>Round cash totals to the nearest 5 sen.</summary>
    public bool CashRounding { get; set; } = true;
    /// <summary>Quick-amount buttons at the cash tendered prompt.</summary>
    public List<decimal> CashQuickNotes { get; set; } = new() { 10, 20, 50, 100 };
    /// <summary>Default on.</summary>
    public bool AllowPartPayment { get; set; } = true;
    public decimal DepositPercent { get; set; } = 50;
}

public sealed class PaymentMethodSetting
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "💳";
    public PaymentMethod Kind { get; set; } = PaymentMethod.Other;
    public bool Enabled { get; set; } = true;
    public string Hint { get; set; } = "";
    public bool RequireReference { get; set; }
    public string ReferenceLabel { get; set; } = "Reference no.";
    public decimal SurchargePercent { get; set; }
    public bool BuiltIn { get; set; }
    /// <summary>Own DuitNow / e-wallet QR image (wwwroot/uploads/...) — shown at
    /// checkout instead of a generated code.</summary>
    public string QrImage { get; set; } = "";

    public static List<PaymentMethodSetting> Defaults() => new()
    {
        new() { Id = "cash", Name = "Cash", Icon = "💵", Kind = PaymentMethod.Cash,
                Hint = "Rounded to nearest 5 sen", BuiltIn = true },
        new() { Id = "card", Name = "Debit / Credit Card", Icon = "💳", Kind = PaymentMethod.Card,
                Hint = "Card terminal", ReferenceLabel = "Approval code" },
        new() { Id = "duitnow", Name = "DuitNow QR", Icon = "📱", Kind = PaymentMethod.DuitNowQr,
                Hint = "Any bank / e-wallet app" },
        new() { Id = "tng", Name = "Touch 'n Go", Icon = "🔵", Kind = PaymentMethod.TouchNGo,
                Hint = "TNG eWallet" },
        new() { Id = "grabpay", Name = "GrabPay", Icon = "🟢", Kind = PaymentMethod.EWallet,
                Hint = "e-wallet", Enabled = false },
        new() { Id = "boost", Name = "Boost", Icon = "🔴", Kind = PaymentMethod.EWallet,
                Hint = "e-wallet", Enabled = false },
        new() { Id = "shopeepay", Name = "ShopeePay", Icon = "🟠", Kind = PaymentMethod.EWallet,
                Hint = "e-wallet", Enabled = false },
        new() { Id = "bank", Name = "Bank Transfer", Icon = "🏦", Kind = PaymentMethod.BankTransfer,
                Hint = "Online / corporate", RequireReference = true, ReferenceLabel = "Transfer ref no." },
        new() { Id = "paylater", Name = "Pay Later", Icon = "🕒", Kind = PaymentMethod.PayLater,
                Hint = "Collect on pickup", BuiltIn = true },
    };

    /// <summary>Display name for a payment kind.</summary>
    public static string KindName(PaymentMethod kind) => kind switch
    {
        PaymentMethod.Cash => "Cash",
        PaymentMethod.Card => "Card",
        PaymentMethod.DuitNowQr => "DuitNow QR",
        PaymentMethod.TouchNGo => "Touch 'n Go",
        PaymentMethod.EWallet => "e-Wallet",
        PaymentMethod.BankTransfer => "Bank Transfer",
        PaymentMethod.PayLater => "Pay Later",
        _ => "Other",
    };
}

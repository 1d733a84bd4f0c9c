/*
 * Corporate document states; Estimate, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Models;

public enum CorporateDocStatus
{
    Estimate,
    Approved,
    Invoiced,
    Paid,
    Cancelled,
}

/*
 * Bundles a permission and an action text with a TaskCompletionSource, whose bool result is handed
 * to any caller awaiting it.
 */
using System.Threading.Tasks;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

public sealed record ApprovalRequest(Permission Permission, string Action, TaskCompletionSource<bool> Result);

/*
 * User roles, written to JSON by name, so renaming one changes stored text.
 */
using System.Text.Json.Serialization;

namespace DorviNor.Desktop.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UserRole
{
    Admin,
    Manager,
    Cashier,
    Developer,
    TopAdmin,
}

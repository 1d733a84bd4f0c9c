/*
 * WhatsApp modes; Off is declared first, so it is the default value.
 */
namespace DorviNor.Desktop.Models;

public enum WhatsAppMode
{
    Off,
    ClickToChat,
    CloudApi,
}

/*
 * Connection states; Checking, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Services;

public enum ConnectionState
{
    Checking,
    Online,
    NoInternet,
    Offline,
}

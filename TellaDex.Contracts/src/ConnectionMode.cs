/*
 * Two ways a connection runs, with Proxy as the zero default.
 */
namespace TellaDex.Contracts;

public enum ConnectionMode
{
    Proxy,
    Tun
}

/*
 * Log severity levels, declared in increasing numeric order from Debug to Error.
 */
namespace Ixrivex.AuthProxy.Diagnostics;

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error,
}

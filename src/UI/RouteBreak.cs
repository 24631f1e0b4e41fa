/*
 * Declares the five-value RouteBreak enumeration for the UI layer.
 */
namespace TunMon.UI;

/// <summary>
/// None is zero, so a default or unset RouteBreak reads as None.
/// </summary>
public enum RouteBreak { None, Link, Proxy, Server, Bypass }

/*
 * Lists the two proxy cores, Xray and Singbox, as enum values.
 */
namespace TunMon.Core;

public enum CoreKind { Xray, Singbox }

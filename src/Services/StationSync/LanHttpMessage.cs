/*
 * Immutable record holding an HTTP request's method, target and decoded body text.
 */
using System.Net.Sockets;

namespace dalsaNo.Services.StationSync;

public sealed record LanHttpMessage(string Method, string Target, string Body);

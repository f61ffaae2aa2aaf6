using System.Net;

namespace TalneNex.Shared;

/// <summary>
/// .NET Framework 4.8 has no HttpStatusCode.TooManyRequests; DeviceTokenClient reads it as a
/// static member.
/// </summary>
internal static class HttpStatusCodeExtensions
{
    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }
}

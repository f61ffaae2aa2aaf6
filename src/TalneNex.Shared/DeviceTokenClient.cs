/*
 * Exchanges a device secret for an access token. The constructor checks the hub address and builds
 * the token endpoint. GetTokenAsync then posts the secret and returns the token only when the
 * grant is well formed and not yet expired.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace TalneNex.Shared;

public sealed record DeviceTokenRequest(string Secret);
public sealed record DeviceTokenGrant(string AccessToken, DateTimeOffset ExpiresAt);

public sealed class DeviceTokenClient
{
    /// <summary>
    /// One client is shared by all instances. Redirects are not followed, so a 3xx reply is not a
    /// success and GetTokenAsync throws.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    private readonly Uri _endpoint;
    private readonly string _secret;

    public DeviceTokenClient(string hubAddress, string secret)
    {
        var baseUri = new Uri(hubAddress);
        var local = baseUri.IsLoopback;
        if (baseUri.Scheme != "https" && !(baseUri.Scheme == "http" && local)
            || !string.IsNullOrEmpty(baseUri.UserInfo)
            || !string.IsNullOrEmpty(baseUri.Query)
            || !string.IsNullOrEmpty(baseUri.Fragment))
        {
            throw new InvalidOperationException("La autenticación del equipo requiere HTTPS.");
        }

        _endpoint = new Uri(baseUri, "/api/device-auth/token");
        _secret = secret;
    }

    public async Task<string> GetTokenAsync()
    {
        using var response = await Http.PostAsJsonAsync(_endpoint, new DeviceTokenRequest(_secret));
        // Status 403 and 429 are checked before the generic failure so that they keep their own
        // messages.
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new InvalidOperationException("Este equipo fue bloqueado por el administrador de TalneNex.");
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException("Demasiados intentos de conexión. Esperá un momento.");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("No se pudo autenticar este equipo. Verificá que TalneNex esté actualizado.");

        var grant = await response.Content.ReadFromJsonAsync<DeviceTokenGrant>();
        // Expiry is compared against the local UTC clock.
        if (grant is null || string.IsNullOrWhiteSpace(grant.AccessToken) || grant.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidDataException("Respuesta de autenticación inválida.");
        return grant.AccessToken;
    }
}

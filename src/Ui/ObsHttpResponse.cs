using System.Text;

namespace AionDPS.Ui;

/// <summary>An answer of the OBS overlay server: status code, content type and body bytes.</summary>
public sealed record ObsHttpResponse(int StatusCode, string ContentType, byte[] Body)
{
    /// <summary>A text body sent as UTF-8; <paramref name="contentType"/> names the charset.</summary>
    public static ObsHttpResponse Text(string text, string contentType, int statusCode = 200)
        => new(statusCode, contentType, Encoding.UTF8.GetBytes(text));
}

/*
 * Builds an HTTP handler that refuses redirects and decompression. It accepts a server certificate
 * only when standard validation reports no errors and, if pins exist, its SHA-256 matches one.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lanlato.Agent.Transport;

internal static class TransportHttp
{
    public static HttpClientHandler CreatePinnedHandler(string[] certificateSha256)
    {
        return new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
            {
                if (certificate is null || errors != SslPolicyErrors.None)
                {
                    return false;
                }
                // An empty pin list leaves the decision to standard validation alone.
                if (certificateSha256.Length == 0)
                {
                    return true;
                }
                // The hash of the certificate's raw bytes is uppercase hex, so the comparison
                // ignores case to let lowercase pins match.
                string actual = Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));
                return certificateSha256.Contains(actual, StringComparer.OrdinalIgnoreCase);
            }
        };
    }
}

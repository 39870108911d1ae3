/*
 * Obtains and renews KSeF access tokens. GetAccessTokenAsync runs a fixed sequence: fetch a
 * challenge, build the auth XML for the configured NIP, and sign it with the loaded certificate
 * and private key. It then submits the signed XML, polls its status until it finishes, and redeems
 * the temporary authentication token for access and refresh tokens. EnsureValidAccessTokenAsync
 * takes that result later and swaps in a new access token only when the current one is close to
 * expiry.
 */
using KsefAPI.Configuration;
using KsefAPI.Ksef.Auth;
using KsefAPI.Logging;
using KsefAPI.Security;
using Serilog;

namespace KsefAPI.Services.Ksef
{
    public static class AuthService
    {
        public static async Task<AuthTokensResponse> GetAccessTokenAsync(
            HttpClient httpClient,
            AppConfiguration config)
        {
            var challenge = await KsefAuthClient.GetChallengeAsync(httpClient);
            Log.Debug("Received challenge: {Challenge}", challenge);

            var authXml = AuthTokenRequestBuilder.GenerateAuthXml(
                challenge,
                config.Nip);

            Log.Debug("Auth XML:{NewLine}{AuthXml}", Environment.NewLine, LogBodyFormatter.Format(authXml));

            var certWithPrivateKey = CertificateLoader.LoadCertificate(
                config.CertificatePath,
                config.PrivateKeyPath,
                config.CertificatePassword);

            Log.Debug("Certificate loaded");

            var signedXml = XadesSignatureService.Sign(
                authXml,
                certWithPrivateKey);

            Log.Debug("Signed XML");

            var authInit = await KsefAuthClient.SendSignedAuthXmlAsync(httpClient, signedXml);

            Log.Debug("ReferenceNumber: {ReferenceNumber}", authInit.ReferenceNumber);
            Log.Debug("AuthenticationToken valid until: {ValidUntil}", authInit.AuthenticationToken.ValidUntil);

            // The status is polled about once a second for up to two minutes, counted from after
            // submission.
            var timeoutAt = DateTimeOffset.UtcNow.AddMinutes(2);

            while (true)
            {
                var authStatus = await KsefAuthClient.GetAuthStatusAsync(
                    httpClient,
                    authInit.ReferenceNumber,
                    authInit.AuthenticationToken.Token);

                Log.Information(
                    "Auth status code: {AuthStatusCode}, description: {AuthStatusDescription}",
                    authStatus.Status.Code,
                    authStatus.Status.Description);

                // 200 ends the wait and 400 or above is a rejection; any other code keeps the loop
                // polling. The deadline is checked only after the code, so a final answer that
                // arrives late is still used.
                if (authStatus.Status.Code == 200)
                    break;

                if (authStatus.Status.Code >= 400)
                    throw new InvalidOperationException(
                        $"Uwierzytelnienie nie powiodło się. Code={authStatus.Status.Code}, description={authStatus.Status.Description}");

                if (DateTimeOffset.UtcNow >= timeoutAt)
                    throw new TimeoutException("Przekroczono czas oczekiwania na zakończenie uwierzytelnienia.");

                await Task.Delay(1000);
            }

            // Redemption uses the temporary authentication token and happens only after the status
            // reached 200.
            var tokens = await KsefAuthClient.RedeemTokenAsync(httpClient, authInit.AuthenticationToken.Token);

            Log.Debug("AccessToken valid until: {TokensAccessTokenValidUntil}", tokens.AccessToken.ValidUntil);
            Log.Debug("RefreshToken valid until: {TokensRefreshTokenValidUntil}", tokens.RefreshToken.ValidUntil);

            return tokens;
        }

        /// <summary>
        /// Refreshes when the access token expires within one minute. An expiry 30 seconds away
        /// triggers a refresh, while one 5 minutes away returns the same instance unchanged. The
        /// result is a copy with only AccessToken replaced, so the refresh token and other fields
        /// carry over.
        /// </summary>
        public static async Task<AuthTokensResponse> EnsureValidAccessTokenAsync(
            HttpClient httpClient,
            AuthTokensResponse tokens)
        {
            var refreshSkew = TimeSpan.FromMinutes(1);
            var now = DateTimeOffset.UtcNow;

            if (tokens.AccessToken.ValidUntil > now.Add(refreshSkew))
                return tokens;

            var refreshResponse = await KsefAuthClient.RefreshAccessTokenAsync(
                httpClient,
                tokens.RefreshToken.Token);

            Log.Information(
                "Refreshed accessToken valid until: {RefreshedAccessTokenValidUntil}",
                refreshResponse.AccessToken.ValidUntil);

            return tokens with
            {
                AccessToken = refreshResponse.AccessToken
            };
        }
    }
}

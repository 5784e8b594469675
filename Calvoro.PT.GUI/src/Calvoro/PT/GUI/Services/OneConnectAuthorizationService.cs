using Microsoft.Identity.Client;

using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Calvoro.PT.GUI.Services
{
    public class OneConnectCommunicationSettings
    {
        public string[] ApiScopes { get; set; }

        /// <summary>
        /// Name of the AD B2C tenant configured for an application.
        /// </summary>
        public string TenantName { get; set; }

        /// <summary>
        /// Configures the AD B2C tenant, formed using the tenant name.
        /// </summary>
        public string Tenant => TenantName + ".onmicrosoft.com";

        /// <summary>
        /// This is the host name of the Azure Active Directory B2C service in the public cloud.
        /// </summary>
        public string AzureAdB2CHostname => TenantName + ".b2clogin.com";
        
        /// <summary>
        /// Hardcoded redirect URI of the one connect sign in service.
        /// </summary>
        public string RedirectUri => "http://localhost";
        
        /// <summary>
        /// ClientId is the ID assigned to your AD B2C application (or client) where you define the reply URLs, secret, required APIs, and other configurations.
        /// <para/>
        /// It is also called the "Application (client) ID" under the Azure active directory app registration.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// We specify the user experience (UX) policy using the policy ID, like SignInPolicyName.You can find the your policy ID.
        /// </summary>
        public string SignInPolicyName { get; set; }
        
        /// <summary>
        /// Configures authority with instance.
        /// </summary>
        public string AuthorityBase => $"https://{AzureAdB2CHostname}/tfp/{Tenant}/";
        
        /// <summary>
        /// Combination of authority and sign-in policy.
        /// </summary>
        public string AuthoritySignUpSignIn => AuthorityBase + SignInPolicyName;
    }

    /// <summary>
    /// All members rely on _application and _settings, which UpdateSettings sets. Because the
    /// static constructor calls it, a bad configuration surfaces as a TypeInitializationException
    /// on first use, and the class stays unusable for the rest of the process.
    /// </summary>
    public static class OneConnectAuthorizationService
    {
        private static IPublicClientApplication _application;
        private static OneConnectCommunicationSettings _settings;
        private static TokenCacheHelper _tokenCache;

        static OneConnectAuthorizationService()
        {
            UpdateSettings();
        }
        
        /// <summary>
        /// Will update communication settings with local config files.
        /// This cannot be done automatically since user shouldn't be signed in at the time of the update
        /// </summary>
        public static void UpdateSettings()
        {
            _settings = JsonSerializer.Deserialize<OneConnectCommunicationSettings>(AppConfigHelper.GetUserCheckConfiguration());
            _application = PublicClientApplicationBuilder.Create(_settings.ClientId)
                       .WithB2CAuthority(_settings.AuthoritySignUpSignIn)
                       .WithRedirectUri(_settings.RedirectUri)
                       .Build();
            // Each new application keeps its tokens in the same file cache.
            _tokenCache = new TokenCacheHelper(_application.UserTokenCache);
        }

        /// <summary>
        /// Sign in with authority redirect. This will redirect to web based login for 1connect.
        /// </summary>
        /// <returns>Returns email and id token from the 1connect sign in service</returns>
        public static async Task<(string email, string idToken)> SignInAsync()
        {
            AuthenticationResult result = null;

            try
            {
                // Check for existing accounts
                var accounts = await _application.GetAccountsAsync();
                // Only the first cached account is used. If the silent call needs interaction, it
                // throws MsalUiRequiredException, which is handled below by an interactive
                // sign-in.
                if (accounts.Any())
                {
                    // Try to acquire a token silently
                    result = await _application.AcquireTokenSilent(_settings.ApiScopes, accounts.FirstOrDefault())
                                               .ExecuteAsync();
                }
                else
                {
                    // If no accounts, acquire token interactively
                    result = await _application.AcquireTokenInteractive(_settings.ApiScopes)
                                               .WithAuthority(_settings.AuthoritySignUpSignIn, true)
                                               .WithPrompt(Prompt.ForceLogin)
                                               .ExecuteAsync();
                }
                return (ExtractEmailFromIdToken(result.IdToken), result.IdToken);
            }
            catch (MsalUiRequiredException)
            {
                // This exception is thrown when interaction is required (e.g., consent, password change)
                try
                {
                    result = await _application.AcquireTokenInteractive(_settings.ApiScopes)
                                               .WithAuthority(_settings.AuthoritySignUpSignIn, true)
                                               .WithPrompt(Prompt.ForceLogin)
                                               .ExecuteAsync();
                    return (ExtractEmailFromIdToken(result.IdToken), result.IdToken);
                }
                catch (MsalServiceException serviceEx) when (serviceEx.ErrorCode == "temporarily_unavailable" || serviceEx.ErrorCode == "network_not_available")
                {
                    throw new NetworkUnavailableException("Network issue. Please check your internet connection.");
                }
                catch (MsalException)
                {
                    throw new AuthenticationFailedException("Sign-in failed. Please try again.");
                }
            }
            catch (HttpRequestException)
            {
                // Handles network issues like DNS errors or unreachable endpoints
                throw new NetworkUnavailableException("Unable to connect to the authentication server. Please check your internet connection.");
            }
            catch (Exception ex)
            {
                // Fallback for unexpected errors
                throw new Exception("An unexpected error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// This method will check if the user is already signed in. 
        /// </summary>
        /// <returns>Returns email and id token from auth service</returns>
        public static async Task<(string email, string idToken)> GetAuthorizedUser()
        {
            try
            {
                var accounts = await _application.GetAccountsAsync();
                if (accounts.Any())
                {
                    var result = await _application.AcquireTokenSilent(_settings.ApiScopes, accounts.FirstOrDefault())
                                                   .ExecuteAsync();
                    return (ExtractEmailFromIdToken(result.IdToken), result.IdToken);
                }
                else return (string.Empty, string.Empty);
            }
            catch (MsalUiRequiredException)
            {
                return (string.Empty, string.Empty);
            }
            catch (HttpRequestException)
            {
                // Handles network issues like DNS errors or unreachable endpoints
                throw new NetworkUnavailableException("Network issue. Unable to determine authorization status.");
            }
            catch (Exception ex)
            {
                // Fallback for unexpected errors
                throw new Exception("An unexpected error occurred: " + ex.Message);
            }
            
        }

        /// <summary>
        /// Method to logout the current user. The method will also lock the user out from other applications.
        /// </summary>
        public static async Task SignOutAsync()
        {
            // Accounts are removed before the file is deleted. Each removal triggers
            // AfterAccessNotification, which rewrites the file. Deleting first would let that
            // write restore the cache, and the next BeforeAccessNotification would load it again.
            var accounts = await _application.GetAccountsAsync();
            foreach (var account in accounts)
            {
                await _application.RemoveAsync(account);
            }

            // Delete the MSAL cache file if it exists
            if (System.IO.File.Exists(TokenCacheHelper.CacheFilePath))
            {
                System.IO.File.Delete(TokenCacheHelper.CacheFilePath);
            }
        }

        /// <summary>
        /// Will check if there is any valid token, and return the account email that is attached
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="Exception"></exception>
        private static string ExtractEmailFromIdToken(string idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                throw new ArgumentException("ID token cannot be null or empty.", nameof(idToken));
            }

            var handler = new JwtSecurityTokenHandler();
            if (!handler.CanReadToken(idToken))
            {
                throw new ArgumentException("Invalid ID token format.", nameof(idToken));
            }

            var jsonToken = handler.ReadJwtToken(idToken);

            // The email is read from the "emails" claim. If several are present, the first is
            // taken; if there are none, the method throws.
            var emailClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "emails");

            if (emailClaim != null)
            {
                return emailClaim.Value;
            }

            throw new Exception("Email claim not found in ID token.");
        }
    }

    /// <summary>
    /// The cache file is per user and encrypted with DPAPI in CurrentUser scope. A file copied from
    /// another Windows account fails to unprotect inside the MSAL notification.
    /// </summary>
    public class TokenCacheHelper
    {
        public static readonly string CacheFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Calvoro\PT", "msal_cache.msalcache.bin");
        /// <summary>
        /// Static, so it serializes file access across all helper instances in this process, but
        /// not across processes.
        /// </summary>
        private static readonly object FileLock = new object();

        private readonly ITokenCache _tokenCache;

        public TokenCacheHelper(ITokenCache tokenCache)
        {
            _tokenCache = tokenCache;

            _tokenCache.SetBeforeAccess(BeforeAccessNotification);
            _tokenCache.SetAfterAccess(AfterAccessNotification);
        }

        private static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                byte[] tokenCacheData = null;
                if (System.IO.File.Exists(CacheFilePath))
                {
                    // Читаем зашифрованный файл
                    var protectedData = System.IO.File.ReadAllBytes(CacheFilePath);
                    // Расшифровываем данные
                    tokenCacheData = System.Security.Cryptography.ProtectedData.Unprotect(
                        protectedData,
                        null, // Optional entropy
                        System.Security.Cryptography.DataProtectionScope.CurrentUser); // Scope: CurrentUser или LocalMachine
                }

                // Десериализуем в MSAL
                args.TokenCache.DeserializeMsalV3(tokenCacheData, shouldClearExistingCache: false);
            }
        }

        private static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // The file is written only when MSAL reports a change, so silent reads that change
            // nothing leave it untouched.
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // After SignOutAsync deletes the file, or on first use, the folder may not
                    // exist yet.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CacheFilePath));

                    // Сериализуем в массив байт
                    var tokenCacheData = args.TokenCache.SerializeMsalV3();
                    // Шифруем данные
                    var protectedData = System.Security.Cryptography.ProtectedData.Protect(
                        tokenCacheData,
                        null, // Optional entropy
                        System.Security.Cryptography.DataProtectionScope.CurrentUser); // Scope: CurrentUser или LocalMachine
                    // Записываем в файл
                    System.IO.File.WriteAllBytes(CacheFilePath, protectedData);
                }
            }
        }
    }

    /// <summary>
    /// Thrown by SignInAsync and GetAuthorizedUser with a message meant for the user.
    /// </summary>
    public class NetworkUnavailableException : Exception
    {
        public NetworkUnavailableException(string message) : base(message) { }
    }

    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string message) : base(message) { }
    }

}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// The server's REST interface: JSON over HTTP, the session token as a bearer header. Every
    /// call is awaited; answers may complete off the main thread. A refused call throws
    /// ApiException, a call that never got an answer throws it with the code NETWORK_ERROR.
    /// </summary>
    public class ApiClient
    {
        // Each call sets its own time limit (see Call).
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");

        /// <summary>The server origin, without a trailing slash.</summary>
        public string BaseUrl { get; }

        private string sessionToken = "";
        public string SessionToken
        {
            get => sessionToken;
            set => sessionToken = value ?? "";
        }

        /// <summary>The language the server answers in.</summary>
        public static string Lang => I18n.Locale;

        // Set by a 401 on calls that stand on the session; the ticket request reports its own.
        private int unauthorized;

        public ApiClient(string baseUrl)
        {
            var url = (baseUrl ?? "").Trim().TrimEnd('/');
            if (url.Length > 0 && !url.Contains("://")) url = "https://" + url;
            BaseUrl = url;
        }

        /// <summary>True once after a call was refused as unauthorized.</summary>
        public bool ConsumeUnauthorized()
        {
            return Interlocked.Exchange(ref unauthorized, 0) == 1;
        }

        // ----- account

        public async Task Register(string username, string password, string email, string inviteCode, TermsConsent terms)
        {
            await Call(HttpMethod.Post, "/api/auth/register", Json(
                "username", username, "password", password, "email", email ?? "",
                "invite_code", inviteCode ?? "",
                "terms_version", terms != null ? terms.Version : "",
                "age_confirmed", terms != null && terms.Age));
        }

        public async Task Login(string username, string password)
        {
            TakeToken(await Call(HttpMethod.Post, "/api/auth/login", Json("username", username, "password", password)));
        }

        /// <summary>The signed-in account, or null when the server knows no session.</summary>
        public async Task<AccountInfo> Me()
        {
            try
            {
                return Parse<AccountInfo>(await Call(HttpMethod.Get, "/api/me", null));
            }
            catch (ApiException e) when (e.Status == 401)
            {
                return null;
            }
        }

        /// <summary>Ends the session on the server; the local token is dropped whatever the answer.</summary>
        public async Task Logout()
        {
            try { await Call(HttpMethod.Post, "/api/auth/logout", "{}", false); }
            catch (ApiException) { }
            SessionToken = "";
        }

        /// <summary>Fire and forget; without a session the server refuses it and nothing follows.</summary>
        public void SetLocale(string locale)
        {
            _ = Quiet(Call(Patch, "/api/me/locale", Json("locale", locale), false));
        }

        public async Task<bool> SetFaction(string factionId)
        {
            try
            {
                await Call(Patch, "/api/me/faction", Json("faction_id", factionId));
                return true;
            }
            catch (ApiException)
            {
                return false;
            }
        }

        public async Task SetDisplayName(string displayName)
        {
            await Call(Patch, "/api/me/display-name", Json("display_name", displayName));
        }

        public async Task SetEmail(string email, string password)
        {
            await Call(Patch, "/api/me/email", Json("email", email, "password", password));
        }

        public async Task ResendEmailVerification()
        {
            await Call(HttpMethod.Post, "/api/me/email/verification", "{}");
        }

        public async Task DeleteAccount(string password)
        {
            await Call(HttpMethod.Post, "/api/me/delete", Json("password", password));
            SessionToken = "";
        }

        public async Task<DeviceSession[]> DeviceList()
        {
            var list = Parse<DeviceListAnswer>(await Call(HttpMethod.Get, "/api/me/devices", null));
            return list.devices ?? new DeviceSession[0];
        }

        /// <summary>Ends one device session, or with id 0 every one but the current; answers how many ended.</summary>
        public async Task<int> RevokeDevices(long id)
        {
            return Parse<RevokeAnswer>(await Call(HttpMethod.Post, "/api/me/devices/revoke", Json("id", id))).revoked;
        }

        public async Task RequestPasswordReset(string email)
        {
            await Call(HttpMethod.Post, "/api/auth/password-reset", Json("email", email));
        }

        public async Task RequestInvite(string email, string name, string message, bool consent)
        {
            await Call(HttpMethod.Post, "/api/invite-requests", Json(
                "email", email, "name", name ?? "", "message", message ?? "", "consent", consent));
        }

        // ----- demo

        public async Task StartDemo(string code)
        {
            TakeToken(await Call(HttpMethod.Post, "/api/demo/start", Json("code", code ?? "")));
        }

        /// <summary>Turns the demo into a full account; the server answers with a new token.</summary>
        public async Task ClaimDemo(string username, string password, string inviteCode, TermsConsent terms)
        {
            TakeToken(await Call(HttpMethod.Post, "/api/demo/claim", Json(
                "username", username, "password", password, "invite_code", inviteCode ?? "",
                "terms_version", terms != null ? terms.Version : "",
                "age_confirmed", terms != null && terms.Age)));
        }

        // ----- game connection

        public async Task<string> RequestWsTicket()
        {
            return Parse<TicketAnswer>(await Call(HttpMethod.Post, "/api/ws-ticket", "{}", false)).ticket ?? "";
        }

        /// <summary>The game socket's address; a cached catalogue is offered by its version.</summary>
        public string WsUrl(string ticket, string catalogueVersion)
        {
            var origin = BaseUrl.StartsWith("https://") ? "wss://" + BaseUrl.Substring(8)
                : BaseUrl.StartsWith("http://") ? "ws://" + BaseUrl.Substring(7) : BaseUrl;
            var url = origin + "/ws?ticket=" + Uri.EscapeDataString(ticket ?? "");
            if (!string.IsNullOrEmpty(catalogueVersion))
                url += "&catalogue_version=" + Uri.EscapeDataString(catalogueVersion);
            return url;
        }

        // ----- server facts

        public async Task<VersionInfo> Version()
        {
            return Parse<VersionInfo>(await Call(HttpMethod.Get, "/api/version", null));
        }

        /// <summary>The legal texts' current version, empty when it could not be read.</summary>
        public async Task<string> LegalVersion()
        {
            var legal = await Legal();
            return legal?.version ?? "";
        }

        /// <summary>Page name to path of the legal texts, null when they could not be read.</summary>
        public async Task<Dictionary<string, string>> LegalPaths()
        {
            var legal = await Legal();
            if (legal == null) return null;
            var paths = new Dictionary<string, string>();
            foreach (var page in legal.pages ?? new LegalPage[0])
                if (!string.IsNullOrEmpty(page.page) && !string.IsNullOrEmpty(page.path)) paths[page.page] = page.path;
            return paths;
        }

        private async Task<LegalAnswer> Legal()
        {
            try { return Parse<LegalAnswer>(await Call(HttpMethod.Get, "/api/legal", null)); }
            catch (ApiException) { return null; }
        }

        /// <summary>The donation offer, null when the server has none or could not be asked.</summary>
        public async Task<SupportOffer> Support()
        {
            try { return Parse<SupportOffer>(await Call(HttpMethod.Get, "/api/support", null)); }
            catch (ApiException) { return null; }
        }

        // ----- payments (the server answers a hosted checkout page; nothing is charged here)

        public async Task<string> StartPremiumCheckout(string packageId)
        {
            return Parse<UrlAnswer>(await Call(HttpMethod.Post, "/api/premium/checkout", Json("package_id", packageId))).url;
        }

        /// <summary>A preset by key, or with an empty key a free amount in cents.</summary>
        public async Task<string> StartSupportCheckout(string preset, long amountCents)
        {
            return Parse<UrlAnswer>(await Call(HttpMethod.Post, "/api/support/checkout",
                Json("preset", preset ?? "", "amount_cents", amountCents))).url;
        }

        /// <summary>Posts a JSON body; true when the server accepted it. Never throws.</summary>
        public async Task<bool> PostJson(string path, string json)
        {
            try
            {
                await Call(HttpMethod.Post, path, json);
                return true;
            }
            catch (ApiException)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts a JSON body and hands back the answer's body; a refusal throws ApiException. A 401
        /// here is the caller's to handle, not a lost session.
        /// </summary>
        internal Task<string> PostForBody(string path, string json, int timeoutSeconds)
        {
            return Call(HttpMethod.Post, path, json, false, timeoutSeconds);
        }

        // ----- plumbing

        private async Task<string> Call(HttpMethod method, string path, string json, bool flagUnauthorized = true,
            int timeoutSeconds = 15)
        {
            HttpResponseMessage response;
            string body;
            try
            {
                using (var request = new HttpRequestMessage(method, BaseUrl + path))
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    if (sessionToken.Length > 0)
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                    request.Headers.TryAddWithoutValidation("Accept-Language", Lang);
                    request.Headers.TryAddWithoutValidation("User-Agent",
                        "Selbevan/" + Application.version + " Unity (" + Application.platform + ")");
                    response = await Http.SendAsync(request, timeout.Token);
                    body = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
                // No answer at all: unreachable, refused, timed out or a malformed address.
                throw new ApiException(0, "NETWORK_ERROR", 0);
            }

            using (response)
            {
                int status = (int)response.StatusCode;
                if (response.IsSuccessStatusCode) return body;

                string code = null;
                try { code = JsonUtility.FromJson<ErrorAnswer>(body)?.code; }
                catch (Exception) { }
                if (string.IsNullOrEmpty(code)) code = CodeFor(status);
                // A wrong password is a refusal of the form, not of the session.
                if (status == 401 && flagUnauthorized && code != "INVALID_CREDENTIALS")
                    Interlocked.Exchange(ref unauthorized, 1);
                throw new ApiException(status, code, RetryAfter(response));
            }
        }

        /// <summary>The code an error answer whose body names none gets.</summary>
        private static string CodeFor(int status)
        {
            switch (status)
            {
                case 401: return "NOT_AUTHENTICATED";
                case 403: return "FORBIDDEN";
                case 404: return "NOT_FOUND";
                case 429: return "RATE_LIMITED";
                case 503: return "SERVER_BUSY";
                default: return "SERVER_ERROR";
            }
        }

        /// <summary>The wait a Retry-After header asks, in whole seconds rounded up; 0 without one.</summary>
        private static int RetryAfter(HttpResponseMessage response)
        {
            var hint = response.Headers.RetryAfter;
            if (hint == null) return 0;
            double seconds = hint.Delta.HasValue ? hint.Delta.Value.TotalSeconds
                : hint.Date.HasValue ? (hint.Date.Value - DateTimeOffset.UtcNow).TotalSeconds : 0;
            return seconds > 0 ? (int)Math.Ceiling(seconds) : 0;
        }

        private static T Parse<T>(string body) where T : class
        {
            T value = null;
            try { value = JsonUtility.FromJson<T>(body); }
            catch (Exception) { }
            if (value == null) throw new ApiException(200, "SERVER_ERROR", 0);
            return value;
        }

        private void TakeToken(string body)
        {
            // Web builds keep the session in a cookie and may get no token at all.
            var token = Parse<TokenAnswer>(body).token;
            if (!string.IsNullOrEmpty(token)) SessionToken = token;
        }

        private static async Task Quiet(Task call)
        {
            try { await call; }
            catch (ApiException) { }
        }

        /// <summary>A JSON object from name and value pairs (strings, booleans and whole numbers).</summary>
        internal static string Json(params object[] pairs)
        {
            var json = new StringBuilder("{");
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (i > 0) json.Append(',');
                json.Append(JsonString((string)pairs[i])).Append(':');
                var value = pairs[i + 1];
                if (value == null) json.Append("null");
                else if (value is string s) json.Append(JsonString(s));
                else if (value is bool b) json.Append(b ? "true" : "false");
                else json.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return json.Append('}').ToString();
        }

        /// <summary>The text as a quoted JSON string literal.</summary>
        public static string JsonString(string text)
        {
            var json = new StringBuilder("\"");
            foreach (var c in text ?? "")
            {
                switch (c)
                {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\t': json.Append("\\t"); break;
                    default:
                        if (c < 0x20) json.Append("\\u").Append(((int)c).ToString("x4"));
                        else json.Append(c);
                        break;
                }
            }
            return json.Append('"').ToString();
        }

        /// <summary>One signed-in device of the account.</summary>
        [Serializable]
        public class DeviceSession
        {
            public long id;
            public bool current;
            public string client;
            public string os;
            /// <summary>RFC 3339, UTC.</summary>
            public string last_seen_at;
        }

        [Serializable] private class DeviceListAnswer { public DeviceSession[] devices; }
        [Serializable] private class RevokeAnswer { public int revoked; }
        [Serializable] private class TokenAnswer { public string token; }
        [Serializable] private class TicketAnswer { public string ticket; }
        [Serializable] private class UrlAnswer { public string url; }
        [Serializable] private class ErrorAnswer { public string code; }
        [Serializable] private class LegalAnswer { public string version; public LegalPage[] pages; }
        [Serializable] private class LegalPage { public string page; public string path; }
    }
}

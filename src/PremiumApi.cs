using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// The premium calls of the purchase flow, answered with callbacks on the main thread. All go
    /// through ApiClient's session; receipt verification and the Microsoft Store ticket are given
    /// 20 s. Only the server credits anything.
    /// </summary>
    public class PremiumApi
    {
        private readonly Func<ApiClient> api;

        /// <summary>The server's verdict on a store receipt.</summary>
        public class VerifyResult
        {
            /// <summary>"credited", "already_credited" or "nothing_pending".</summary>
            public string Status = "";
            /// <summary>Gems credited; zero when the answer names none.</summary>
            public long Amount;
        }

        [Serializable] private class VerifyAnswer { public string status; public long amount; }
        [Serializable] private class TicketAnswer { public string ticket; public string publisher_user_id; }

        /// <summary>The client is read on every call, so a new login is picked up.</summary>
        public PremiumApi(Func<ApiClient> api)
        {
            this.api = api;
        }

        /// <summary>
        /// Asks for a hosted checkout page for the package; the URL is null when none came. The build
        /// channel is not part of the checkout request.
        /// </summary>
        public async void StartCheckout(string packageId, string build, Action<PremiumResponse, string> done)
        {
            PremiumResponse res;
            string url = null;
            try
            {
                url = await api().StartPremiumCheckout(packageId);
                res = PremiumResponse.Success(200);
            }
            catch (ApiException e) { res = PremiumResponse.Of(e); }
            catch (Exception) { res = PremiumResponse.Failure(0, "NETWORK_ERROR", 0f); }
            await Awaiters.MainThread;
            done(res, url);
        }

        /// <summary>Sends a store receipt for verification; the result is null unless the answer was OK.</summary>
        public async void Verify(string provider, string packageId, string receipt, Action<PremiumResponse, VerifyResult> done)
        {
            var (res, body) = await Post("/api/premium/verify", ApiClient.Json(
                "provider", provider ?? "", "package_id", packageId ?? "", "receipt", receipt ?? ""));
            VerifyResult result = null;
            if (res.Ok)
            {
                VerifyAnswer answer = Read<VerifyAnswer>(body);
                if (answer != null) result = new VerifyResult { Status = answer.status ?? "", Amount = answer.amount };
            }
            await Awaiters.MainThread;
            done(res, result);
        }

        /// <summary>
        /// The server's ticket for the Microsoft Store collections call, and the publisher user id it
        /// belongs to; both empty unless the answer was OK.
        /// </summary>
        public async void MicrosoftTicket(Action<PremiumResponse, string, string> done)
        {
            var (res, body) = await Post("/api/premium/microsoft/ticket", "{}");
            TicketAnswer answer = res.Ok ? Read<TicketAnswer>(body) : null;
            await Awaiters.MainThread;
            done(res, answer?.ticket ?? "", answer?.publisher_user_id ?? "");
        }

        private async Task<(PremiumResponse, string)> Post(string path, string json)
        {
            ApiClient client = api();
            if (client == null) return (PremiumResponse.Failure(0, "NOT_AUTHENTICATED", 0f), "");
            try { return (PremiumResponse.Success(200), await client.PostForBody(path, json, 20)); }
            catch (ApiException e) { return (PremiumResponse.Of(e), ""); }
        }

        private static T Read<T>(string body) where T : class
        {
            if (string.IsNullOrEmpty(body)) return null;
            try { return JsonUtility.FromJson<T>(body); }
            catch (Exception) { return null; }
        }
    }
}

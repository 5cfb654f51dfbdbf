using System;

namespace Selbevan.Client
{
    /// <summary>The signed-in account as the server describes it.</summary>
    [Serializable]
    public class AccountInfo
    {
        public long id;
        public string username;
        public string display_name;
        public string faction_id;
        public string locale;
        public bool is_demo;
        public bool has_email;
        public bool email_verified;
        public bool onboarding_dismissed;
        public string hud_settings;
    }

    /// <summary>The server's version and the switches the title screen reads.</summary>
    [Serializable]
    public class VersionInfo
    {
        public string version;
        public string channel;
        public string commit_hash;
        public string payment_mode;
        public string[] iap_providers;
        public bool demo_off;
        public bool invite_requests_open;

        public bool demoOff => demo_off;
    }

    /// <summary>The donation offer: fixed presets and the range of a free amount.</summary>
    [Serializable]
    public class SupportOffer
    {
        public string currency;
        public long min_cents;
        public long max_cents;
        public Preset[] presets;

        [Serializable]
        public class Preset
        {
            public string key;
            public long amount_cents;
        }
    }
}

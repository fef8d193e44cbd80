/*
 * Holds a fixed catalogue of supported printer models, each tied to its own web address, plus the
 * rules for which addresses a page may open. ToUrl turns a catalogue key or an absolute http(s)
 * address into a URL. ForUrl maps an address back to its entry by host name. Allowed decides
 * whether a navigation target stays within the permitted hosts.
 */
using System;
using System.Linq;

namespace VelbeTia
{
    internal class Site
    {
        public readonly string Key, Name, Url;
        public readonly string[] Tokens;
        public readonly bool Roll;

        public Site(string key, string name, bool roll, params string[] tokens)
        {
            Key = key; Name = name; Roll = roll; Tokens = tokens;
            Url = "https://" + key + ".velbetia.example/";
        }

        public override string ToString() { return Name; }
    }

    internal static class Sites
    {
        public static readonly Site[] All = new Site[] {
            new Site("d1070", "Epson SureLab SL-D1070", true, "SL-D1000", "D1070", "D1000"),
            new Site("d800",  "Epson SureLab SL-D800 / D860 / D870", true, "SL-D800", "D800", "D860", "D870"),
            new Site("d700",  "Epson SureLab SL-D700 / Fujifilm DX100", true, "SL-D700", "D700", "DX100"),
            new Site("de100", "Fujifilm Frontier DE100", true, "DE100"),
            new Site("d500",  "Epson SureLab SL-D500 / D560 / D570", true, "SL-D500", "D500", "D560", "D570"),
            new Site("p525l", "HiTi P525L", false, "P525"),
            new Site("6900",  "Kodak 6900", false, "6900"),
            new Site("l3250", "Epson EcoTank L3250 / L3251", false, "L3250", "L3251", "L3210", "L3150", "L3110"),
            new Site("u826",  "JoySpace U826 / U828", false, "JoySpace", "U826", "U828"),
        };

        public static string ToUrl(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            // A key match, ignoring case, wins over URL parsing; e.g. "D800" returns the d800
            // entry's address. Any other input must be an absolute http or https URI, or null is
            // returned.
            var site = All.FirstOrDefault(x => string.Equals(x.Key, s, StringComparison.OrdinalIgnoreCase));
            if (site != null) return site.Url;
            Uri u;
            if (Uri.TryCreate(s, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http"))
                return u.ToString();
            return null;
        }

        public static Site ForUrl(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return null;
            string h = u.Host.ToLowerInvariant();
            return All.FirstOrDefault(x => h == x.Key + ".velbetia.example" || h == "velbetia-" + x.Key + ".netlify.app");
        }

        private static bool Local(string h) { return h == "localhost" || h == "127.0.0.1"; }

        public static bool Allowed(Uri u, string siteUrl)
        {
            if (u.Scheme == "about") return true;
            Uri siteUri; Uri.TryCreate(siteUrl, UriKind.Absolute, out siteUri);
            string h = u.Host.ToLowerInvariant();
            // When the configured site runs on the local machine, local targets are allowed on any
            // scheme, including plain http.
            if (siteUri != null && Local(siteUri.Host) && Local(h)) return true;
            // Past this point only https passes, and only for the site's own host, the main domain
            // or its subdomains, or hosts with the velbetia- prefix on the alternate domain.
            if (u.Scheme != "https") return false;
            if (siteUri != null && h == siteUri.Host.ToLowerInvariant()) return true;
            if (h == "velbetia.example" || h.EndsWith(".velbetia.example")) return true;
            return h.StartsWith("velbetia-") && h.EndsWith(".netlify.app");
        }
    }
}

/*
 * Holds the host names, base URLs and route strings that the service and its client apps share, so
 * both sides build identical paths. Nested classes group routes by feature. Each pairs a const
 * template containing a {placeholder}, usable where a constant is required, with a method that
 * fills in the placeholder for a client request. Clients join these relative paths to Base, BaseV4
 * or BaseV6 to reach the server over a chosen address family.
 */
namespace BeltaVik.Shared
{
    public static class Endpoints
    {
        public const string Host   = "beltavik.example";
        public const string HostV4 = "v4.beltavik.example";
        public const string HostV6 = "v6.beltavik.example";

        public const string Api = "/api";

        public const string StunHost       = "stun.beltavik.example";
        public const int    StunPort       = 3478;
        public const string SecondStunHost = "stun.nextcloud.com";
        public const int    SecondStunPort = 443;

        /// <summary>
        /// These are computed properties built from the const hosts, and they always use https.
        /// </summary>
        public static string Base   => $"https://{Host}";
        public static string BaseV4 => $"https://{HostV4}";
        public static string BaseV6 => $"https://{HostV6}";

        public static class Probe
        {
            public const string POST_Ticket = $"{Api}/probe/ticket";
            /// <summary>
            /// Doubled braces in an interpolated const produce literal braces, so this becomes
            /// /api/probe/{id}, and POST_M_Run puts the real id in its place.
            /// </summary>
            public const string POST_Run    = $"{Api}/probe/{{id}}";
            public static string POST_M_Run(string id) => $"{Api}/probe/{id}";
        }

        public static class Knowledge
        {
            public const string GET_Manifest = $"{Api}/knowledge";
            public const string GET_File     = $"{Api}/knowledge/{{name}}";
            public static string GET_M_File(string name) => $"{Api}/knowledge/{name}";
        }

        public static class Speed
        {
            public const string GET_Down = $"{Api}/speed/down";
            public const string POST_Up  = $"{Api}/speed/up";
            /// <summary>
            /// Transfer limits: 25 * 1024 * 1024 = 26,214,400 bytes down and 10,485,760 bytes up.
            /// </summary>
            public const int MaxDownBytes = 25 * 1024 * 1024;
            public const int MaxUpBytes   = 10 * 1024 * 1024;
            public static string GET_M_Down(int bytes) => $"{Api}/speed/down?bytes={bytes}";
        }

        public static class Share
        {
            public const string POST_Create = $"{Api}/share";
            public const string DELETE_One  = $"{Api}/share/{{id}}";
            public static string DELETE_M_One(string id) => $"{Api}/share/{id}";
        }

        /// <summary>Download page, privacy page and per-platform downloads.</summary>
        public static class Downloads
        {
            public const string GET_Page     = "/";
            public const string GET_Privacy  = "/privacy";
            /// <summary>
            /// This is a plain string rather than an interpolated one, so single braces already
            /// stay literal.
            /// </summary>
            public const string GET_Platform = "/download/{platform}";
            public static string GET_M_Platform(string platform) => $"/download/{platform}";
        }

        /// <summary>F-Droid repository channel.</summary>
        public static class FDroid
        {
            public const string Repository  = "https://packages.example/fdroid/repo";
            public const string Fingerprint = "5F52CFF4F52F4E0B6DA6CD044BFCEAF78D1D42DB24F2470602DB7F19CBFDF846";
            /// <summary>
            /// Concatenating consts is still a compile-time constant: the repository URL with the
            /// fingerprint appended as a query parameter.
            /// </summary>
            public const string Add         = Repository + "?fingerprint=" + Fingerprint;
            public const string Obtainium   = "obtainium://app/";
        }

        /// <summary>Self-hosted Gitea forge for releases and source.</summary>
        public static class Gitea
        {
            public const string Origin = "https://git.example";
            public const string Repository = "Lordador/BeltaVik";
            /// <summary>
            /// Requests at most 10 releases from the forge's v1 API, while Releases and Source are
            /// the matching browser pages.
            /// </summary>
            public const string GET_Releases = $"{Origin}/api/v1/repos/{Repository}/releases?limit=10";
            public const string Releases = $"{Origin}/{Repository}/releases";
            public const string Source = $"{Origin}/{Repository}";
        }

        public static class Server
        {
            /// <summary>
            /// These server routes take no parameters, so they need no builder methods.
            /// </summary>
            public const string GET_Info = $"{Api}/info";
            public const string GET_Ip   = $"{Api}/ip";
        }
    }
}

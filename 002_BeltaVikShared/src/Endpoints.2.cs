/*
 * Holds the host names, base URLs, STUN server addresses and request paths shared across the
 * program, grouped by feature into nested static classes. Each parameterised route appears twice:
 * a constant template that keeps its brace placeholder, and an M method that builds the concrete
 * path by appending the argument as-is.
 */
namespace BeltaVik.Shared
{
    /// <summary>
    /// Canonical API surface. Every path the client can hit lives here — edit the server
    /// routes and this file in the same commit.
    /// </summary>
    public static class Endpoints
    {
        public const string Host = "service.example";
        public const string HostV4 = "v4." + Host;
        public const string HostV6 = "v6." + Host;
        public const string Api = "/api";

        public static string Base => "https://" + Host;
        public static string BaseV4 => "https://" + HostV4;
        public static string BaseV6 => "https://" + HostV6;

        public const string StunHost = "stun." + Host;
        public const int StunPort = 3478;
        public const string SecondStunHost = "stun.nextcloud.com";
        public const int SecondStunPort = 443;

        public static class Probe
        {
            public const string POST_Ticket = Api + "/probe/ticket";
            public const string POST_Run = Api + "/probe/{id}";
            /// <summary>
            /// POST_M_Run("abc") returns "/api/probe/abc", the POST_Run template with {id} filled
            /// in.
            /// </summary>
            public static string POST_M_Run(string id) => Api + "/probe/" + id;
        }

        public static class Knowledge
        {
            public const string GET_Manifest = Api + "/knowledge";
            public const string GET_File = Api + "/knowledge/{name}";
            public static string GET_M_File(string name) => Api + "/knowledge/" + name;
        }

        public static class Speed
        {
            public const string GET_Down = Api + "/speed/down";
            public const string POST_Up = Api + "/speed/up";

            /// <summary>
            /// This is 26,214,400 bytes, computed at compile time and within int range.
            /// </summary>
            public const int MaxDownBytes = 25 * 1024 * 1024;
            public const int MaxUpBytes = 10 * 1024 * 1024;

            /// <summary>
            /// GET_M_Down(1048576) yields "/api/speed/down?bytes=1048576"; the argument is not
            /// checked against MaxDownBytes here.
            /// </summary>
            public static string GET_M_Down(int bytes) => $"{Api}/speed/down?bytes={bytes}";
        }

        public static class Share
        {
            public const string POST_Create = Api + "/share";
            public const string DELETE_One = Api + "/share/{id}";
            public static string DELETE_M_One(string id) => Api + "/share/" + id;
        }

        public static class Downloads
        {
            /// <summary>
            /// Download routes carry no Api prefix, so they resolve from the site root.
            /// </summary>
            public const string GET_Page = "/";
            public const string GET_Privacy = "/privacy";
            public const string GET_Platform = "/download/{platform}";
            public static string GET_M_Platform(string platform) => "/download/" + platform;
        }

        public static class Gitea
        {
            public const string Origin = "https://git.example";
            public const string Repository = "example-org/example-repo";
            /// <summary>
            /// Unlike the relative API routes, this is an absolute URL on Origin, and its query
            /// string caps the result at ten entries.
            /// </summary>
            public const string GET_Releases = Origin + "/api/v1/repos/" + Repository + "/releases?limit=10";
            public const string Releases = Origin + "/" + Repository + "/releases";
            public const string Source = Origin + "/" + Repository;
        }

        public static class Server
        {
            public const string GET_Info = Api + "/info";
            public const string GET_Ip = Api + "/ip";
        }
    }
}

/*
 * Holds the shared strings and limits for the Authentication CLI: command group names, Editor menu
 * and dashboard paths, role names for messages, Player Accounts platforms and identity providers,
 * and field length and polling limits.
 */
namespace Unity.Services.Authentication.Cli
{
    /// <summary>
    /// Defines the constants used by Authentication's CLI
    /// </summary>
    static class AuthenticationCliConstants
    {
        /// <summary>
        /// Editor menu and dashboard locations are written as readable text, with " &gt; " between
        /// the steps.
        /// </summary>
        public const string ServicesProjectSettings = "Edit > Project Settings > Services";
        public const string MembersDashboardPath = "Administration > Members in the Unity Dashboard";
        public const string AuthenticationEditorRole = "Authentication Editor";
        public const string AuthenticationViewerRole = "Authentication Viewer";
        public const string AuthenticationRolesCategory = "LiveOps";
        /// <summary>
        /// Group names are dotted lowercase identifiers, and the Player Accounts group adds one
        /// segment to the main group name.
        /// </summary>
        public const string Group = "services.authentication";
        public const string PlayerAccountsGroup = "services.authentication.player_accounts";
        public const string CoreGroup = "services.core";
        public const string PlayModeGroup = "editor.playmode";
        public const string SceneGroup = "scene";
        public const string ComponentGroup = "component";
        public const string DefaultGameObjectName = "Unity Services";
        public const string Runtime = "runtime";
        public const string PlayerAuthenticationUndoName = "Create Player Authentication";

        public static readonly string[] PlayerAccountsPlatforms = { "mobile", "desktop" };
        public static readonly string[] PlayerAccountsIdentityProviders = { "apple", "google", "facebook" };

        // Profile naming
        public const string ProfilePattern = "^[a-zA-Z0-9_-]{1,30}$";
        // Player Accounts profile fields: limits, values, and setup/verification polling
        public const string PlayerAccountsPlatformList = "mobile, desktop";
        /// <summary>
        /// These are comma-separated copies of the two arrays above, and nothing derives one from
        /// the other, so both must be edited together.
        /// </summary>
        public const string PlayerAccountsIdentityProviderList = "apple, google, facebook";
        /// <summary>
        /// The name bounds give a range of 3 to 128, while the link and client-id limits are
        /// maximums only.
        /// </summary>
        public const int PlayerAccountsMinNameLength = 3;
        public const int PlayerAccountsMaxNameLength = 128;
        public const int PlayerAccountsMaxLinkLength = 512;
        public const int PlayerAccountsMaxProviderClientIdLength = 256;
        /// <summary>
        /// With a 30-second timeout and a 2-second interval, a wait covers at most 15 intervals.
        /// </summary>
        public const int PlayerAccountsSetupTimeoutSeconds = 30;
        public const int PlayerAccountsSetupPollIntervalSeconds = 2;
    }
}

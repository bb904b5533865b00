namespace Unity.Services.Multiplayer.Cli
{
    static class MultiplayerCliConstants
    {
        /// <summary>CLI group hosting the multiplayer service commands.</summary>
        public const string Group = "services.multiplayer";

        /// <summary>CLI group hosting the matchmaker commands.</summary>
        public const string MatchmakerGroup = "services.matchmaker";

        /// <summary>Tag filtering the commands that drive the running multiplayer service.</summary>
        public const string Runtime = "runtime";

        public const string AssetsRoot = "Assets";

        public const string VerboseLoggingDefine = "ENABLE_UNITY_MULTIPLAYER_VERBOSE_LOGGING";

        /// <summary>
        /// Shared help text for the session asset argument. Leaving it out passes argument parsing;
        /// the connector fails only when it executes.
        /// </summary>
        public const string MultiplayerSessionArgDescription = "Project-relative path of an existing MultiplayerSession asset the connector assigns its session to " +
            "(the Assets/ prefix and .asset extension are optional). Optional, but the connector fails to execute without one";
    }
}

/*
 * Exposes read-only runtime queries on the authentication service as CLI commands in the
 * authentication group. Each command first calls InitializedService, which throws
 * InvalidOperationException unless the Editor is playing and Unity Services report Initialized,
 * and then reads one property from AuthenticationService.Instance. Null string results are
 * returned as empty strings, while the bool, enum and PlayerInfo results are passed through as
 * they are. Nothing is cached, so every call reflects the service at that moment.
 */
using System;
using Unity.Pipeline.Commands;
using Unity.Services.Core;

namespace Unity.Services.Authentication.Cli
{
    /// <summary>
    /// Read-only runtime state commands for the Authentication SDK. They inspect <see cref="AuthenticationService.Instance"/> and
    /// throw when the Editor is not in Play Mode or Unity Services are not initialized yet.
    /// </summary>
    static class AuthenticationRuntimeCliCommands
    {
        [CliGroupCommand(AuthenticationCliConstants.Group, "Get the active authentication profile scope. Requires to be at runtime with Unity Services initialized", Tags = new[] { AuthenticationCliConstants.Runtime })]
        public static string GetProfile()
        {
            // A null profile becomes an empty string, so the caller cannot tell an unset profile
            // from an empty one.
            return InitializedService().Profile ?? string.Empty;
        }

        [CliGroupCommand(AuthenticationCliConstants.Group, "Get the authentication state (SignedOut, SigningIn, Authorized, Refreshing, Expired). Requires to be at runtime with Unity Services initialized", Tags = new[] { AuthenticationCliConstants.Runtime })]
        public static string GetState()
        {
            // The enum is returned by name, for example "Authorized", rather than as its number.
            return InitializedService().State.ToString();
        }

        [CliGroupCommand(AuthenticationCliConstants.Group, "Return whether the player is authorized, i.e. holds a still-valid access token. Requires to be at runtime with Unity Services initialized", Tags = new[] { AuthenticationCliConstants.Runtime })]
        public static bool GetAuthorized()
        {
            return InitializedService().IsAuthorized;
        }

        [CliGroupCommand(AuthenticationCliConstants.Group, "Return whether the player is signed in. Requires to be at runtime with Unity Services initialized", Tags = new[] { AuthenticationCliConstants.Runtime })]
        public static bool GetSignedIn()
        {
            return InitializedService().IsSignedIn;
        }

        [CliGroupCommand(AuthenticationCliConstants.Group, "Get the signed-in player's id. Requires to be at runtime with Unity Services initialized", Tags = new[] { AuthenticationCliConstants.Runtime })]
        public static string GetPlayerId()
        {
            // This uses the same null-to-empty mapping as the other string commands, so an empty
            // result means the service held no id or an empty one.
            return InitializedService().PlayerId ?? string.Empty;
        }

        [CliGroupCommand(AuthenticationCliConstants.Group, "Get the signed-in player's raw access token (JWT). Requires to be at runtime with Unity Services initialized and the player signed in", Tags = new[] { AuthenticationCliConstants.Runtime })]
        public static string GetAccessToken()
        {
            return InitializedService().AccessToken ?? string.Empty;
        }

        [CliGroupCommand(AuthenticationCliConstants.Group, "Get the current player name. Requires to be at runtime with Unity Services initialized and the player signed in and fetched the player name", Tags = new[] { AuthenticationCliConstants.Runtime })]
        public static string GetPlayerName()
        {
            return InitializedService().PlayerName ?? string.Empty;
        }

        [CliGroupCommand(AuthenticationCliConstants.Group, "Get the signed-in player's info (id, created-at, linked identities, username, last password update). Requires to be at runtime with Unity Services initialized, the player signed in and fetched the player info", Tags = new[] { AuthenticationCliConstants.Runtime })]
        public static PlayerInfo GetPlayerInfo()
        {
            // PlayerInfo is returned with no null substitute, unlike the string commands.
            return InitializedService().PlayerInfo;
        }

        /// <summary>
        /// This is the shared guard for every command: it checks Play Mode, then the services
        /// state, and only then touches AuthenticationService.Instance.
        /// </summary>
        static IAuthenticationService InitializedService()
        {
            // Play Mode is checked first, so outside Play Mode the caller gets the Play Mode
            // instruction instead of a services-state message.
            if (!UnityEngine.Application.isPlaying)
            {
                throw new InvalidOperationException("The authentication service only exists at runtime, and the Editor is not in Play Mode. Enter Play Mode with editor.playmode start, wait until services.core get_initialization_state returns Initialized, then run this command again.");
            }

            // The state is read once into a local so the message reports the same state that the
            // check rejected.
            var initializationState = UnityServices.State;
            if (initializationState != ServicesInitializationState.Initialized)
            {
                // Any state other than Initialized lands here, including one still in progress,
                // and a single message covers waiting, the Uninitialized case and the Failed case.
                throw new InvalidOperationException($"Unity Services are {initializationState}, so the authentication service is not available yet. " +
                    "Wait until services.core get_initialization_state returns Initialized, then run this command again. " +
                    "If it stays Uninitialized, nothing initializes the services: exit Play Mode and run services.core add_services_initialization_component, or call UnityServices.InitializeAsync from your own code. " +
                    "If it reports Failed, the Console holds the initialization error.");
            }

            return AuthenticationService.Instance;
        }
    }
}

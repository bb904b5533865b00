/*
 * Connects to Unity Relay as a host or a guest after a shared, lazily started anonymous sign-in,
 * and picks the transport by platform: secure WebSockets on WebGL and DTLS elsewhere. Host and
 * Join both wait on the same authentication task before calling the Relay service. Each then wraps
 * the resulting server data together with the join code.
 */
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace DrunkAtWork.Networking
{
    public static class RelayGateway
    {
        private static Task authentication;
        public static string ConnectionType => Application.platform == RuntimePlatform.WebGLPlayer ? "wss" : "dtls";

        private static async Task Authenticate()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
                await UnityServices.InitializeAsync(new InitializationOptions()
                    .SetProfile(System.Guid.NewGuid().ToString("N")[..30]));
            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }

        private static Task EnsureAuthentication()
        {
            // Reusing a pending or completed task lets concurrent callers share one sign-in; only
            // a faulted or canceled attempt is started again.
            if (authentication == null || authentication.IsFaulted || authentication.IsCanceled) authentication = Authenticate();
            return authentication;
        }

        public static async Task<RelayConnection> Host(int guests)
        {
            await EnsureAuthentication();
            var allocation = await RelayService.Instance.CreateAllocationAsync(guests);
            var code = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
            return new RelayConnection(allocation.ToRelayServerData(ConnectionType), code);
        }

        public static async Task<RelayConnection> Join(string code)
        {
            await EnsureAuthentication();
            var allocation = await RelayService.Instance.JoinAllocationAsync(code);
            return new RelayConnection(allocation.ToRelayServerData(ConnectionType), code);
        }
    }
}

/*
 * Exposes two read-only commands in the services.core group that report UnityServices.State,
 * either as the enum's name or as a yes/no check for the Initialized state.
 */
namespace Unity.Services.Core.Cli
{
    internal static class CoreServicesRuntimeCliCommands
    {
        [Unity.Pipeline.Commands.CliGroupCommand("services.core", "Get the Unity Services initialization state: Uninitialized, Initializing or Initialized. Only reaches Initialized after UnityServices.InitializeAsync() runs in Play Mode")]
        public static string GetInitializationState()
        {
            return UnityServices.State.ToString();
        }

        [Unity.Pipeline.Commands.CliGroupCommand("services.core", "Return whether Unity Services have finished initializing (UnityServices.State == Initialized). Only true after UnityServices.InitializeAsync() runs in Play Mode")]
        public static bool GetInitialized()
        {
            // A state of Initializing still returns false; only the fully finished state returns
            // true.
            return UnityServices.State == ServicesInitializationState.Initialized;
        }
    }
}

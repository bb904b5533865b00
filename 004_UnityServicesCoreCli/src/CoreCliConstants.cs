/*
 * Holds constant strings: command group identifiers for core services, environment, play mode,
 * scene and component, plus a default GameObject name and an undo action label.
 */
namespace Unity.Services.Core.Cli
{
    internal static class CoreCliConstants
    {
        public const string Group = "services.core";
        public const string EnvironmentGroup = "services.environment";
        public const string PlayModeGroup = "editor.playmode";
        public const string SceneGroup = "scene";
        public const string ComponentGroup = "component";
        
        public const string DefaultGameObjectName = "Unity Services";

        public const string ServicesInitializationUndoName = "Create Services Initialization";
    }
}

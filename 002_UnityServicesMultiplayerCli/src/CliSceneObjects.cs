/*
 * Matches GameObjects in the loaded scenes by bare name or by slash-joined hierarchy path, and
 * formats them as 'scene:path' lists for error messages.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Services.Multiplayer.Cli
{
    /// <summary>Name matching and diagnostics for GameObjects in the loaded scenes.</summary>
    static class CliSceneObjects
    {
        public static bool Matches(GameObject gameObject, string pathOrName)
        {
            return gameObject.name == pathOrName || GetHierarchyPath(gameObject) == pathOrName;
        }

        public static string NormalizePath(string pathOrName)
        {
            // Null becomes empty, and " /Root\Child/ " becomes "Root/Child" once backslashes are
            // turned into slashes and the spaces and outer slashes are trimmed.
            return (pathOrName ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        }

        public static string Describe(IEnumerable<GameObject> gameObjects)
        {
            return string.Join(", ", gameObjects.Select(go => $"'{go.scene.name}:{GetHierarchyPath(go)}'"));
        }

        public static string GetHierarchyPath(GameObject gameObject)
        {
            var path = gameObject.name;
            // Prepends each ancestor's name, so Connector under Child under Root yields
            // Root/Child/Connector.
            for (var parent = gameObject.transform.parent; parent != null; parent = parent.parent)
            {
                path = $"{parent.name}/{path}";
            }
            return path;
        }
    }
}

/*
 * Checks the multiplayer and authentication command helpers against objects built in this process:
 * matching and describing objects by hierarchy path, which overrides each connector type accepts,
 * how the connector lookup reports none or several matches, refusing a running connector, and
 * checking Play Mode before service initialization. The tests share the scene,
 * Application.isPlaying and the synchronization context, so each one removes or restores what it
 * changed.
 */
using System;
using System.Threading;
using Unity.Services.Authentication.Cli;
using Unity.Services.Core;
using Unity.Services.Multiplayer.Cli;
using Unity.Services.Multiplayer.Components;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The command sets' guards and scene lookups, run in this process against the stand-in scene.</summary>
    public class CommandGuardTests
    {
        /// <summary>
        /// Always makes new objects, one per segment, each parented under the one before, and
        /// returns the last; a root that already exists gets a second root of the same name, which
        /// the duplicate lookup below relies on.
        /// </summary>
        static GameObject Object(string path)
        {
            Transform parent = null;
            foreach (var name in path.Split('/'))
            {
                var next = new GameObject(name).transform;
                next.SetParent(parent, false);
                parent = next;
            }
            return parent.gameObject;
        }

        [Fact]
        public void SceneObjectsMatchByNameOrFullPath()
        {
            var child = Object("Root/Middle/Leaf");
            Assert.Equal("Root/Middle/Leaf", CliSceneObjects.GetHierarchyPath(child));
            Assert.True(CliSceneObjects.Matches(child, "Leaf"));
            Assert.True(CliSceneObjects.Matches(child, "Root/Middle/Leaf"));
            // A path that starts below the root does not match: only the bare name or the whole
            // path from the root counts.
            Assert.False(CliSceneObjects.Matches(child, "Middle/Leaf"));
            // Surrounding spaces and end slashes are dropped and backslashes become slashes; null
            // gives an empty string.
            Assert.Equal("Root/Child", CliSceneObjects.NormalizePath(" \\Root\\Child/ "));
            Assert.Equal(string.Empty, CliSceneObjects.NormalizePath(null));
            // Each object is quoted as its scene name, a colon and its hierarchy path, and the
            // entries are joined by a comma and a space.
            Assert.Equal("'PrototypeScene:Root/Middle/Leaf', 'PrototypeScene:Root'", CliSceneObjects.Describe(new[] { child, child.transform.root.gameObject }));
            UnityEngine.Object.Destroy(child.transform.root.gameObject);
            World.DestroyPending();
        }

        [Theory]
        [InlineData(SessionConnectorType.Create, "ABC123", null, null, "join-code and join-session-id apply to a Join connector, not a Create one.")]
        [InlineData(SessionConnectorType.CreateOrJoin, null, "id", null, "join-code and join-session-id apply to a Join connector, not a CreateOrJoin one.")]
        [InlineData(SessionConnectorType.Join, null, null, "room", "session-id applies to a CreateOrJoin connector, not a Join one.")]
        [InlineData(SessionConnectorType.Join, " ", "id", " ", null)]
        public void OverridesMustFitTheConnectorType(SessionConnectorType type, string code, string id, string session, string error)
        {
            // Record.Exception gives null when nothing is thrown, so a null expected message means
            // the overrides were accepted; the last row shows that whitespace-only values count as
            // not given and that Join takes join-session-id.
            var thrown = Record.Exception(() => MultiplayerRuntimeCliCommands.ValidateOverrides(type, code, id, session));
            Assert.Equal(error, thrown?.Message);
        }

        [Fact]
        public void ConnectorLookupNamesWhatItFoundAndIncludesInactiveObjects()
        {
            var hidden = Object("Lobby/Hidden");
            hidden.SetActive(false);
            var found = hidden.AddComponent<SessionConnectorBehaviour>();
            // With null, the only connector in the scene is returned even though its object is
            // inactive; slashes at either end of a path are ignored.
            Assert.Same(found, MultiplayerRuntimeCliCommands.FindConnectorBehaviour(null));
            Assert.Same(found, MultiplayerRuntimeCliCommands.FindConnectorBehaviour("/Lobby/Hidden/"));
            var missing = Assert.Throws<InvalidOperationException>(() => MultiplayerRuntimeCliCommands.FindConnectorBehaviour("Other"));
            Assert.Equal("No Session Connector Behaviour is on a GameObject named or at 'Other'. Found: 'PrototypeScene:Lobby/Hidden'.", missing.Message);
            Object("Hall/Hidden").AddComponent<SessionConnectorBehaviour>();
            // A second chain ending in Hidden makes the bare name match two connectors, which is
            // refused rather than resolved to one.
            var twice = Assert.Throws<InvalidOperationException>(() => MultiplayerRuntimeCliCommands.FindConnectorBehaviour("Hidden"));
            Assert.StartsWith("More than one Session Connector Behaviour is on a GameObject named or at 'Hidden': ", twice.Message);
            UnityEngine.Object.Destroy(hidden.transform.root.gameObject);
            UnityEngine.Object.Destroy(GameObject.FindFirstObjectByType<SessionConnectorBehaviour>().transform.root.gameObject);
            World.DestroyPending();
        }

        [Fact]
        public void AConnectorThatIsRunningCannotRunAgain()
        {
            var previous = SynchronizationContext.Current;
            // Execute starts under the world's context, and no frames run before the second check,
            // so the connector is still running at that point.
            SynchronizationContext.SetSynchronizationContext(World.Context);
            try
            {
                var connector = new SessionConnector(SessionConnectorType.Create, ScriptableObject.CreateInstance<MultiplayerSession>());
                MultiplayerRuntimeCliCommands.EnsureCanRun(connector, "Lobby");
                connector.Execute(null);
                var running = Assert.Throws<InvalidOperationException>(() => MultiplayerRuntimeCliCommands.EnsureCanRun(connector, "Lobby"));
                Assert.Equal("The connector on 'Lobby' is already running. Wait for it to finish, then check the session with list_sessions.", running.Message);
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        [Fact]
        public void RuntimeCommandsCheckPlayModeThenInitialization()
        {
            Assert.False(Application.isPlaying);
            // The Play Mode message appears although no connector named Missing exists, so Play
            // Mode is checked before the lookup.
            var notPlaying = Assert.ThrowsAsync<InvalidOperationException>(() => MultiplayerRuntimeCliCommands.RunSessionConnector("Missing")).Result;
            Assert.Equal("run_session_connector needs Play Mode. Enter Play Mode, then run this command again.", notPlaying.Message);
            Application.isPlaying = true;
            try
            {
                var previous = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(World.Context);
                // Initialization is started but not awaited and no frames run, so the services are
                // still Initializing for the check below.
                UnityServices.InitializeAsync();
                SynchronizationContext.SetSynchronizationContext(previous);
                var initializing = Assert.Throws<InvalidOperationException>(() => AuthenticationRuntimeCliCommands.GetPlayerId());
                Assert.StartsWith("Unity Services are Initializing, so the authentication service is not available yet.", initializing.Message);
            }
            finally
            {
                Application.isPlaying = false;
                UnityServices.Reset();
            }
        }
    }
}

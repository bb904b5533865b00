/*
 * Builds the playable prototype at startup without a scene file. Rule and definition assets are
 * made in memory, each networked prefab gets its root from Solid, box art from Visual and then its
 * own component setup, and the floor, lobby camera and map marker points are placed in the open
 * scene. Build then hands the player, lamp, beer, trays, folder, rule assets and camera to
 * NetworkSession through its Configure methods. Those calls must all land while the session object
 * is still inactive. Tray and Point repeat the collider, label and parenting steps that each
 * prefab or marker needs.
 */
using DrunkAtWork.Breathalyzer;
using DrunkAtWork.Configuration;
using DrunkAtWork.Inspections;
using DrunkAtWork.Interaction;
using DrunkAtWork.Items;
using DrunkAtWork.Tasks;
using Unity.Netcode;
using UnityEngine;

namespace DrunkAtWork.Networking
{
    /// <summary>
    /// The game's start: builds the connection prototype scene in code with the Configure methods.
    /// Prefabs wait under an inactive holder, and the session object is configured before it is
    /// activated, because NetworkSession registers prefabs in Awake.
    /// </summary>
    public static class PrototypeScene
    {
        /// <summary>
        /// With no load type given, Unity calls this once, after the first scene has loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        public static void Build()
        {
            var holder = new GameObject("Prefabs");
            // Because the holder is inactive, every prefab root parented under it stays inactive
            // in the hierarchy, so the components added below don't run Awake or OnEnable on these
            // templates.
            holder.SetActive(false);
            // These are fresh in-memory instances, and nothing here sets their fields, so they
            // carry whatever defaults their classes declare.
            var rules = ScriptableObject.CreateInstance<MatchRulesAsset>();
            var inspectionRules = ScriptableObject.CreateInstance<InspectionRulesAsset>();
            var breathalyzerRules = ScriptableObject.CreateInstance<BreathalyzerRulesAsset>();
            var beer = ScriptableObject.CreateInstance<AlcoholDefinition>();
            var delivery = ScriptableObject.CreateInstance<DeliveryTaskDefinition>();

            // A zero size makes Solid skip the box collider; the CharacterController fetched below
            // is sized to the body instead.
            var player = Solid<NetworkPlayer>("Player", holder, Vector3.zero, Vector3.zero);
            Visual("Body", player.transform, new Vector3(0, .9f, 0), new Vector3(.7f, 1.8f, .7f));
            var controller = player.GetComponent<CharacterController>();
            // A center of .9 with a height of 1.8 puts the capsule's bottom at 0.9 - 0.9 = 0, the
            // player's feet, and a radius of .35 is half the 0.7 m body width.
            controller.center = new Vector3(0, .9f, 0);
            controller.height = 1.8f;
            controller.radius = .35f;
            // The parts are added while the player template is dormant, and PlayerBreathalyzer
            // gets its rules right after, before the template is ever activated.
            foreach (var part in new[] { typeof(PlayerInteraction), typeof(PlayerDrinking), typeof(PlayerInventoryUI), typeof(PlayerOfficeTask),
                typeof(OfficeTaskHUD), typeof(PlayerInspection), typeof(InspectionHUD), typeof(PlayerBreathalyzer), typeof(BreathalyzerHUD) })
                player.gameObject.AddComponent(part);
            player.GetComponent<PlayerBreathalyzer>().Configure(breathalyzerRules);

            var lamp = Solid<NetworkLamp>("Desk lamp", holder, new Vector3(0, .45f, 0), new Vector3(.4f, .9f, .4f));
            var bulb = new GameObject("Bulb").AddComponent<Light>();
            bulb.transform.SetParent(lamp.transform, false);
            lamp.Configure(Visual("Shade", lamp.transform, new Vector3(0, .8f, 0), new Vector3(.4f, .2f, .4f)), bulb);

            var alcohol = Solid<WorldAlcohol>("Beer", holder, new Vector3(0, .1f, 0), new Vector3(.12f, .2f, .12f));
            Visual("Can", alcohol.transform, new Vector3(0, .1f, 0), new Vector3(.12f, .2f, .12f));
            alcohol.Configure(beer);

            // Both trays share the one delivery definition; only their kind and label differ.
            var inTray = Tray("IN tray", TaskStationKind.InTray, holder, delivery);
            var outTray = Tray("OUT tray", TaskStationKind.OutTray, holder, delivery);
            var document = Solid<WorldTaskDocument>("Delivery folder", holder, new Vector3(0, .03f, 0), new Vector3(.35f, .06f, .25f));
            Visual("Folder", document.transform, new Vector3(0, .03f, 0), new Vector3(.35f, .06f, .25f));

            // The unit cube is lowered to y -0.5 and scaled 40×1×40, so its top face lies at y 0,
            // where the prefabs' colliders begin; it sits outside the holder, so it is live
            // geometry.
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Floor";
            floor.transform.position = new Vector3(0, -.5f, 0);
            floor.transform.localScale = new Vector3(40, 1, 40);
            var lobby = new GameObject("Lobby camera").AddComponent<Camera>();
            lobby.transform.position = new Vector3(0, 8, -14);
            // A 30° downward pitch from (0, 8, -14) meets the floor at z ≈ -14 + 8 / tan 30° ≈
            // -0.1, about its centre.
            lobby.transform.rotation = Quaternion.Euler(30, 0, 0);

            // The layout holds the default prototype positions the session also falls back to.
            var layout = new GameObject("Map layout").AddComponent<MapLayout>();
            var spawns = new Transform[MapLayout.RequiredSpawns];
            for (var slot = 0; slot < spawns.Length; slot++) spawns[slot] = Point(layout, "Spawn " + (slot + 1), NetworkSession.SpawnPosition(slot));
            var drinks = new Transform[MapLayout.RequiredDrinkPoints];
            for (var index = 0; index < drinks.Length; index++)
                drinks[index] = Point(layout, "Drink " + (index + 1), new Vector3(-6.6f + index % 4 * .4f + index / 4 * 4f, .92f, 3.7f));
            layout.Configure(spawns, drinks, Point(layout, "Lamp", new Vector3(-2f, .9f, 4f)),
                Point(layout, "IN tray", new Vector3(0f, .9f, -5f)), Point(layout, "OUT tray", new Vector3(7f, .9f, 0f)));

            var sessionObject = new GameObject("Network session");
            // Components added to an inactive object don't get Awake yet, so every Configure call
            // below reaches NetworkSession, InspectionCoordinator and ConnectionMenu before they
            // first run; the final SetActive(true) starts them.
            sessionObject.SetActive(false);
            var session = sessionObject.AddComponent<NetworkSession>();
            sessionObject.AddComponent<InspectionCoordinator>();
            sessionObject.AddComponent<ConnectionMenu>();
            session.Configure(rules, player, lobby);
            session.ConfigureLamp(lamp);
            session.ConfigureAlcohol(alcohol);
            session.ConfigureTasks(inTray, outTray, document);
            session.ConfigureInspections(inspectionRules);
            sessionObject.SetActive(true);
        }

        /// <summary>A networked prefab whose box collider stands for its missing art.</summary>
        static T Solid<T>(string name, GameObject holder, Vector3 center, Vector3 size) where T : Component
        {
            var root = new GameObject(name);
            root.transform.SetParent(holder.transform, false);
            if (root.GetComponent<NetworkObject>() == null) root.AddComponent<NetworkObject>();
            var component = root.AddComponent<T>();
            if (size != Vector3.zero) { var box = root.AddComponent<BoxCollider>(); box.center = center; box.size = size; }
            return component;
        }

        static TaskStation Tray(string name, TaskStationKind kind, GameObject holder, DeliveryTaskDefinition delivery)
        {
            var tray = Solid<TaskStation>(name, holder, new Vector3(0, .05f, 0), new Vector3(.6f, .1f, .45f));
            var label = new GameObject("Label").AddComponent<TextMesh>();
            // Any kind other than InTray is labelled OUT.
            label.text = kind == TaskStationKind.InTray ? "IN" : "OUT";
            label.transform.SetParent(tray.transform, false);
            label.transform.localPosition = new Vector3(0, .4f, 0);
            tray.Configure(kind, delivery);
            return tray;
        }

        /// <summary>A blank mesh without a collider.</summary>
        static MeshRenderer Visual(string name, Transform parent, Vector3 position, Vector3 scale)
        {
            var visual = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            visual.transform.SetParent(parent, false);
            visual.transform.localPosition = position;
            visual.transform.localScale = scale;
            visual.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            return visual.GetComponent<MeshRenderer>();
        }

        static Transform Point(MapLayout layout, string name, Vector3 position)
        {
            // The marker is placed by world position after parenting; a new layout object sits at
            // the origin, so this also equals its local position.
            var point = new GameObject(name).transform;
            point.SetParent(layout.transform, false);
            point.position = position;
            return point;
        }
    }
}

/*
 * Carries a relay allocation (server data plus join code) into the session, and derives a player's
 * gameplay, inventory and movement locks from its discipline, workday, inspection and breathalyzer
 * components.
 */
using Unity.Networking.Transport.Relay;
using Unity.Netcode;
using DrunkAtWork.Discipline;
using DrunkAtWork.Breathalyzer;
using DrunkAtWork.Inspections;
using UnityEngine;

namespace DrunkAtWork.Networking
{
    public readonly struct RelayConnection
    {
        public readonly RelayServerData Server;
        public readonly string Code;
        public RelayConnection(RelayServerData server, string code) { Server = server; Code = code; }
    }

    public static class PlayerRestrictions
    {
        /// <summary>
        /// An actor without a WorkerDiscipline counts as not terminated.
        /// </summary>
        public static bool IsTerminated(Component actor) =>
            actor.GetComponent<WorkerDiscipline>()?.IsTerminated ?? false;

        public static bool GameplayBlocked(Component actor)
        {
            var net = actor.GetComponent<NetworkPlayer>();
            return IsTerminated(actor) || (net != null && net.WorkdayGameplayBlocked);
        }
        /// <summary>
        /// Each lock is true when gameplay is blocked or when either component reports its own
        /// lock. Missing components count as unlocked.
        /// </summary>
        public static bool InventoryLocked(Component actor) =>
            GameplayBlocked(actor) ||
            (actor.GetComponent<PlayerInspection>()?.InventoryLocked ?? false) ||
            (actor.GetComponent<PlayerBreathalyzer>()?.InventoryLocked ?? false);

        public static bool MovementLocked(Component actor) =>
            GameplayBlocked(actor) ||
            (actor.GetComponent<PlayerInspection>()?.MovementLocked ?? false) ||
            (actor.GetComponent<PlayerBreathalyzer>()?.MovementLocked ?? false);
    }
}

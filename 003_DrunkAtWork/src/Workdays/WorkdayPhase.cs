/*
 * Byte-backed workday phase and outcome, each defaulting to its first member.
 */
using Unity.Netcode;

namespace DrunkAtWork.Workdays
{
    public enum WorkdayPhase : byte { Sandbox, Running, Results }
    public enum WorkdayOutcome : byte { None, WorkersWin, ManagerWins, Draw, Aborted }
}

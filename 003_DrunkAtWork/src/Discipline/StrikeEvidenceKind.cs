/*
 * Byte-backed list of the kinds of evidence a strike can rest on.
 */
using Unity.Netcode;

namespace DrunkAtWork.Discipline
{
    public enum StrikeEvidenceKind : byte { Breathalyzer, Contraband }
}

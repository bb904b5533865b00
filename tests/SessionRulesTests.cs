/*
 * Checks the session rules outside a running game by calling the networking and configuration
 * types directly. It covers seat allocation and manager promotion in SessionRoster, validation
 * messages from MatchRules, and the IPv4 and port checks in ConnectionInput. It also covers join
 * code parsing and the stale-attempt tokens in OnlineAttempt, and the order in which MapLayout
 * reports a missing or empty point. Each test builds its own objects, so none of them share state.
 */
using System;
using DrunkAtWork.Configuration;
using DrunkAtWork.Networking;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules under hosting and joining: seats, match rules, addresses, join codes and the map layout.</summary>
    public class SessionRulesTests
    {
        [Fact]
        public void RosterSeatsTheHostThenOneManagerThenWorkersAndRefusesRepeatsAndOverflow()
        {
            // The arguments are three seats and the worker role for the host.
            var roster = new SessionRoster(3, PlayerRole.Worker);
            Assert.True(roster.TryAdd(10, out var host, out _));
            Assert.True(roster.TryAdd(11, out var second, out _));
            Assert.True(roster.TryAdd(12, out var third, out _));
            // The host takes slot 0 in its chosen role, the next client takes slot 1 as manager,
            // and every later client is a worker.
            Assert.Equal((0, PlayerRole.Worker, 1, PlayerRole.Manager, 2, PlayerRole.Worker), (host.Slot, host.Role, second.Slot, second.Role, third.Slot, third.Role));
            Assert.False(roster.TryAdd(11, out _, out var repeat));
            Assert.Equal("Client already has a seat.", repeat);
            Assert.False(roster.TryAdd(13, out _, out var full));
            Assert.Equal("This session is full.", full);
            // A roster with a single seat is rejected at construction.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SessionRoster(1, PlayerRole.Manager));
        }

        [Fact]
        public void RosterPromotesTheLowestEligibleSeatButNeverAWorkerHost()
        {
            // Clients 1 to 4 take slots 0 to 3, with client 2 as manager. Seats is keyed by client
            // id.
            var roster = new SessionRoster(5, PlayerRole.Worker);
            foreach (var id in new ulong[] { 1, 2, 3, 4 }) roster.TryAdd(id, out _, out _);
            // The predicate decides who may be promoted. Client 3 is excluded, so the manager seat
            // passes to client 4 and the worker host, client 1, is left as it is.
            roster.Remove(2, id => id != 3);
            Assert.Equal(PlayerRole.Manager, roster.Seats[4].Role);
            Assert.Equal(PlayerRole.Worker, roster.Seats[1].Role);
            // When nobody is eligible, the roster is left without a manager.
            roster.Remove(4, _ => false);
            Assert.DoesNotContain(roster.Seats.Values, seat => seat.Role == PlayerRole.Manager);
            Assert.True(roster.TryAdd(5, out var next, out _));
            // The newcomer reuses the lowest free slot, 1, and fills the empty manager role.
            Assert.Equal((1, PlayerRole.Manager), (next.Slot, next.Role));
            roster.Remove(5);
            // Without a predicate, client 3 is promoted after all.
            Assert.Equal(PlayerRole.Manager, roster.Seats[3].Role);
        }

        /// <summary>
        /// Each row changes one field of the default rules and expects the message for that field.
        /// The last row shows that a starting drunkenness of exactly 100 is still valid and gives
        /// an empty message.
        /// </summary>
        [Theory]
        [InlineData(nameof(MatchRules.MinimumPlayers), 1, "Player limits must allow at least one manager and one worker, with maximum >= minimum.")]
        [InlineData(nameof(MatchRules.MaximumPlayers), 2, "Player limits must allow at least one manager and one worker, with maximum >= minimum.")]
        [InlineData(nameof(MatchRules.RoundDurationSeconds), float.NaN, "Round duration must be finite and greater than zero.")]
        [InlineData(nameof(MatchRules.PersonalProductivityQuota), 0, "Productivity quotas must be positive and the office total must fit an integer.")]
        [InlineData(nameof(MatchRules.OfficeQuotaPerWorker), int.MaxValue / 5, "Productivity quotas must be positive and the office total must fit an integer.")]
        [InlineData(nameof(MatchRules.StartingDrunkenness), 100.5f, "Starting drunkenness must be finite and between 0 and 100.")]
        [InlineData(nameof(MatchRules.DrunkennessDepletionPerSecond), -.1f, "Drunkenness depletion must be finite and nonnegative.")]
        [InlineData(nameof(MatchRules.PocketCapacityUnits), 0, "Each pocket must have at least one inventory unit.")]
        [InlineData(nameof(MatchRules.StrikesToTerminate), 0, "Termination must require at least one strike.")]
        [InlineData(nameof(MatchRules.BreathalyzerFailureThreshold), float.PositiveInfinity, "Breathalyzer failure threshold must be finite and between 0 and 100.")]
        [InlineData(nameof(MatchRules.CrashOutRecoveryThreshold), -1f, "Crash-out recovery threshold must be finite and between 0 and 100.")]
        [InlineData(nameof(MatchRules.EscapeHiddenDurationSeconds), 0f, "Escape hidden duration must be finite and greater than zero.")]
        [InlineData(nameof(MatchRules.StartingDrunkenness), 100f, "")]
        public void MatchRulesReportTheFirstBrokenRule(string field, object value, string error)
        {
            var rules = new MatchRules();
            var member = typeof(MatchRules).GetField(field);
            // InlineData hands over ints and doubles as object, so the value is converted to the
            // field's own type before it is set.
            member.SetValue(rules, Convert.ChangeType(value, member.FieldType));
            Assert.Equal(error.Length == 0, rules.TryValidate(out var reported));
            Assert.Equal(error, reported);
        }

        /// <summary>
        /// The address is trimmed first. Ports 0 and 65536 fall outside the valid range, and IPv6,
        /// the any address, the broadcast address and null are all refused.
        /// </summary>
        [Theory]
        [InlineData(" 192.168.1.20 ", "7777", "192.168.1.20")]
        [InlineData("127.0.0.1", "0", null)]
        [InlineData("127.0.0.1", "65536", null)]
        [InlineData("::1", "7777", null)]
        [InlineData("0.0.0.0", "7777", null)]
        [InlineData("255.255.255.255", "7777", null)]
        [InlineData(null, "7777", null)]
        public void ConnectionInputAcceptsOnlyAUsableIpv4AndPort(string address, string port, string parsed)
        {
            Assert.Equal(parsed != null, ConnectionInput.TryParse(address, port, out var ipv4, out var number));
            // On failure the address output is the empty string.
            Assert.Equal(parsed ?? string.Empty, ipv4);
            if (parsed != null) Assert.Equal(7777, number);
        }

        /// <summary>
        /// A code is trimmed and upper-cased, and it must then be exactly six ASCII letters or
        /// digits. A dash or an accented letter makes it fail.
        /// </summary>
        [Theory]
        [InlineData(" ab12cd ", "AB12CD")]
        [InlineData("AB12C", null)]
        [InlineData("AB12CDE", null)]
        [InlineData("AB-12C", null)]
        [InlineData("ÅB12CD", null)]
        [InlineData(null, null)]
        public void JoinCodesAreSixAsciiLettersOrDigits(string input, string code)
        {
            Assert.Equal(code != null, OnlineAttempt.TryJoinCode(input, out var normalized));
            if (code != null) Assert.Equal(code, normalized);
        }

        [Fact]
        public void OnlineAttemptsGoStaleWhenReplacedOrCancelled()
        {
            var attempts = new OnlineAttempt();
            // Begin returns a token for the new attempt, and IsCurrent holds only for the latest
            // token.
            var first = attempts.Begin();
            Assert.True(attempts.IsCurrent(first));
            var second = attempts.Begin();
            Assert.False(attempts.IsCurrent(first));
            // Cancel makes even the latest token stale and leaves no attempt active.
            attempts.Cancel();
            Assert.False(attempts.IsCurrent(second));
            Assert.False(attempts.Active);
        }

        [Fact]
        public void MapLayoutNamesTheFirstProblem()
        {
            Transform Point() => new GameObject("point").transform;
            Transform[] Points(int count) => Array.ConvertAll(new int[count], _ => Point());
            var layout = new GameObject("layout").AddComponent<MapLayout>();
            // A new layout with nothing configured already reports the first problem in the order:
            // spawns, drinks, empty entries, lamp, IN tray, OUT tray.
            Assert.Equal("needs 6 spawn points", layout.Problem);
            // The parameters are spawns, drinks, lamp, IN tray and OUT tray; six spawns pass but
            // seven drinks fall one short.
            layout.Configure(Points(6), Points(7), null, null, null);
            Assert.Equal("needs 8 drink points", layout.Problem);
            var spawns = Points(6);
            var drinks = Points(8);
            spawns[5] = null;
            drinks[0] = null;
            layout.Configure(spawns, drinks, null, null, null);
            Assert.Equal("has an empty spawn point", layout.Problem);
            // The arrays are changed after Configure and the reported problem follows, so the
            // layout keeps the caller's arrays and checks them each time Problem is read.
            spawns[5] = Point();
            Assert.Equal("has an empty drink point", layout.Problem);
            drinks[0] = Point();
            Assert.Equal("needs a lamp point", layout.Problem);
            // The lamp and OUT points are given, so the missing IN tray is reported next.
            layout.Configure(spawns, drinks, Point(), null, Point());
            Assert.Equal("needs an IN tray point", layout.Problem);
            layout.Configure(spawns, drinks, Point(), Point(), null);
            Assert.Equal("needs an OUT tray point", layout.Problem);
            layout.Configure(spawns, drinks, Point(), Point(), Point());
            Assert.True(layout.IsValid);
        }
    }
}

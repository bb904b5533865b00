/*
 * Checks the pure game rules directly, with no running game: the pocket inventory (capacity,
 * order, revisions, exchange and confiscation), the drink timer, drunkenness gain, depletion and
 * bands, control thresholds, the lamp toggle, the strike ledger and the breathalyzer threshold.
 * Each test feeds edge values such as zero, NaN, negative, duplicate or out-of-range input. Each
 * expects either a false result with state left alone or an ArgumentOutOfRangeException.
 */
using System;
using System.Linq;
using DrunkAtWork.Breathalyzer;
using DrunkAtWork.Discipline;
using DrunkAtWork.Interaction;
using DrunkAtWork.Items;
using DrunkAtWork.Workers;
using Xunit;

namespace Tests
{
    /// <summary>The rules under pockets, drinks, the lamp, strikes and drunkenness.</summary>
    public class ItemRulesTests
    {
        /// <summary>
        /// Builds a definition-1 item. Units are the space it takes against a pocket's capacity.
        /// </summary>
        static PocketItem Beer(ulong id, int units = 1, Pocket pocket = Pocket.Left) => new() { InstanceId = id, DefinitionId = 1, Units = units, Pocket = pocket };
        /// <summary>
        /// Lists the instance ids in one pocket in inventory order, so position checks compare
        /// whole sequences.
        /// </summary>
        static ulong[] Order(PocketInventory inventory, Pocket pocket) => inventory.Items.Where(i => i.Pocket == pocket).Select(i => i.InstanceId).ToArray();

        [Fact]
        public void PocketsAddWithinCapacityAtAPositionAndRefuseBadItems()
        {
            // Capacity 3 applies to each pocket on its own. A 2-unit beer fits the left, a second
            // 2-unit one would make 4 there and is refused, but it fits the empty right.
            var pockets = new PocketInventory(3);
            Assert.True(pockets.TryAdd(Beer(1, 2)));
            Assert.False(pockets.TryAdd(Beer(2, 2)));
            Assert.True(pockets.TryAdd(Beer(2, 2, Pocket.Right)));
            // Index 0 puts beer 3 in front of beer 1, and its single unit brings the left pocket
            // to exactly 3.
            Assert.True(pockets.TryAdd(Beer(3), 0));
            Assert.Equal(new ulong[] { 3, 1 }, Order(pockets, Pocket.Left));
            // The following adds are refused: a duplicate instance id, instance id 0, index 2 past
            // the one item in the right pocket, definition 0 and an undefined pocket value.
            Assert.False(pockets.TryAdd(Beer(1, 1, Pocket.Right)));
            Assert.False(pockets.TryAdd(Beer(0, 1, Pocket.Right)));
            Assert.False(pockets.TryAdd(Beer(4, 1, Pocket.Right), 2));
            Assert.False(pockets.TryAdd(new PocketItem { InstanceId = 4, DefinitionId = 0, Units = 1, Pocket = Pocket.Right }));
            Assert.False(pockets.TryAdd(Beer(4, 1, (Pocket)7)));
            // Only the three successful adds raised the revision. Refused calls leave it
            // unchanged.
            Assert.Equal(3u, pockets.Revision);
            Assert.Throws<ArgumentOutOfRangeException>(() => new PocketInventory(0));
        }

        [Fact]
        public void PocketsMoveWithinAndAcrossPocketsOnlyWhenSomethingChanges()
        {
            var pockets = new PocketInventory(3);
            foreach (var id in new ulong[] { 1, 2, 3 }) pockets.TryAdd(Beer(id));
            // Item 3 already sits last, and index 3 (the count) means the end, so this move
            // changes nothing. The next move puts item 2 at index 1, where it already is, so it
            // also changes nothing. Both return false without a revision bump.
            Assert.False(pockets.TryMove(3, Pocket.Left, 3));
            Assert.False(pockets.TryMove(2, Pocket.Left, 1));
            Assert.Equal(3u, pockets.Revision);
            Assert.True(pockets.TryMove(3, Pocket.Left, 0));
            Assert.Equal(new ulong[] { 3, 1, 2 }, Order(pockets, Pocket.Left));
            // Index 3 moves item 1 from the front to the end: {3, 1, 2} becomes {3, 2, 1}.
            Assert.True(pockets.TryMove(1, Pocket.Left, 3));
            Assert.Equal(new ulong[] { 3, 2, 1 }, Order(pockets, Pocket.Left));
            Assert.True(pockets.TryTransfer(2, Pocket.Right));
            Assert.False(pockets.TryTransfer(2, Pocket.Right));
            // The right pocket now holds item 2 (1 unit) plus this 2-unit beer, which is full.
            // Moving item 3 there is therefore refused, as are an unknown id and a negative index.
            Assert.True(pockets.TryAdd(Beer(4, 2, Pocket.Right)));
            Assert.False(pockets.TryMove(3, Pocket.Right, 0));
            Assert.False(pockets.TryMove(9, Pocket.Right, 0));
            Assert.False(pockets.TryMove(3, Pocket.Left, -1));
        }

        [Fact]
        public void PocketsExchangeIntoTheSameSlotAndConfiscateOnlyContraband()
        {
            var pockets = new PocketInventory(3);
            pockets.TryAdd(Beer(1, 2));
            pockets.TryAdd(Beer(2));
            // The left pocket holds 2 + 1 units. Swapping 1-unit item 2 for a 3-unit beer would
            // make 5, so it is refused.
            Assert.False(pockets.TryExchange(2, Beer(5, 3), out _));
            // The incoming item takes the outgoing item's slot in the left pocket, even though it
            // was built marked Right.
            Assert.True(pockets.TryExchange(1, Beer(5, 2, Pocket.Right), out var outgoing));
            Assert.Equal(1ul, outgoing.InstanceId);
            Assert.Equal(new ulong[] { 5, 2 }, Order(pockets, Pocket.Left));
            // Refused because instance id 2 is still held, although the 1-unit swap would fit.
            Assert.False(pockets.TryExchange(5, Beer(2), out _));
            pockets.TryAdd(new PocketItem { InstanceId = 7, DefinitionId = 9, Units = 1, Pocket = Pocket.Right });
            pockets.TryAdd(Beer(8, 1, Pocket.Right));
            var revision = pockets.Revision;
            // The right pocket holds item 7 (definition 9) and beer 8 (definition 1). With 2 the
            // call succeeds, takes nothing and leaves the revision alone. With 1 it takes only
            // beer 8, and with 0 it is refused.
            Assert.True(pockets.TryConfiscate(Pocket.Right, 2, out var none));
            Assert.Empty(none);
            Assert.Equal(revision, pockets.Revision);
            Assert.True(pockets.TryConfiscate(Pocket.Right, 1, out var removed));
            Assert.Equal(new ulong[] { 8 }, removed.Select(i => i.InstanceId));
            Assert.Equal(new ulong[] { 7 }, Order(pockets, Pocket.Right));
            Assert.False(pockets.TryConfiscate(Pocket.Left, 0, out _));
            Assert.True(pockets.TryRemove(5));
            Assert.False(pockets.TryRemove(5));
        }

        [Fact]
        public void DrinksRunOneAtATimeAndCompleteAtTheirFinish()
        {
            var drink = new DrinkAction();
            // The arguments are id, start time and duration, and each test call breaks one of
            // them: id 0, a NaN start, a negative start, a zero duration.
            Assert.False(drink.TryStart(0, 1, 2));
            Assert.False(drink.TryStart(4, double.NaN, 2));
            Assert.False(drink.TryStart(4, -1, 2));
            Assert.False(drink.TryStart(4, 1, 0));
            // Started at 10 for 2, the drink completes at 12. A second start while one is active
            // is refused, and 11.9 is still too early.
            Assert.True(drink.TryStart(4, 10, 2));
            Assert.False(drink.TryStart(5, 10, 2));
            Assert.False(drink.TryComplete(11.9, out _));
            Assert.True(drink.TryComplete(12, out var id));
            Assert.Equal(4ul, id);
            Assert.False(drink.Active);
            // Cancel drops the running drink, so no later time completes it.
            drink.TryStart(6, 20, 2);
            drink.Cancel();
            Assert.False(drink.TryComplete(30, out _));
        }

        [Theory]
        [InlineData(90f, 15f, 100f)]
        [InlineData(40f, 15f, 55f)]
        [InlineData(-1f, 15f, null)]
        [InlineData(40f, 100.5f, null)]
        [InlineData(float.NaN, 1f, null)]
        public void DrunkennessGainIsClampedAndChecked(float current, float gain, float? result)
        {
            // Results clamp at 100, so 90 + 15 gives 100 while 40 + 15 gives 55. A current value
            // below 0, a gain above 100 or a NaN current throws.
            if (result == null) Assert.Throws<ArgumentOutOfRangeException>(() => DrinkAction.ApplyGain(current, gain));
            else Assert.Equal(result.Value, DrinkAction.ApplyGain(current, gain));
        }

        [Fact]
        public void InventoryControlsDropAboveHalfAndStoreRightOnAHold()
        {
            // Drops happen strictly above 50, so 50 keeps the item and 50.1 drops it. Values above
            // 100 throw. A hold equal to the threshold (.35 against .35) stores right, a shorter
            // one stores left, and a zero threshold or negative hold throws.
            Assert.False(InventoryControlRules.DropsReplacement(50f));
            Assert.True(InventoryControlRules.DropsReplacement(50.1f));
            Assert.Throws<ArgumentOutOfRangeException>(() => InventoryControlRules.DropsReplacement(100.1f));
            Assert.Equal(Pocket.Right, InventoryControlRules.StorePocket(.35f, .35f));
            Assert.Equal(Pocket.Left, InventoryControlRules.StorePocket(.2f, .35f));
            Assert.Throws<ArgumentOutOfRangeException>(() => InventoryControlRules.StorePocket(.2f, 0f));
            Assert.Throws<ArgumentOutOfRangeException>(() => InventoryControlRules.StorePocket(-1f, .35f));
        }

        [Fact]
        public void LampTogglesOnlyFromTheCurrentRevisionAfterTheCooldown()
        {
            // A toggle needs the caller's revision to match the lamp's, so 3 against 4 is stale. A
            // lamp at uint.MaxValue is always stale here. The fourth argument works as the
            // earliest allowed time: 9.9 against 10 is refused, a NaN time is refused with the
            // state unchanged, and 10 against 10 turns the lamp on and moves the revision from 4
            // to 5.
            var off = new LampState(false, 4);
            Assert.Equal(InteractionResult.StaleState, LampRules.TryToggle(off, 3, 10, 0, out _));
            Assert.Equal(InteractionResult.StaleState, LampRules.TryToggle(new LampState(true, uint.MaxValue), uint.MaxValue, 10, 0, out _));
            Assert.Equal(InteractionResult.CoolingDown, LampRules.TryToggle(off, 4, 9.9, 10, out _));
            Assert.Equal(InteractionResult.CoolingDown, LampRules.TryToggle(off, 4, double.NaN, 0, out var unchanged));
            Assert.Equal(off, unchanged);
            Assert.Equal(InteractionResult.Changed, LampRules.TryToggle(off, 4, 10, 10, out var on));
            Assert.Equal(new LampState(true, 5), on);
        }

        [Fact]
        public void StrikesCountEachPieceOfEvidenceOnceUpToTheLimit()
        {
            // The arguments are kind, evidence id and limit. Limit 0 throws, while evidence id 0
            // and an unknown kind are refused. Each kind and id pair counts once, but the same id
            // under another kind counts again. With two strikes the limit of 2 refuses more, and a
            // later call with limit 3 is still refused.
            var ledger = new StrikeLedger();
            Assert.Throws<ArgumentOutOfRangeException>(() => ledger.TryRecord(StrikeEvidenceKind.Contraband, 1, 0));
            Assert.False(ledger.TryRecord(StrikeEvidenceKind.Contraband, 0, 2));
            Assert.False(ledger.TryRecord((StrikeEvidenceKind)9, 1, 2));
            Assert.True(ledger.TryRecord(StrikeEvidenceKind.Contraband, 1, 2));
            Assert.False(ledger.TryRecord(StrikeEvidenceKind.Contraband, 1, 2));
            Assert.True(ledger.TryRecord(StrikeEvidenceKind.Breathalyzer, 1, 2));
            Assert.False(ledger.TryRecord(StrikeEvidenceKind.Breathalyzer, 2, 2));
            Assert.Equal(2, ledger.Count);
            Assert.False(ledger.TryRecord(StrikeEvidenceKind.Breathalyzer, 2, 3));
        }

        /// <summary>
        /// Each band starts at its listed value: Critical below 10, Withdrawal from 10, Functional
        /// from 25, Tipsy from 50, Drunk from 70 and Wasted from 90 up to 100.
        /// </summary>
        [Theory]
        [InlineData(9.99f, DrunkennessBand.Critical)]
        [InlineData(10f, DrunkennessBand.Withdrawal)]
        [InlineData(24.9f, DrunkennessBand.Withdrawal)]
        [InlineData(25f, DrunkennessBand.Functional)]
        [InlineData(50f, DrunkennessBand.Tipsy)]
        [InlineData(70f, DrunkennessBand.Drunk)]
        [InlineData(90f, DrunkennessBand.Wasted)]
        [InlineData(100f, DrunkennessBand.Wasted)]
        public void DrunkennessBandsStartAtTheirLowerBound(float value, DrunkennessBand band) => Assert.Equal(band, DrunkennessRules.Band(value));

        [Fact]
        public void DrunkennessDepletesToZeroAndRefusesBadInput()
        {
            // The arguments are current, rate and seconds. 30 − .5 × 10 gives 25, while 1 − 5
            // stops at 0. A current above 100, a negative rate or NaN seconds throws, and so does
            // a band lookup above 100.
            Assert.Equal(25f, DrunkennessRules.Deplete(30f, .5f, 10f));
            Assert.Equal(0f, DrunkennessRules.Deplete(1f, .5f, 10f));
            Assert.Throws<ArgumentOutOfRangeException>(() => DrunkennessRules.Deplete(101f, .5f, 1f));
            Assert.Throws<ArgumentOutOfRangeException>(() => DrunkennessRules.Deplete(30f, -.5f, 1f));
            Assert.Throws<ArgumentOutOfRangeException>(() => DrunkennessRules.Deplete(30f, .5f, float.NaN));
            Assert.Throws<ArgumentOutOfRangeException>(() => DrunkennessRules.Band(100.1f));
        }

        [Fact]
        public void BreathalyzerFailsFromTheThresholdAndChecksBothValues()
        {
            // A reading equal to the threshold fails. A threshold above 100 or a NaN reading
            // throws.
            Assert.True(BreathalyzerRules.Fails(50f, 50f));
            Assert.False(BreathalyzerRules.Fails(49.9f, 50f));
            Assert.Throws<ArgumentOutOfRangeException>(() => BreathalyzerRules.Fails(50f, 101f));
            Assert.Throws<ArgumentOutOfRangeException>(() => BreathalyzerRules.Fails(float.NaN, 50f));
        }
    }
}

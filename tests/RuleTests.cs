/*
 * Exercises the door rules through their results: DoorState packing and commands, PanelMotion's
 * pivot, turn and slide for walls and hatches, AutomaticCloseRequest timing and acceptance, and
 * LinkedSwitchPolicy's link matching and reach checks. The motion tests share the Min and Max box
 * and go through Turn, which converts the returned quaternion back into a signed angle in degrees.
 * Each fact builds fresh values, so the two static vectors are the only state shared between
 * tests.
 */
using System;
using System.Numerics;
using Xunit;

namespace Secret.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The box is 2 wide along X, 2 tall along Y and .2 deep along Z, so the wall hinge edges
        /// sit at X = ±1 and the hatch faces at Z = ±.1.
        /// </summary>
        private static readonly Vector3 Min = new(-1, 0, -.1f), Max = new(1, 2, .1f);

        [Fact]
        public void DoorStateCollapsesValuesOutsideItsRangeOrWithoutTheEnabledBit()
        {
            // 128 is past the top and 6 is in range but even, so each must come back as 0, while
            // the odd 0x7F survives whole.
            foreach (int value in new[] { -1, 128, 6 })
                Assert.Equal(0, new DoorState(value).Value);
            Assert.Equal(0x7F, new DoorState(0x7F).Value);
        }

        [Fact]
        public void ConvertStacksOnlyAPieceNotYetEnabledAndLeavesAnEnabledOneAsItIs()
        {
            // 65 is 0x41: with the second argument true, Convert sets both bit 0 and bit 6;
            // without it, Convert sets only bit 0.
            Assert.Equal(65, new DoorState(0).Apply(DoorCommand.Convert, true).Value);
            Assert.Equal(1, new DoorState(0).Apply(DoorCommand.Convert).Value);
            // 0x1B is already odd, so Convert leaves it untouched even with the flag, and Toggle
            // leaves a disabled 0 at 0.
            Assert.Equal(0x1B, new DoorState(0x1B).Apply(DoorCommand.Convert, true).Value);
            Assert.Equal(0, new DoorState(0).Apply(DoorCommand.Toggle).Value);
        }

        [Fact]
        public void DirectionAndMotionChangeOnlyWhileClosedAndMotionWraps()
        {
            // 3 has bit 1 set as well as bit 0, and both commands must leave such a value
            // unchanged.
            DoorState open = new(3);
            Assert.Equal(3, open.Apply(DoorCommand.Reverse).Value);
            Assert.Equal(3, open.Apply(DoorCommand.CycleMotion).Value);
            // From 1, Reverse adds bit 3 (9 = 1 + 8).
            Assert.Equal(9, new DoorState(1).Apply(DoorCommand.Reverse).Value);
            Assert.Equal(DoorMotion.HingeRight, new DoorState(1).Apply(DoorCommand.CycleMotion).Motion);
            // 1 cycles to 0x11 and 0x31 cycles back to 0x01, so the motion occupies bits 4 and 5
            // and wraps after its highest value.
            Assert.Equal(0x01, new DoorState(0x31).Apply(DoorCommand.CycleMotion).Value);
        }

        private static float Turn(PanelKind kind, int state, float progress, out Vector3 pivot, out Vector3 translation)
        {
            PanelMotion.Evaluate(Min, Max, kind, new DoorState(state), progress, out pivot, out Quaternion rotation,
                out translation, .5f, 1.5f);
            // A turn by angle a about one axis has sin(a/2) in that axis component and cos(a/2) in
            // W, so 2·atan2 recovers a; walls are read about Y and hatches about X.
            return 2f * MathF.Atan2(kind == PanelKind.Wall ? rotation.Y : rotation.X, rotation.W) * 180f / MathF.PI;
        }

        [Fact]
        public void PanelMotionEasesInAndOut()
        {
            // The expected fractions, .5 at t = .5 and .15625 at t = .25, both equal 3t² − 2t³,
            // for example 3·.0625 − 2·.015625 = .15625.
            Assert.Equal(45f, Turn(PanelKind.Wall, 1, .5f, out _, out _), 3);
            Assert.Equal(90f * .15625f, Turn(PanelKind.Wall, 1, .25f, out _, out _), 3);
        }

        [Fact]
        public void SlidesTravelTheWidthPlusATenthSideways()
        {
            // A slide gives no turn; 2.1 is the box width of 2 plus .1, negative for 0x21 and
            // positive for 0x31.
            Assert.Equal(0f, Turn(PanelKind.Wall, 0x21, 1, out _, out Vector3 left));
            Assert.Equal(new Vector3(-2.1f, 0, 0), left);
            Turn(PanelKind.Hatch, 0x31, 1, out _, out Vector3 right);
            Assert.Equal(new Vector3(2.1f, 0, 0), right);
        }

        [Fact]
        public void PivotsSitOnTheHingedEdge()
        {
            // Wall pivots take X from Min or Max with Y and Z at 0; hatch pivots take Y from the
            // .5 and 1.5 passed in Turn and Z from the near or far face.
            Turn(PanelKind.Wall, 1, 1, out Vector3 left, out _);
            Assert.Equal(new Vector3(-1, 0, 0), left);
            Turn(PanelKind.Wall, 0x11, 1, out Vector3 right, out _);
            Assert.Equal(new Vector3(1, 0, 0), right);
            Turn(PanelKind.Hatch, 1, 1, out Vector3 near, out _);
            Assert.Equal(new Vector3(0, .5f, -.1f), near);
            Turn(PanelKind.Hatch, 0x11, 1, out Vector3 far, out _);
            Assert.Equal(new Vector3(0, 1.5f, .1f), far);
        }

        [Fact]
        public void ReverseAndARightHingeEachFlipTheTurn()
        {
            // Bit 3 and bit 4 each negate the angle, so 0x19, which sets both, restores the
            // positive turn.
            Assert.Equal(90f, Turn(PanelKind.Wall, 1, 1, out _, out _), 3);
            Assert.Equal(-90f, Turn(PanelKind.Wall, 9, 1, out _, out _), 3);
            Assert.Equal(-90f, Turn(PanelKind.Hatch, 0x11, 1, out _, out _), 3);
            Assert.Equal(90f, Turn(PanelKind.Hatch, 0x19, 1, out _, out _), 3);
        }

        [Fact]
        public void AnAutomaticCloseIsOneRequestRetriedAQuarterSecondApartForAMinute()
        {
            AutomaticCloseRequest request = new();
            DoorState open = new(3);
            request.Request(10f);
            // The second call must not restart the window: attempts stop before 70, sixty seconds
            // after the request at 10, whereas a restart at 11 would still allow 70.
            request.Request(11f);
            Assert.True(request.ShouldAttempt(10f, true, open));
            // 10.1 falls within .25 s of the attempt at 10 and is refused; 10.25 is the first time
            // allowed again.
            Assert.False(request.ShouldAttempt(10.1f, true, open));
            Assert.True(request.ShouldAttempt(10.25f, true, open));
            Assert.True(request.ShouldAttempt(69.9f, true, open));
            Assert.False(request.ShouldAttempt(70f, true, open));
            Assert.False(request.ShouldAttempt(70.5f, true, open));
        }

        [Fact]
        public void AnAutomaticCloseIsDroppedWithOwnershipOrOnceClosedOrDisabled()
        {
            foreach ((bool owner, int state) in new[] { (false, 3), (true, 1), (true, 0) })
            {
                AutomaticCloseRequest request = new();
                request.Request(0f);
                Assert.False(request.ShouldAttempt(0f, owner, new DoorState(state)));
                // Even the owner on an open door now fails, so the first refusal discards the
                // request rather than postponing it.
                Assert.False(request.ShouldAttempt(1f, true, new DoorState(3)));
            }
        }

        [Fact]
        public void OnlyTheOwnersUseOrAWriteOfZeroAsksForAnAutomaticClose()
        {
            DoorState open = new(3), closed = new(1);
            // The RPC is accepted only when the first two ids match, the owner flag is set and the
            // door is open.
            Assert.True(AutomaticCloseRequest.AcceptRpc(5, 5, true, open));
            Assert.False(AutomaticCloseRequest.AcceptRpc(6, 5, true, open));
            Assert.False(AutomaticCloseRequest.AcceptRpc(5, 5, false, open));
            Assert.False(AutomaticCloseRequest.AcceptRpc(5, 5, true, closed));
            // A state write is accepted only when the written value is 0 against a nonzero second
            // value, comes from the owner and finds the door open.
            Assert.True(AutomaticCloseRequest.AcceptStateWrite(0, 1, true, open));
            Assert.False(AutomaticCloseRequest.AcceptStateWrite(1, 1, true, open));
            Assert.False(AutomaticCloseRequest.AcceptStateWrite(0, 0, true, open));
            Assert.False(AutomaticCloseRequest.AcceptStateWrite(0, 1, false, open));
            Assert.False(AutomaticCloseRequest.AcceptStateWrite(0, 1, true, closed));
            Assert.Equal(1, AutomaticCloseRequest.NativeState(open));
            Assert.Equal(0, AutomaticCloseRequest.NativeState(closed));
        }

        [Fact]
        public void ALinkMustNameThe32DigitIdentityExactly()
        {
            const string identity = "0123456789abcdef0123456789abcdef";
            // Matching scans a semicolon-separated list exactly and case-sensitively, with no
            // trimming, and rejects a null list or an identity shorter than 32 digits.
            Assert.True(LinkedSwitchPolicy.HasReference("g:ffffffffffffffffffffffffffffffff;g:" + identity, identity));
            Assert.False(LinkedSwitchPolicy.HasReference("g:" + identity.ToUpperInvariant(), identity));
            Assert.False(LinkedSwitchPolicy.HasReference(" g:" + identity, identity));
            Assert.False(LinkedSwitchPolicy.HasReference(null, identity));
            Assert.False(LinkedSwitchPolicy.HasReference("g:0123", "0123"));
        }

        [Fact]
        public void ASwitchAllowsWithinReachAndItsMode()
        {
            // With a reach of 5 the limit is inclusive at exactly 7, so 7.01 fails, and negative,
            // infinite and NaN distances fail as well.
            Assert.True(LinkedSwitchPolicy.Allows(0, true, 7f, 5f, true, true, true));
            Assert.False(LinkedSwitchPolicy.Allows(0, true, 7.01f, 5f, true, true, true));
            foreach (float distance in new[] { -1f, float.PositiveInfinity, float.NaN })
                Assert.False(LinkedSwitchPolicy.Allows(0, true, distance, 5f, true, true, true));
            // Mode 1 needs the second argument true and mode 2 needs it false.
            Assert.True(LinkedSwitchPolicy.Allows(1, true, 1f, 5f, true, true, true));
            Assert.False(LinkedSwitchPolicy.Allows(1, false, 1f, 5f, true, true, true));
            Assert.True(LinkedSwitchPolicy.Allows(2, false, 1f, 5f, true, true, true));
            Assert.False(LinkedSwitchPolicy.Allows(2, true, 1f, 5f, true, true, true));
        }
    }
}

using System;
using System.Linq;
using UnityEngine;

namespace Secret
{
    public enum PanelKind { Wall, Hatch }
    public enum DoorCommand { Toggle, Convert, Remove, CycleMotion, Reverse, ToggleConcealment }

    /// <summary>
    /// Bits: 1 Enabled, 2 Open, 4–8 (mask 12) Motion, 16 Reverse, 32 Concealed, 64 StackedStone.
    /// Example: 67 = 64|2|1 is an enabled, open, stacked panel with motion 0.
    /// </summary>
    public readonly struct DoorState
    {
        public readonly int Value;
        public bool Enabled => (Value & 1) != 0;
        public bool Open => (Value & 2) != 0;
        public MotionStyle Motion => (MotionStyle)((Value >> 2) & 3);
        public bool Reverse => (Value & 16) != 0;
        public bool Concealed => (Value & 32) != 0;
        public bool StackedStone => (Value & 64) != 0;

        public DoorState(int value) => Value = value;

        public DoorState Apply(DoorCommand command, bool canStack = false)
        {
            int value = Value;
            switch (command)
            {
                // Toggle also sets Enabled.
                case DoorCommand.Toggle: value |= 1; value ^= 2; break;
                case DoorCommand.Convert:
                {
                    // Stacking is chosen only when converting a piece that is not yet enabled.
                    bool stack = canStack && !Enabled;
                    value = (1 | (stack ? 64 : 0)) | (int)MotionStyle.Swing; break;
                }
                // Clears only Enabled and keeps the other bits.
                case DoorCommand.Remove: value &= ~1; break;
                // Cycles motion 0→1→2→0 within bits 2–3. Example: 9 (motion 2) becomes 1 (motion
                // 0).
                case DoorCommand.CycleMotion: value = (value & ~12) | (((int)Motion + 1) % 3 << 2); break;
                case DoorCommand.Reverse: value ^= 16; break;
                case DoorCommand.ToggleConcealment: value ^= 32; break;
            }
            return new DoorState(value);
        }
    }

    /// <summary>
    /// Tracks a pending automatic close, due 1 s after the request and retried at most every 5 s.
    /// </summary>
    internal sealed class AutomaticCloseRequest
    {
        const float Delay = 1f, Retry = 5f;
        float dueAt, lastAttempt;
        bool pending;

        public bool Pending => pending;

        public static bool AcceptRpc(long sender, long owner, bool localOwner, DoorState state)
        {
            // A use from the owner is always accepted. Any other sender needs an open, enabled,
            // locally owned panel whose motion allows closing, and a scene instance with
            // ZDOID(sender, 0) that this peer does not own.
            if (sender == owner) return true;
            if (!localOwner || !state.Enabled || !state.Motion.AllowsAutomaticClose() || !state.Open) return false;
            if (!ZNetScene.instance) return false;
            return ZNetScene.instance.TryGetInstanceById(new ZDOID(sender, 0), out ZNetView view)
                && view && view.IsValid() && !view.IsOwner();
        }

        public static int NativeState(DoorState state) =>
            !state.Enabled || !state.Motion.AllowsAutomaticClose() ? 0 : state.Open ? 1 : 2;

        public static bool AcceptStateWrite(int observed, int published, bool localOwner, DoorState state) =>
            !localOwner && state.Enabled && state.Open && state.Motion.AllowsAutomaticClose() &&
            (observed == NativeState(state) || observed == published);

        public void Request(float now)
        {
            // The earlier of the stored due time and now + 1 s wins. Cancel keeps dueAt, so a
            // stale due time is already due. Example: stored 10, now 9.5 → 10.
            dueAt = Mathf.Min(dueAt <= 0 ? now + Delay : dueAt, now + Delay);
            pending = true; lastAttempt = 0;
        }

        public void Cancel() => pending = false;

        public bool ShouldAttempt(float now, bool owner, DoorState state)
        {
            // A pending request is dropped once this peer stops owning the panel or the panel is
            // closed, disabled or its motion forbids it. Otherwise it stays pending and fires
            // every 5 s until cancelled.
            if (pending && (!owner || !state.Enabled || !state.Motion.AllowsAutomaticClose() || !state.Open)) Cancel();
            if (!pending || !owner || now < dueAt || now - lastAttempt < Retry) return false;
            lastAttempt = now; return true;
        }
    }
}

/*
 * Packs a secret door's enabled, open, concealed, reverse and stacked-stone flags and a two-bit
 * motion into one int, and derives the state each DoorCommand produces.
 */
namespace Secret;

// Only enabled states carry meaning, so transmitted garbage is fail-safe rather than
// needing subsystem-specific checks.
internal readonly struct DoorState
{
	private const int EnabledBit = 1;
	private const int OpenBit = 2;
	private const int ConcealedBit = 4;
	private const int ReverseBit = 8;
	private const int StackedStoneBit = 64;

	internal readonly int Value;

	internal DoorState(int value)
	{
		// Values outside 0..127, or nonzero without the enabled bit, collapse to 0; e.g. 2 (open,
		// not enabled) becomes 0 while 3 stays 3.
		this.Value = (value >= 0 && value <= 127 && (value == 0 || (value & EnabledBit) != 0))
			? value : 0;
	}

	internal bool Enabled => (this.Value & EnabledBit) != 0;
	internal bool Open => (this.Value & OpenBit) != 0;
	internal bool Concealed => (this.Value & ConcealedBit) != 0;
	internal bool Reverse => (this.Value & ReverseBit) != 0;
	internal bool StackedStone => (this.Value & StackedStoneBit) != 0;
	/// <summary>
	/// Bits 4 and 5 (mask 0x30) hold the motion.
	/// </summary>
	internal DoorMotion Motion => (DoorMotion)((this.Value >> 4) & 3);

	/// <summary>
	/// Convert and Remove act on any state, every other command leaves a disabled state unchanged,
	/// and Reverse and CycleMotion (0→1→2→3→0) apply only while closed.
	/// </summary>
	internal DoorState Apply(DoorCommand command, bool stackStone = false) => command switch
	{
		DoorCommand.Convert => this.Enabled ? this : new DoorState(EnabledBit | (stackStone ? StackedStoneBit : 0)),
		DoorCommand.Remove => new DoorState(0),
		_ when !this.Enabled => this,
		DoorCommand.Toggle => new DoorState(this.Value ^ OpenBit),
		DoorCommand.ToggleConcealment => new DoorState(this.Value ^ ConcealedBit),
		DoorCommand.Reverse when !this.Open => new DoorState(this.Value ^ ReverseBit),
		DoorCommand.CycleMotion when !this.Open => new DoorState((this.Value & ~0x30)
			| ((((int)this.Motion + 1) % 4) << 4)),
		_ => this
	};
}

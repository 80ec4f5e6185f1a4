/*
 * Holds at most one pending automatic close per door and spaces out the owner's retries. Its
 * static guards accept close RPCs and state writes only for the owner of an enabled, open door.
 */
namespace Secret;

// An automatic close is one pending request; repeated polls never queue repeated work.
internal sealed class AutomaticCloseRequest
{
	private bool pending;
	private float expires;
	private float nextAttempt;

	internal void Request(float now)
	{
		if (this.pending)
		{
			return;
		}

		this.pending = true;
		// A request lasts 60 s from its first call, and repeat calls while it is pending keep the
		// original expiry.
		this.expires = now + 60f;
		this.nextAttempt = now;
	}

	internal void Cancel() => this.pending = false;

	internal bool ShouldAttempt(float now, bool owner, DoorState state)
	{
		if (!owner || !state.Enabled || !state.Open || now >= this.expires)
		{
			this.Cancel();
			return false;
		}

		if (!this.pending || now < this.nextAttempt)
		{
			return false;
		}

		// Attempts are spaced 0.25 s apart, e.g. true at 10.0 means polls before 10.25 return
		// false.
		this.nextAttempt = now + 0.25f;
		return true;
	}

	internal static bool AcceptRpc(long sender, long owner, bool isOwner, DoorState state)
		=> isOwner && sender == owner && state.Enabled && state.Open;

	internal static bool AcceptStateWrite(int observed, int published, bool isOwner, DoorState state)
		=> isOwner && state.Enabled && state.Open && observed == 0 && published != 0;

	internal static int NativeState(DoorState state) => state.Enabled && state.Open ? 1 : 0;
}

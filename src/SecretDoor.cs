/*
 * Turns a supported wall, floor or roof piece into an animated secret panel whose whole
 * configuration is one packed int stored on its ZDO under StateKey. Clients send commands by RPC
 * to the object's owner. The owner checks builder, hammer, ward, distance and cooldown, then
 * writes the new state. Every client rereads that state every 0.1 s and moves a local progress
 * value toward open or closed to pose the rig. Once a rig exists, a StoneveilDoor component is
 * added and the game's door state key mirrors the panel, so native door use, automatic close
 * requests and linked switches all end in the same owner-side TryCommitOperation path.
 */
using HarmonyLib;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace Secret
{
    public sealed class SecretDoor : MonoBehaviour, Hoverable, Interactable
    {
        const string StateKey = "com.zenmefen.secret.state.v1", CommandRpc = "Secret_Command", ReplyRpc = "Secret_Reply";
        const string SwitchRpc = "Stoneveil_LinkedSwitch";
        /// <summary>
        /// Holds every panel whose progress is above zero, that is, any panel not fully closed.
        /// </summary>
        internal static readonly HashSet<SecretDoor> MovingPanels = new();
        ZNetView view; Piece piece; PanelKind kind; PanelRig rig; DoorState state;
        float progress, nextPoll, nextOperation, nextBlockedLog;
        bool initialized, failed;
        readonly AutomaticCloseRequest automaticClose = new();
        StoneveilDoor nativeDoor;
        int publishedNativeState;
        bool manualNativeUse, adapterUnavailable, lastAdapterOwner;
        bool switchInteraction, switchOpen;
        ZDOID interactionSwitch;
        bool switchPipelineReached;
        /// <summary>
        /// Set by RejectSwitch so InteractFromSwitch can tell whether a rejection was already
        /// reported.
        /// </summary>
        internal string LastSwitchFailure { get; private set; }

        void Start()
        {
            view = GetComponent<ZNetView>(); piece = GetComponent<Piece>();
            // RPCs are registered only for supported prefabs, and initialized gates every other
            // method, so an unsupported host stays inert.
            if (!view || !view.IsValid() || !SecretPlugin.Supported.TryGetValue(view.GetZDO().GetPrefab(), out kind)) return;
            view.Register<int>(CommandRpc, ReceiveCommand); view.Register<string>(ReplyRpc, ReceiveReply); view.Register<ZPackage>(SwitchRpc, ReceiveSwitchCommand);
            // An initial Sync snaps the rig to its stored pose instead of animating from closed.
            initialized = true; Sync(true);
        }

        void Update()
        {
            if (!initialized || !view.IsValid()) return;
            if (Time.unscaledTime >= nextPoll)
            {
                nextPoll = Time.unscaledTime + .1f;
                Sync(false);
            }
            PollNativeState();
            TryAutomaticClose();
            if (rig == null) return;
            rig.SyncVisuals();
            // Progress moves 1/Duration per second, so a full swing takes 0.75 s; at 60 fps each
            // frame advances it by about 0.022.
            progress = Mathf.MoveTowards(progress, state.Open ? 1 : 0, Time.deltaTime / SecretPlugin.Duration);
            rig.Apply(kind, state, progress);
            if (progress > 0) MovingPanels.Add(this); else MovingPanels.Remove(this);
        }

        void Sync(bool initial)
        {
            state = new(view.GetZDO().GetInt(StateKey));
            // A disabled state tears the rig down and clears failed, so a later Convert can try to
            // build the rig again.
            if (!state.Enabled)
            {
                automaticClose.Cancel();
                PublishNativeState();
                rig?.Dispose(); rig = null; failed = false; progress = 0; MovingPanels.Remove(this); return;
            }
            // Stacking only counts on the stone_wall_2x1 prefab, and a rig built for the other
            // stacking mode is rebuilt.
            bool stacked = state.StackedStone && IsStackableStone;
            if (rig != null && rig.StackedStone != stacked) { rig.Dispose(); rig = null; }
            // failed stops a rig that threw from being rebuilt on every 0.1 s poll until the hinge
            // is removed.
            if (rig == null && !failed)
            {
                try { rig = new(transform, stacked, false); }
                catch (Exception exception) { failed = true; SecretPlugin.Warn($"Cannot animate {name}: {exception.Message}"); }
            }
            if (initial && rig != null)
            {
                progress = state.Open ? 1 : 0; rig.Apply(kind, state, progress);
                if (progress > 0) MovingPanels.Add(this);
            }
            EnsureNativeDoor();
        }

        internal void Request(Player player, DoorCommand command)
        {
            if (!initialized || !view.IsValid()) return;
            // These checks are only a local early exit; ReceiveCommand repeats ward and builder
            // checks on the owner.
            if (!PrivateArea.CheckAccess(transform.position)) return;
            if (command != DoorCommand.Toggle && piece.GetCreator() != player.GetPlayerID())
            {
                SecretPlugin.Tell("Only the piece's builder can change its secret hinge."); return;
            }
            // Sent without a target peer, so it reaches the object's owner, where ReceiveCommand
            // runs.
            view.InvokeRPC(CommandRpc, (int)command);
        }

        void ReceiveCommand(long sender, int value)
        {
            // Only the owner acts, and an int outside the DoorCommand values is dropped.
            if (!view.IsValid() || !view.IsOwner() || !Enum.IsDefined(typeof(DoorCommand), value)) return;
            Player player = GameAccess.ResolveSender(sender); if (!player || player.IsDead() || !piece.IsPlacedByPlayer()) return;
            DoorCommand command = (DoorCommand)value;
            bool builderOnly = command != DoorCommand.Toggle;
            if (builderOnly && (piece.GetCreator() != player.GetPlayerID() || !SecretPlugin.HasHammer(player)) ||
                !GameAccess.HasWardAccess(transform.position, player.GetPlayerID()))
            { Reply(sender, "You do not have access to this hinge."); return; }
            // Builder commands allow 8 m; Toggle allows the player's own interact distance plus 2
            // m, and out-of-range requests are dropped silently.
            float range = builderOnly ? 8f : player.m_maxInteractDistance + 2f;
            if (Vector3.Distance(player.transform.position, transform.position) > range) return;

            // Reread state first so the checks below see the latest ZDO value, not one up to 0.1 s
            // old.
            Sync(false);
            if (Time.unscaledTime < nextOperation) return;
            // A rig that cannot animate can still be removed, skipping the closed-panel check that
            // needs a working animation.
            if (command == DoorCommand.Remove && failed)
            { view.GetZDO().Set(StateKey, 0); Sync(false); Reply(sender, "Secret hinge removed."); return; }
            if ((command == DoorCommand.Remove || command == DoorCommand.CycleMotion || command == DoorCommand.Reverse) && (state.Open || progress > 0))
            { Reply(sender, "Close the panel before changing or removing its hinge."); return; }
            if (!state.Enabled && command != DoorCommand.Convert) { Reply(sender, "This piece has no secret hinge."); return; }
            if (failed) { Reply(sender, "The panel cannot animate. Remove its hinge and check the log."); return; }

            if (command == DoorCommand.Toggle)
            {
                // When the adapter calls back into HandleNativeUse during Use, manualNativeUse
                // makes it toggle directly instead of treating the call as a close request.
                if (nativeDoor)
                {
                    manualNativeUse = true;
                    try { NativeDoorAdapter.Use(nativeDoor, sender); }
                    finally { manualNativeUse = false; }
                }
                else TogglePanel(sender);
                return;
            }

            DoorState next = state.Apply(command, IsStackableStone);
            // Building the rig before writing any state returns a construction error as a reply
            // and leaves the ZDO unchanged.
            if (command == DoorCommand.Convert && rig == null)
            {
                // A stacked stone door needs ward access one local unit above the wall as well.
                if (next.StackedStone && !GameAccess.HasWardAccess(transform.TransformPoint(Vector3.up),
                    player.GetPlayerID()))
                {
                    Reply(sender, "You do not have access to the space above this wall."); return;
                }
                try { rig = new(transform, next.StackedStone && IsStackableStone, true); }
                catch (Exception exception) { Reply(sender, exception.Message); return; }
            }
            // A command that changes nothing writes nothing and sends no reply.
            if (next.Value == state.Value) return;
            // Convert and setting changes start only a 0.2 s cooldown, shorter than the one
            // CommitOperation sets after a swing.
            view.GetZDO().Set(StateKey, next.Value); nextOperation = Time.unscaledTime + .2f;
            Sync(false); PublishNativeState();
            switch (command)
            {
                // Sync has already reread state, so these messages describe the newly written
                // value.
                case DoorCommand.Convert: Reply(sender, state.StackedStone ? "2x2 secret stone door created." : "Secret hinge added."); break;
                case DoorCommand.Remove: Reply(sender, "Secret hinge removed."); break;
                case DoorCommand.CycleMotion: Reply(sender, $"Motion: {state.Motion}"); break;
                case DoorCommand.Reverse: Reply(sender, state.Reverse ? "Swing reversed." : "Swing restored."); break;
                case DoorCommand.ToggleConcealment: Reply(sender, state.Concealed ? "Interaction prompt concealed." : "Interaction prompt visible."); break;
            }
        }

        bool IsStackableStone => view.GetZDO().GetPrefab() == "stone_wall_2x1".GetStableHashCode();

        /// <summary>
        /// Runs on the interacting client: it raises temporary flags, drives the native door's
        /// Interact so the call reaches InteractPanel, then puts the previous flag values back in
        /// finally, so a nested call leaves the outer one's values intact.
        /// </summary>
        internal bool InteractFromSwitch(Humanoid user, ZDOID switchId, bool open)
        {
            LastSwitchFailure = null;
            if (!nativeDoor || switchId.IsNone()) return RejectSwitch("Stoneveil door adapter or source switch is unavailable", switchId);
            bool previousSwitch = switchInteraction;
            bool previousOpen = switchOpen;
            bool previousPipeline = switchPipelineReached;
            ZDOID previousSwitchId = interactionSwitch;
            switchInteraction = true; switchPipelineReached = false; interactionSwitch = switchId; switchOpen = open;
            try
            {
                bool handled = nativeDoor.Interact(user, false, false);
                // switchPipelineReached tells a request that InteractPanel declined apart from one
                // that something else stopped before InteractPanel ran.
                if (!handled && LastSwitchFailure == null)
                {
                    RejectSwitch(switchPipelineReached
                        ? "Stoneveil interaction did not submit a request"
                        : "Door interaction was stopped before Stoneveil handled it; check mod patches", switchId);
                    if (!switchPipelineReached) NativeDoorAdapter.LogInteractionPatches();
                }
                return handled;
            }
            finally { switchInteraction = previousSwitch; interactionSwitch = previousSwitchId; switchOpen = previousOpen; switchPipelineReached = previousPipeline; }
        }

        /// <summary>
        /// Owner-side receiver of the switch package; a package that cannot be read as a ZDOID and
        /// a bool is ignored.
        /// </summary>
        void ReceiveSwitchCommand(long sender, ZPackage package)
        {
            if (!initialized || !view.IsValid() || !view.IsOwner()) return;
            ZDOID switchId; bool open;
            try { switchId = package.ReadZDOID(); open = package.ReadBool(); }
            catch (Exception) { return; }
            Player player = GameAccess.ResolveSender(sender);
            ZDO switchZdo = ZDOMan.instance?.GetZDO(switchId);
            string denial = !piece.IsPlacedByPlayer() ? "The panel is not a player-built piece"
                : LinkedSwitchAccess.GetInteractionDenialReason(player, switchZdo, view.GetZDO(), open);
            if (denial != null) { RejectSwitch(denial, switchId, "owner"); Reply(sender, denial); return; }
            LinkedSwitchRpc.Authorize(this, sender, switchId, view.GetZDO().m_uid, open);
        }

        /// <summary>
        /// Checks the sender again unless a denial is passed in, and does nothing when the panel is
        /// already in the requested open state.
        /// </summary>
        internal void CompleteSwitchAuthorization(long sender, ZDOID sourceId, ZDOID targetId, bool open, string denial)
        {
            // The target id must be this panel's ZDO, so an authorization meant for another object
            // is ignored.
            if (!initialized || !view || !view.IsValid() || !view.IsOwner() || view.GetZDO().m_uid != targetId) return;
            if (denial == null)
                denial = !piece.IsPlacedByPlayer() ? "The panel is not a player-built piece"
                    : LinkedSwitchAccess.GetInteractionDenialReason(GameAccess.ResolveSender(sender),
                        ZDOMan.instance?.GetZDO(sourceId), view.GetZDO(), open);
            if (denial != null) { RejectSwitch(denial, sourceId, "authorization"); Reply(sender, denial); return; }
            Sync(false);
            if (state.Open == open) return;
            if (!CanOperate) { LogBlockedOperation("The panel is still moving or unavailable."); Reply(sender, "The panel is still moving or unavailable."); return; }
            if (nativeDoor)
            {
                manualNativeUse = true;
                try { NativeDoorAdapter.Use(nativeDoor, sender); }
                finally { manualNativeUse = false; }
            }
            else TogglePanel(sender);
        }

        /// <summary>
        /// True only when the panel is enabled in the ZDO, has a working rig, is past its cooldown
        /// and is at rest at its current target.
        /// </summary>
        internal bool CanOperate => initialized && view && view.IsValid() &&
            new DoorState(view.GetZDO().GetInt(StateKey)).Enabled && rig != null && !failed &&
            Time.unscaledTime >= nextOperation && Mathf.Approximately(progress, state.Open ? 1 : 0);

        void EnsureNativeDoor()
        {
            // The adapter is added only once a rig exists; adapterUnavailable makes the decision
            // to skip permanent for this component.
            if (nativeDoor || adapterUnavailable || rig == null || failed) return;
            if (GetComponent<Door>())
            {
                adapterUnavailable = true;
                SecretPlugin.Warn($"Another mod already supplied a Door on {name}; skipping the Stoneveil adapter.");
                return;
            }
            publishedNativeState = AutomaticCloseRequest.NativeState(state);
            lastAdapterOwner = view.IsOwner();
            // The mirrored native state is written before the component is added, and only by the
            // owner.
            if (view.IsOwner()) view.GetZDO().Set(ZDOVars.s_state, publishedNativeState);
            nativeDoor = gameObject.AddComponent<StoneveilDoor>();
            nativeDoor.m_name = piece.m_name;
        }

        /// <summary>
        /// Non-owners only update publishedNativeState, the value ObserveNativeState compares
        /// observed writes against.
        /// </summary>
        void PublishNativeState()
        {
            if (!nativeDoor || !view || !view.IsValid()) return;
            publishedNativeState = AutomaticCloseRequest.NativeState(state);
            if (view.IsOwner()) view.GetZDO().Set(ZDOVars.s_state, publishedNativeState);
        }

        void OnDestroy()
        {
            automaticClose.Cancel();
            // The adapter's pending invokes and its "UseDoor" RPC are removed before it is
            // destroyed.
            if (nativeDoor) { nativeDoor.CancelInvoke(); if (view) view.Unregister("UseDoor"); Destroy(nativeDoor); }
            MovingPanels.Remove(this); rig?.Dispose();
            // Own RPCs were registered only when initialized became true in Start.
            if (initialized && view) { view.Unregister(CommandRpc); view.Unregister(ReplyRpc); view.Unregister(SwitchRpc); }
        }

        internal void PollNativeState()
        {
            if (!initialized || !view || !view.IsValid() || !nativeDoor) return;
            state = new(view.GetZDO().GetInt(StateKey));
            // When ownership changes, any pending close is cancelled, the mirror is republished
            // and observation skips this frame.
            if (lastAdapterOwner != view.IsOwner())
            {
                lastAdapterOwner = view.IsOwner(); automaticClose.Cancel(); PublishNativeState(); return;
            }
            ObserveNativeState(view.GetZDO().GetInt(ZDOVars.s_state));
        }

        internal void ObserveNativeState(int observed)
        {
            if (!initialized || !view || !view.IsValid() || !nativeDoor) return;
            // When AcceptStateWrite treats the observed value as a close request, one is queued;
            // the republish then puts the mirrored value back on the owner.
            if (AutomaticCloseRequest.AcceptStateWrite(observed, publishedNativeState, view.IsOwner(), state))
                automaticClose.Request(Time.unscaledTime);
            PublishNativeState();
        }

        internal void HandleNativeUse(long sender)
        {
            if (!initialized || !view || !view.IsValid() || !view.IsOwner()) return;
            state = new(view.GetZDO().GetInt(StateKey));
            // During a Toggle routed through the adapter, the use is a plain toggle rather than a
            // close request.
            if (manualNativeUse) { TogglePanel(sender); return; }
            if (!AutomaticCloseRequest.AcceptRpc(sender, view.GetZDO().GetOwner(), true, state)) return;
            automaticClose.Request(Time.unscaledTime);
            TryAutomaticClose();
        }

        void TogglePanel(long sender)
        {
            // Reply is sent only when the operation is blocked.
            bool open = !state.Open;
            if (!TryCommitOperation(open, out string blocked)) Reply(sender, blocked);
        }

        void TryAutomaticClose()
        {
            // ShouldAttempt decides from time, ownership and state whether a queued close request
            // may run now.
            if (!automaticClose.ShouldAttempt(Time.unscaledTime, view.IsOwner(), state)) return;
            TryCommitOperation(false, out _);
        }

        bool TryCommitOperation(bool open, out string denial)
        {
            denial = null;
            // CanOperate is tested before PathClear, so a moving or unavailable panel is never
            // posed for the path test.
            if (!CanOperate) denial = "The panel is still moving or unavailable.";
            else if (!PathClear(open)) denial = "Someone is in the panel's path; move clear and try again.";
            if (denial != null) { LogBlockedOperation(denial); return false; }
            CommitOperation(state.Apply(DoorCommand.Toggle));
            return true;
        }

        void LogBlockedOperation(string reason)
        {
            // At most one warning every 5 s per panel.
            if (Time.unscaledTime < nextBlockedLog) return;
            nextBlockedLog = Time.unscaledTime + 5;
            SecretPlugin.Warn($"Panel operation blocked: {reason}; door={view.GetZDO().m_uid}; " +
                $"owner={view.GetZDO().GetOwner()}; state={state.Value}; progress={progress:0.000}; " +
                $"rig={rig != null}; failed={failed}; cooldown={Mathf.Max(0, nextOperation - Time.unscaledTime):0.000}");
        }

        void CommitOperation(DoorState next)
        {
            // state is updated at once instead of waiting for the next poll, so Update starts
            // animating this frame.
            view.GetZDO().Set(StateKey, next.Value); state = next; automaticClose.Cancel();
            // Cooldown lasts the 0.75 s swing plus 0.15 s, 0.9 s in all, and CanOperate also waits
            // until progress reaches its target.
            nextOperation = Time.unscaledTime + SecretPlugin.Duration + .15f;
            PublishNativeState();
        }

        bool PathClear(bool open)
        {
            if (rig == null) return false;
            try
            {
                // Samples 12 poses from the current progress to the target; opening from 0 tests
                // 1/12, 2/12 up to 1.
                for (int step = 1; step <= 12; step++)
                {
                    rig.Apply(kind, state, Mathf.Lerp(progress, open ? 1 : 0, step / 12f));
                    // Colliders must follow the posed transforms before ContainsCharacter tests
                    // them.
                    Physics.SyncTransforms();
                    if (rig.ContainsCharacter()) return false;
                }
                return true;
            }
            finally { rig.Apply(kind, state, progress); Physics.SyncTransforms(); }
        }

        /// <summary>
        /// Addressed to one peer, the one that made the request.
        /// </summary>
        void Reply(long sender, string message) => view.InvokeRPC(sender, ReplyRpc, message);
        /// <summary>
        /// Messages are shown only when they come from the current owner.
        /// </summary>
        void ReceiveReply(long sender, string message) { if (view.IsValid() && sender == view.GetZDO().GetOwner()) SecretPlugin.Tell(message); }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (!nativeDoor) return InteractPanel(user, hold, alt);
            return nativeDoor.Interact(user, hold, alt);
        }

        internal bool InteractPanel(Humanoid user, bool hold, bool alt)
        {
            // A switch request returns true once it is sent to the owner, not when the panel
            // moves.
            if (switchInteraction)
            {
                switchPipelineReached = true;
                if (hold || !initialized || !view || !view.IsValid()) return RejectSwitch("The Stoneveil panel is not initialized for interaction", interactionSwitch);
                if (user is not Player switchPlayer) return RejectSwitch("The switch user is not a player", interactionSwitch);
                ZDO sourceZdo = ZDOMan.instance?.GetZDO(interactionSwitch);
                string denial = LinkedSwitchAccess.GetInteractionDenialReason(switchPlayer, sourceZdo, view.GetZDO(), switchOpen);
                if (denial != null) return RejectSwitch(denial, interactionSwitch);
                if (!PrivateArea.CheckAccess(transform.position)) return RejectSwitch("Door access denied by the local ward check", interactionSwitch);
                // Both the door and the switch positions must pass the local ward check.
                if (!PrivateArea.CheckAccess(sourceZdo.GetPosition())) return RejectSwitch("Switch access denied by the local ward check", interactionSwitch);
                ZPackage package = new(); package.Write(interactionSwitch); package.Write(switchOpen);
                view.InvokeRPC(SwitchRpc, package);
                return true;
            }
            // Returning false for a piece without an enabled hinge leaves the interaction
            // unhandled.
            if (hold || !initialized || !view.IsValid() || !new DoorState(view.GetZDO().GetInt(StateKey)).Enabled || user is not Player player)
                return false;
            Request(player, DoorCommand.Toggle);
            return true;
        }

        /// <summary>
        /// Returns false so callers can reject with a single return statement.
        /// </summary>
        bool RejectSwitch(string reason, ZDOID sourceId, string stage = "client")
        {
            LastSwitchFailure = reason;
            ZDO door = view && view.IsValid() ? view.GetZDO() : null;
            SecretPlugin.Warn($"Linked switch denied ({stage}): {reason}; switch={sourceId}; door={door?.m_uid}; prefab={door?.GetPrefab()}; owner={door?.GetOwner()}");
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public string GetHoverName() => piece ? piece.m_name : "";
        public float GetHoverOffset() => 0;
        public string GetHoverText()
        {
            if (!initialized || !view.IsValid()) return "";
            DoorState current = new(view.GetZDO().GetInt(StateKey));
            // A concealed or disabled panel shows no prompt.
            if (!current.Enabled || current.Concealed) return "";
            if (!PrivateArea.CheckAccess(transform.position, flash: false)) return Localization.instance.Localize("$piece_noaccess");
            return Localization.instance.Localize($"{piece.m_name}\n[<color=yellow><b>$KEY_Use</b></color>] " + (current.Open ? "$piece_door_close" : "$piece_door_open"));
        }

        /// <summary>
        /// Poses the rig closed, or at its current progress, using the cached state; does nothing
        /// without a rig.
        /// </summary>
        internal void StructuralPose(bool closed) => rig?.Apply(kind, state, closed ? 0 : progress);
    }
}

/*
 * Shared enums naming panel kinds, the commands a player can send, and door motion styles.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Secret
{
    public enum PanelKind { Wall, Hatch }
    public enum DoorCommand { Toggle, Convert, Remove, CycleMotion, Reverse, ToggleConcealment }
    public enum DoorMotion { HingeLeft, HingeRight, SlideLeft, SlideRight }
}

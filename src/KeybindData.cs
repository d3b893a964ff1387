using Mafi.Unity.InputControl;
using UnityEngine;

namespace KeybindFramework {
    public enum KbType {
        DiscreteKey,
        ModifierOnly
    }

    public enum KbSlot {
        Primary,
        Secondary
    }
}

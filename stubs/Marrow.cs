// Stand-in for the game's rig and controllers (Il2CppSLZ.Marrow.RigManager, BaseController):
// the rig teleports by its feet, and the buttons read the state the host sets.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : Component
    {
        /// <summary>The rig's root stands at its feet, so moving it lands the feet on the point.</summary>
        public void Teleport(Vector3 feetPosition, bool zeroVelocity)
        {
            transform.position = feetPosition;
            if (!zeroVelocity) return;
            foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>()) rb.velocity = Vector3.zero;
        }
    }

    /// <summary>A ...Down method reads true only on the frame its button went down.</summary>
    public class BaseController : Component
    {
        internal bool Primary, PrimaryDown, Secondary, SecondaryDown;
        public bool GetPrimaryInteractionButtonDown() => PrimaryDown;
        public bool GetPrimaryInteractionButton() => Primary;
        public bool GetSecondaryInteractionButtonDown() => SecondaryDown;
        public bool GetSecondaryInteractionButton() => Secondary;
    }
}

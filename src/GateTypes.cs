using UnityEngine;

namespace PortalHeimSG1
{
    /// <summary>One gate as the server lists it for every client.</summary>
    internal struct GateInfo
    {
        /// <summary>
        /// Gates are named by their ZDOID here, and Partner below uses the same kind of id, so a
        /// link points at a network object rather than at a Name.
        /// </summary>
        public ZDOID Id;
        public string Name;
        public Vector3 Position;
        public GateState State;
        public ZDOID Partner;
        public string Color;
        public string Runes;
        public string Icon;
    }

    /// <summary>A gate's dial state, as GateServer.StateOf tells it.</summary>
    internal enum GateState { Idle, Linked, Dialing }

    /// <summary>How one chevrune shows.</summary>
    internal enum ChevruneState { Off, Dim, Lit }

    /// <summary>What fills an open gate (the Interior setting).</summary>
    internal enum InteriorMode { Water, Vanilla }

    /// <summary>The teleport loading screen's graphic (the TravelScreen setting).</summary>
    internal enum TravelMode { Tunnel, Gate, Vanilla }

    /// <summary>How the stone is shaded (the Shading setting).</summary>
    internal enum ShadingMode { PortalShader, Standard }

    /// <summary>How the storage hatch opens (the HatchStyle setting).</summary>
    internal enum HatchStyles { GullWing, CellarDoors }

    /// <summary>What an incoming gate sounds like (the IncomingGate setting).</summary>
    internal enum IncomingSounds { Burst, Silent, Normal }
}

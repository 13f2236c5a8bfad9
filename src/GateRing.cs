using System;
using UnityEngine;

namespace PortalHeimSG1
{
    /// <summary>Animates one gate ring: chevrune colours, dialing spin, event horizon, hum and teleport sound.</summary>
    internal class GateRing : MonoBehaviour
    {
        private enum Phase { Idle, Dialing, Open }

        public static readonly Color Dark = new Color(0.16f, 0.14f, 0.12f);
        // The order the chevrunes lock in, one group per dialing step.
        private static readonly int[][] LockOrder = { new[] { 4, 5 }, new[] { 3, 6 }, new[] { 2, 7 }, new[] { 1, 8 }, new[] { 0 } };
        private static readonly int[][] LockOrderTopDown = { new[] { 0 }, new[] { 1, 8 }, new[] { 2, 7 }, new[] { 3, 6 }, new[] { 4, 5 } };
        // Share of each locking step spent spinning the ring.
        private const float SpinShareOfStep = 0.65f;
        private const float DegreesPerStep = 72f;
        // How long each chevrune takes to morph between dull and lit.
        private const float MorphSeconds = 0.22f;

        // Whether the chevrunes lock from the top down instead of from the bottom up.
        public bool TopDown;
        /// <summary>
        /// Read at every step, so changing TopDown mid-dial switches the order for the remaining
        /// steps. Both orders have five groups.
        /// </summary>
        private int[][] Order { get { return TopDown ? LockOrderTopDown : LockOrder; } }
        // The custom colour materials of this gate, owned per ring; without them the shared defaults are used.
        private Material _onMaterial;
        private Material _dimMaterial;
        private string _styleSignature;    // the colour + rune values last applied, so the style is only re-applied when they change
        private bool _styleErrorLogged;
        private float _nextStyleCheck;

        // Hatch panes that swing open across the gate's mouth.
        public Transform LidLeft;
        public Transform LidRight;
        public float LidTarget;         // 0 shut across the mouth, 1 swung open
        private float _lid;
        public float LidSign = 1f;
        private const float LidSeconds = 0.6f;
        private const float LidOpenAngle = 72f;
        private float _spinDirection = 1f;
        private const float SoundRange = 45f;
        private const float IncomingMargin = 3f;
        private const float ArrivalQuietSeconds = 15f;
        private const float LiveGraceSeconds = 2f;         // stays lit this long past the last reason
        private const float WaterFillSeconds = 0.9f;
        private const float WaterDrainSeconds = 0.25f;

        private TeleportWorld _portal;
        private Transform _inner;
        private ChevruneParts[] _chevrunes;
        private ChevruneState[] _state;
        private float[] _morph;
        private MeshRenderer _water;                        // the event horizon, toggled with the dialling
        private ParticleSystemRenderer[] _swirl;
        private AudioSource _template;
        private AudioSource _idleSource;                    // the hum, while open
        private AudioSource _spinSource;                    // the dialling
        private Phase _phase;
        private int _locked;                                // groups of chevrunes currently lit
        private float _phaseTime;
        private float _waterProgress;                       // 0 hidden, 1 showing; eased with the same overshoot as the chevrunes
        private bool _waterCounted;                         // whether this ring has put the event horizon count in
        private bool IsIncoming {
            get {
                if (_previewing || Player.m_localPlayer == null || _portal == null)
                    return false;
                // For 15 s after an arrival, this end counts as incoming regardless of distance.
                if (Time.time - PortalHeimSG1Plugin.ArrivedAt < ArrivalQuietSeconds)
                    return true;
                Transform anchor = _portal.m_proximityRoot != null ? _portal.m_proximityRoot : _portal.transform;
                // Otherwise this end is incoming when the local player is more than 3 units beyond
                // activation range.
                return Vector3.Distance(Player.m_localPlayer.transform.position, anchor.position) > _portal.m_activationRange + IncomingMargin;
            }
        }
        private bool _swirlHidden;
        private bool _wasHumming;
        private bool _previewing;          // showing the gate off alone, for the Preview button
        private float _previewHoldUntil;   // hold the open gate before a preview rests again, so it can be watched
        private bool Near { get { return Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < SoundRange; } }
        private float _nextLiveCheck;      // how often to look for the player/peer at this gate
        private float _liveUntil;          // the gate stays lit this long past the last reason
        private ChevruneState? _idleLook; // what the idle look lights, so connect/disconnect commits once instead of every tick

        public void Setup(TeleportWorld portal, Transform inner, ChevruneParts[] chevrunes, MeshRenderer water, ParticleSystemRenderer[] swirl)
        {
            _portal = portal;
            _inner = inner;
            _chevrunes = chevrunes;
            _state = new ChevruneState[chevrunes.Length];
            _morph = new float[chevrunes.Length];
            _water = water;
            _swirl = swirl ?? new ParticleSystemRenderer[0];
            _template = portal.m_target_found != null ? portal.m_target_found.GetComponentInChildren<AudioSource>() : null;

            _idleSource = GateSounds.Configure(gameObject.AddComponent<AudioSource>(), _template, true);
            _spinSource = GateSounds.Configure(gameObject.AddComponent<AudioSource>(), _template, true);
            // Every morph starts at 0. Applying it once shows the arrows and hides the runes
            // before anything changes.
            ShowIdleLook(Connected(), false);
            for (int i = 0; i < _chevrunes.Length; i++)
                ApplyMorph(i);
        }

        /// <summary>
        /// Takes this ring out of the shared event-horizon count whenever it stops updating. The
        /// guard in CountWater turns the later OnDestroy call into a no-op.
        /// </summary>
        private void OnDisable() { CountWater(false); }
        private void OnDestroy()
        {
            CountWater(false);
            if (_onMaterial != null) Destroy(_onMaterial);
            if (_dimMaterial != null) Destroy(_dimMaterial);
        }

        // Reads this gate's custom chevrune colour and rune set from its ZDO and applies them when they change.
        private void UpdateStyle()
        {
            if (Time.time < _nextStyleCheck) return;
            _nextStyleCheck = Time.time + 0.5f;

            ZNetView nview = _portal.m_nview;
            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();
            string color = zdo.GetString(GateStyle.KeyColor, "");
            string runeCode = zdo.GetString(GateStyle.KeyRunes, "");

            string signature = color + "|" + runeCode;
            // Materials are rebuilt only when the colour or rune code changed. The check itself
            // runs at most every 0.5 s.
            if (signature == _styleSignature) return;
            _styleSignature = signature;

            // The old per-ring materials are destroyed before replacement. A colour that fails to
            // parse leaves both null, and the shared defaults apply.
            if (_onMaterial != null) Destroy(_onMaterial);
            if (_dimMaterial != null) Destroy(_dimMaterial);
            _onMaterial = _dimMaterial = null;

            // Colours: a lit and a dim material per ring, tinted with the lit colour. The dim one drifts from
            // the dark towards the colour as DormantGlow turns up. None set: SetChevrune uses the defaults.
            Color onColor;
            if (GateStyle.TryParse(color, out onColor) && GateBuilder.ChevruneOn != null)
            {
                _onMaterial = new Material(GateBuilder.ChevruneOn) { name = "SG1ChevruneOnCustom" };
                GateBuilder.Tint(_onMaterial, onColor);
                _dimMaterial = new Material(GateBuilder.ChevruneDim) { name = "SG1ChevruneDimCustom" };
                // DormantGlow 0 gives Dark and 1 gives the full lit colour; 0.5 lands halfway
                // between them.
                GateBuilder.Tint(_dimMaterial, Color.Lerp(Dark, onColor, Mathf.Clamp01(PortalHeimSG1Plugin.DormantGlow.Value)));
            }

            // Rune set: a mesh per chevrune, then the current look is re-applied with the new materials.
            int[] runes = GateStyle.RunesFor(runeCode);
            // A rune set shorter than the ring leaves the extra chevrunes' meshes as they were.
            for (int i = 0; i < _chevrunes.Length && i < runes.Length; i++)
            {
                MeshFilter filter = _chevrunes[i].Rune != null ? _chevrunes[i].Rune.GetComponent<MeshFilter>() : null;
                if (filter != null) filter.sharedMesh = GateStyle.RuneMesh(runes[i]);
                // Re-applies the current state so the new materials show at once.
                SetChevrune(i, _state[i]);
            }
        }

        // The hatch panes swing towards LidTarget.
        private void UpdateLid()
        {
            if (LidLeft == null || LidRight == null || _lid == LidTarget) return;
            // A full swing takes 0.6 s. MoveTowards lands exactly on LidTarget, which lets the
            // equality check above skip settled frames.
            _lid = Mathf.MoveTowards(_lid, LidTarget, Time.deltaTime / LidSeconds);
            // SmoothStep eases both ends. LidSign flips the swing direction, and the two panes
            // mirror each other.
            float angle = Mathf.SmoothStep(0f, 1f, _lid) * LidOpenAngle * LidSign;
            LidLeft.localRotation = Quaternion.Euler(0f, 0f, -angle);
            LidRight.localRotation = Quaternion.Euler(0f, 0f, angle);
        }

        private bool Connected()
        {
            return _portal != null && _portal.enabled && _portal.m_nview != null && _portal.m_nview.IsValid() && _portal.HaveTarget();
        }

        private void Update()
        {
            if (_portal == null) return;
            // A style or hatch failure is logged once and does not stop the dialing, water and hum
            // below.
            try { UpdateStyle(); UpdateLid(); }
            catch (Exception e)
            {
                if (!_styleErrorLogged) PortalHeimSG1Plugin.Log.LogError("Gate style/hatch update failed: " + e);
                _styleErrorLogged = true;    // logged once
            }

            bool connected = Connected();
            UpdateLive(connected);
            // A preview opens the gate even with no target and nobody near.
            bool wantOpen = (connected && Time.time < _liveUntil) || _previewing;

            switch (_phase)
            {
                case Phase.Idle:
                    if (wantOpen) StartDialing(connected); else ShowIdleLook(connected);
                    break;
                case Phase.Dialing:
                    if (!wantOpen) Shutdown(connected); else UpdateDialing();
                    break;
                case Phase.Open:
                    if (!wantOpen) Shutdown(connected); else UpdateOpen();
                    break;
            }
            UpdateMorph();
            UpdateWater();
            UpdateHum();
        }

        private void UpdateLive(bool connected)
        {
            if (Time.time < _nextLiveCheck) return;
            _nextLiveCheck = Time.time + 0.5f;
            // This is checked every 0.5 s. Each hit pushes _liveUntil 2 s ahead, so the gate stays
            // up 2 to 2.5 s after its last reason.
            if (connected && (ThisEndLive() || OtherEndOccupied()))
                _liveUntil = Time.time + LiveGraceSeconds;
        }

        // This end: the portal's own target effect when there is one, otherwise a player within activation range.
        private bool ThisEndLive()
        {
            // When a target effect exists, its active flag alone decides and range is not checked.
            if (_portal.m_target_found != null) return _portal.m_target_found.m_active;
            Transform anchor = _portal.m_proximityRoot != null ? _portal.m_proximityRoot : _portal.transform;
            return Player.GetClosestPlayer(anchor.position, _portal.m_activationRange) != null;
        }

        // The other end: the connected portal's ZDO position, checked against local players and against
        // peers that share their position.
        private bool OtherEndOccupied()
        {
            if (_portal.m_nview == null || !_portal.m_nview.IsValid() || ZDOMan.instance == null) return false;
            ZDOID other = _portal.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (other == ZDOID.None) return false;
            ZDO otherZdo = ZDOMan.instance.GetZDO(other);
            if (otherZdo == null) return false;

            Vector3 point = otherZdo.GetPosition();
            float range = _portal.m_activationRange;
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && Vector3.Distance(player.transform.position, point) <= range) return true;

            if (ZNet.instance != null)
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                    if (info.m_publicPosition && Vector3.Distance(info.m_position, point) <= range) return true;

            return false;
        }

        private void StartDialing(bool connected)
        {
            _phase = Phase.Dialing;
            _locked = 0;
            _phaseTime = 0f;
            _spinDirection = 1f;           // each locking step alternates the ring, like SG-1's
            _idleLook = null;              // the dialling takes over the chevrunes until this gate shuts down
            SetAll(ChevruneState.Dim);
            StartSpinSound();
        }

        private void UpdateDialing()
        {
            _phaseTime += Time.deltaTime;
            // Floored at 0.1 s so that a zero or negative setting never divides the spin rate by
            // zero.
            float lockSeconds = Mathf.Max(0.1f, PortalHeimSG1Plugin.LockSeconds.Value);
            float spinSeconds = lockSeconds * SpinShareOfStep;
            if (_phaseTime < spinSeconds)
                _inner.Rotate(0f, 0f, _spinDirection * (DegreesPerStep / spinSeconds) * Time.deltaTime);
            if (_phaseTime >= spinSeconds && _spinSource.isPlaying)
                _spinSource.Stop();

            if (_phaseTime >= lockSeconds)
            {
                // The step's chevrunes light the moment the step ends.
                foreach (int level in Order[_locked])
                    SetChevrune(level, ChevruneState.Lit);
                _locked++;
                _phaseTime = 0f;
                // Five steps alternate +, -, +, -, +, so the ring ends about one step forward of
                // where it began.
                _spinDirection = -_spinDirection;   // the ring reverses between steps

                // The five groups cover chevrunes 0-8 in either order, so a full dial takes five
                // LockSeconds.
                if (_locked >= Order.Length)
                {
                    _spinSource.Stop();
                    _phase = Phase.Open;
                    if (_previewing) _previewHoldUntil = Time.time + 5f;
                    PlayOpening();
                }
                else
                {
                    StartSpinSound();
                }
            }
        }

        /// <summary>Start the dialling on its own, for the Preview button. Forced on even while nobody is
        /// using the gate, and held open for a few seconds so it can be watched.</summary>
        public void Preview()
        {
            _previewing = true;
            // Kept at MaxValue through the dialing so UpdateOpen cannot end the preview early. It
            // is set to 5 s once the gate opens.
            _previewHoldUntil = float.MaxValue;
            // A running dial is shut first, so its close sound plays and the chevrunes reset
            // before the new dial starts.
            if (_phase != Phase.Idle) Shutdown(Connected());
            StartDialing(Connected());
        }

        // The opening thud + activate swell, unless this end is the arrival end and that's set to "Silent".
        private void PlayOpening()
        {
            if (IsIncoming && PortalHeimSG1Plugin.IncomingGate.Value == IncomingSounds.Silent) return;
            if (PortalHeimSG1Plugin.ChevruneThuds.Value) PlaySound(GateSounds.Chevrune);
            if (PortalHeimSG1Plugin.OpeningSound.Value) PlaySound(GateSounds.Activate);
        }

        private void UpdateOpen()
        {
            _inner.Rotate(0f, 0f, 3f * Time.deltaTime);
            // A preview ends once its hold time is over; Update then shuts the gate down, which plays the close sound.
            if (_previewing && Time.time >= _previewHoldUntil) _previewing = false;
        }

        private void Shutdown(bool connected)
        {
            // Only a dialing or open gate plays the close sound.
            if (_phase != Phase.Idle) PlaySound(GateSounds.Close);
            _spinSource.Stop();
            _phase = Phase.Idle;
            ShowIdleLook(connected, true);
        }

        // ----- Chevrunes -----

        // Idle chevrunes are all lit when connected and all dim otherwise; committed only when the look changes.
        private void ShowIdleLook(bool connected, bool force = false)
        {
            ChevruneState look = connected ? ChevruneState.Lit : ChevruneState.Dim;
            // A null _idleLook, as left by StartDialing or present before the first call, never
            // matches, so the next idle call always commits.
            if (!force && _idleLook == look) return;
            _idleLook = look;
            SetAll(look);
        }

        private void SetAll(ChevruneState state)
        {
            for (int i = 0; i < _chevrunes.Length; i++)
                SetChevrune(i, state);
        }

        // Arrows and runes share the chevrune material, so both light as one.
        private void SetChevrune(int index, ChevruneState state)
        {
            // Indices outside the ring are ignored, so a lock group naming a chevrune the ring
            // lacks does nothing for it.
            if (index < 0 || index >= _chevrunes.Length) return;
            _state[index] = state;
            Material material = state == ChevruneState.Lit ? (_onMaterial ?? GateBuilder.ChevruneOn)
                              : state == ChevruneState.Dim ? (_dimMaterial ?? GateBuilder.ChevruneDim)
                              : GateBuilder.ChevruneOff;
            _chevrunes[index].Arrow.sharedMaterial = material;
            _chevrunes[index].Rune.sharedMaterial = material;
        }

        // Each chevrune morphs dull<->lit on its own.
        private void UpdateMorph()
        {
            float step = Time.deltaTime / MorphSeconds;
            for (int i = 0; i < _chevrunes.Length; i++)
            {
                float target = _state[i] == ChevruneState.Lit ? 1f : 0f;
                // ApplyMorph runs only for chevrunes still moving.
                if (_morph[i] != target) { _morph[i] = Mathf.MoveTowards(_morph[i], target, step); ApplyMorph(i); }
            }
        }

        // One chevrune mid-morph: the arrow shrinks away early while the rune grows in with an overshoot.
        private void ApplyMorph(int i)
        {
            float f = _morph[i];
            // The arrow is gone by f≈0.45, about 0.1 s into a 0.22 s morph. The rune only starts
            // at f=0.35, so the two overlap briefly.
            float arrowScale = Mathf.Clamp01(1f - (f * 2.2f));
            float scale = 0f;
            float u = Mathf.Clamp01((f - 0.35f) / (1f - 0.35f));
            // Back-eased growth. The scale is 0 at u=0, peaks near 1.10 around u=0.58 and settles
            // at exactly 1 when u=1.
            if (u > 0f) { float t = u - 1f; scale = 1f + 2.70158f * t * t * t + 1.70158f * t * t; }
            ChevruneParts parts = _chevrunes[i];
            // Invisible parts are switched off outright instead of sitting at scale 0.
            bool arrowShown = arrowScale > 0.001f;
            bool runeShown = scale > 0.001f;
            if (parts.Arrow.enabled != arrowShown) parts.Arrow.enabled = arrowShown;
            if (parts.Rune.enabled != runeShown) parts.Rune.enabled = runeShown;
            if (arrowShown) parts.Arrow.transform.localScale = Vector3.one * arrowScale;
            if (runeShown) parts.Rune.transform.localScale = Vector3.one * scale;
        }

        // ----- Event horizon -----

        // The swirl is hidden when the water surface replaces it; the water grows in while the gate is open
        // and drains away once it shuts.
        private void UpdateWater()
        {
            // The swirl hides only in water mode with a usable WaterSurface. The water itself
            // still waits for Ready.
            bool hideSwirl = PortalHeimSG1Plugin.Interior.Value == InteriorMode.Water && WaterSurface.Usable;
            if (hideSwirl != _swirlHidden)
            {
                _swirlHidden = hideSwirl;
                foreach (ParticleSystemRenderer swirl in _swirl)
                    if (swirl != null) swirl.forceRenderingOff = hideSwirl;
            }
            if (_water == null) return;
            bool want = _phase == Phase.Open && WaterSurface.Ready;
            // The water fills in 0.9 s and drains in 0.25 s. The clamp stops a long frame from
            // pushing it outside 0..1.
            _waterProgress = Mathf.Clamp01(_waterProgress + (want ? 1f / WaterFillSeconds : -1f / WaterDrainSeconds) * Time.deltaTime);
            bool showing = _waterProgress > 0.001f;
            if (_water.enabled != showing) _water.enabled = showing;
            CountWater(showing);
            if (showing)
            {
                float p = _waterProgress - 1f;
                // This is the same back-ease as ApplyMorph: 0 when empty, about 1.10 near 0.58
                // progress, and 1 when full. A zero scale is why the water is disabled below
                // 0.001.
                float y = 1f + 2.70158f * p * p * p + 1.70158f * p * p;
                _water.transform.localScale = new Vector3(y, y, 1f);
            }
        }

        // Keeps WaterSurface's count of showing event horizons in step with this ring.
        private void CountWater(bool showing)
        {
            // Only transitions touch the static WaterSurface.Showing, so each ring adds at most
            // one and removes exactly what it added.
            if (showing == _waterCounted) return;
            _waterCounted = showing;
            WaterSurface.Showing += showing ? 1 : -1;
        }

        // ----- Sounds -----

        private void PlaySound(string name) { if (Near) GateSounds.PlayAt(name, transform.position, _template); }

        private void StartSpinSound()
        {
            var clip = GateSounds.Get(GateSounds.Spin);
            // The spin sound starts only within 45 units, so a player who walks up mid-step hears
            // it from the next step.
            if (clip == null || !Near) return;
            // Under any setting other than Normal, the arrival end stays quiet while dialing.
            if (IsIncoming && PortalHeimSG1Plugin.IncomingGate.Value != IncomingSounds.Normal) return;
            _spinSource.clip = clip;
            _spinSource.Play();
        }

        // Our own hum while open, and the game's recording is muted so the two never overlap.
        private void UpdateHum()
        {
            var clip = GateSounds.Get(GateSounds.Idle);
            if (clip == null) return;
            bool humming = _phase == Phase.Open;
            if (humming != _wasHumming)
            {
                _wasHumming = humming;
                if (humming) { _idleSource.clip = clip; _idleSource.Play(); }
                else _idleSource.Stop();
            }
            if (_template != null) _template.mute = true;
        }

        public void OnTeleport() { PlaySound(GateSounds.Teleport); }
    }
}

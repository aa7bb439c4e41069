namespace Puzzlevision
{
    /// <summary>
    /// Apart from a few constants, one shader cache, two pure helpers and the Fusion queue and
    /// delegate, every piece of state lives in instance fields of this one class.
    /// </summary>
    public class Main : MelonLoader.MelonMod
    {
        /// <summary>
        /// Main remote mode, set from the menu and stepped by CycleMode; FireRemote uses it for the
        /// single remote, or for the right hand when both hands are on.
        /// </summary>
        private RemoteMode _mode;
        /// <summary>
        /// Base reach of the remote ray in metres. RangeNow scales it by the rating, so 25 m
        /// becomes 62.5 m at five stars with strength 1.
        /// </summary>
        private float _range = 25f;
        /// <summary>
        /// Real seconds left before the menu's delayed test shot. OnUpdate counts it down and fires
        /// once when it crosses zero; 0 means idle.
        /// </summary>
        private float _fireDelay = 0f;
        /// <summary>
        /// Each of these flags lets its message print only once, so a missing controller, a failing
        /// input read or the button list doesn't repeat every frame.
        /// </summary>
        private bool _loggedNoController = false;
        private bool _loggedInputError = false;
        private bool _loggedButtons = false;
        /// <summary>
        /// Learned fire binding: "L:" or "R:" followed by a controller method name, as RunLearn
        /// builds it. Empty means unbound, and while fire and mode are both empty the default
        /// right-hand buttons are used.
        /// </summary>
        private string _fireBind = "";
        private string _modeBind = "";
    /// <summary>
    /// Preference entries kept so that BindLearned and ClearBinds can write a new binding back and
    /// MelonPreferences.Save can persist it.
    /// </summary>
    private MelonLoader.MelonPreferences_Entry<string> _fireEntry;
    private MelonLoader.MelonPreferences_Entry<string> _modeEntry;
        /// <summary>
        /// Reading of every candidate button on the previous learn frame, keyed like a binding
        /// ("L:Method"), so that only a fresh press gets learned.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, bool> _learnPrev = new System.Collections.Generic.Dictionary<string, bool>();
        /// <summary>
        /// Action being learned ("fire", "mode" or an ExtraActions name), or null when not
        /// learning; LearnAllows and BindLearned both read it.
        /// </summary>
        private string _learnTarget = null;
        /// <summary>
        /// Real seconds left in the current learn window. While it is above zero, HandleInput does
        /// nothing but run the learn step.
        /// </summary>
        private float _learnTimer = 0f;
        /// <summary>
        /// False until the first learn frame has recorded every button. This keeps a button already
        /// held when learning starts from being taken as the press.
        /// </summary>
        private bool _learnSeeded = false;
        /// <summary>
        /// Previous reading of each bound button, keyed by the binding string, which lets
        /// BindingPressed report only the frame on which a button goes down.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, bool> _bindPrev = new System.Collections.Generic.Dictionary<string, bool>();
    // cached button-method lists per controller type
    private readonly System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.List<System.Reflection.MethodInfo>> _btnCache = new System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.List<System.Reflection.MethodInfo>>();
        /// <summary>
        /// Name of the last power used and how many times in a row it has repeated. UsePower pays
        /// less for repeats and eventually takes stars away.
        /// </summary>
        private string _lastPower = "";
        private int _repeatCount = 0;
        /// <summary>
        /// Applause and groan play only while this is on, unless a test button forces them; _sfx is
        /// the single source they play through.
        /// </summary>
        private bool _sfxOn = false;
        private UnityEngine.AudioSource _sfx = null;
        private UnityEngine.AudioClip _applauseClip = null;
        /// <summary>
        /// Learned binding for each quick action named in ExtraActions. The preference entry for
        /// each is kept alongside so that changes can be saved.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _extraBinds = new System.Collections.Generic.Dictionary<string, string>();
        private readonly System.Collections.Generic.Dictionary<string, MelonLoader.MelonPreferences_Entry<string>> _extraEntries = new System.Collections.Generic.Dictionary<string, MelonLoader.MelonPreferences_Entry<string>>();
        /// <summary>
        /// Quick actions that can be learned; each gets a saved "Button_" preference. "tk" and
        /// "tkL" are read by the telekinesis code, not by RunExtra.
        /// </summary>
        private static readonly string[] ExtraActions = new[] { "ff", "rewind", "break", "jump", "take", "retake", "reset", "tk", "fireL", "modeL", "tkL" };
        /// <summary>
        /// Share of gravity the player feels. At 1 nothing changes; below that FixedPlayerPowers
        /// cancels the rest, so 0.3 leaves 30 percent of world gravity.
        /// </summary>
        private float _playerGravMult = 1f;
        /// <summary>
        /// Upward speed in m/s that SuperJump adds to each player body before the rating boost,
        /// capped at 40.
        /// </summary>
        private float _jumpBoost = 8f;
        /// <summary>
        /// Speed boost factor. FixedPlayerPowers uses (value - 1), so 1 adds nothing and 2 pushes
        /// at 8 m/s² before the rating boost.
        /// </summary>
        private float _boostMult = 2f;
        /// <summary>
        /// Real seconds of speed boost left. UpdatePlayerPowers counts it down, and
        /// FixedPlayerPowers pushes while it is above zero.
        /// </summary>
        private float _boostTimer = 0f;
        /// <summary>
        /// Unscaled time after which PlayerBodies rescans the rig; 0 forces a rescan on the next
        /// call.
        /// </summary>
        private float _nextBodyRefresh = 0f;
        /// <summary>
        /// Non-kinematic rigid bodies under the player rig, cached for a second at a time.
        /// _handBodies is the subset whose name contains "hand".
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Rigidbody> _playerBodies = new System.Collections.Generic.List<UnityEngine.Rigidbody>();
        private bool _strengthOn = true;
        private readonly System.Collections.Generic.List<UnityEngine.Rigidbody> _handBodies = new System.Collections.Generic.List<UnityEngine.Rigidbody>();
        /// <summary>
        /// Original mass of each body the hands are lightening. The mass comes back once the hands
        /// stop touching the body or the feature turns off.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, float> _gripOrig = new System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, float>();
        /// <summary>
        /// Last punch time per body, used for the 0.25 s cooldown in CanPunch.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, float> _punchTimes = new System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, float>();
        /// <summary>
        /// Scratch list. FixedStrength collects the bodies to restore here first and only then
        /// edits _gripOrig, which can't change while it is being enumerated.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Rigidbody> _gripTmp = new System.Collections.Generic.List<UnityEngine.Rigidbody>();
        private bool _loggedHands = false;
        /// <summary>
        /// Laser toggle and its two beam objects, created on first use and forgotten on scene load.
        /// </summary>
        private bool _laserOn = false;
        private UnityEngine.GameObject _laser = null;
        private UnityEngine.GameObject _laserL = null;
        /// <summary>
        /// Mode label toggle and its objects, built lazily by UpdateModeLabel and forgotten on
        /// scene load.
        /// </summary>
        private bool _labelOn = false;
        private UnityEngine.GameObject _labelRoot = null;
        private UnityEngine.TextMesh _labelMesh = null;
        private bool _loggedLabel = false;
        /// <summary>
        /// Take 2 checkpoint: the player's feet and the pose of every loose body near the camera at
        /// save time. Each Retake reuses it until the scene changes.
        /// </summary>
        private bool _hasTake = false;
        private UnityEngine.Vector3 _takePos = default;
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, System.ValueTuple<UnityEngine.Vector3, UnityEngine.Quaternion>> _takeSnap = new System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, System.ValueTuple<UnityEngine.Vector3, UnityEngine.Quaternion>>();
        /// <summary>
        /// Cue card length in seconds before the rating boost. _cardTimer is the real time left in
        /// the running card, and 0 means no card is running.
        /// </summary>
        private float _cardDuration = 8f;
        private float _cardTimer = 0f;
        /// <summary>
        /// Global gravity from just before the running card changed it; EndCard puts it back.
        /// </summary>
        private UnityEngine.Vector3 _cardPrevGravity = default;
        /// <summary>
        /// Count of OnFixedUpdate calls. While it stays 0, OnUpdate runs the fixed logic itself
        /// once five seconds have passed.
        /// </summary>
        private int _fixedTicks = 0;
        private bool _loggedNoFixed = false;
        /// <summary>
        /// Names of features or failure kinds already reported, so each error is logged once while
        /// the feature keeps being retried every frame.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _featureErrors = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Whether the player's head was inside each zone on the last frame. On the exit frame
        /// these flags let the slow-mo or silence be undone exactly once.
        /// </summary>
        private bool _slowInside = false;
        private bool _muteInside = false;
        /// <summary>
        /// Menu switches that decide whether the zones also affect the player, not just objects.
        /// </summary>
        private bool _slowAffectsMe = true;
        private bool _muteAffectsMe = true;
        /// <summary>
        /// Volume each source had before the mute zone silenced it, restored by RestoreSource. Only
        /// the first capture is kept.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.AudioSource, float> _zoneVolumes = new System.Collections.Generic.Dictionary<UnityEngine.AudioSource, float>();
        /// <summary>
        /// Sources that were already muted before the zone, so leaving it keeps them muted.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<UnityEngine.AudioSource> _zonePreMuted = new System.Collections.Generic.HashSet<UnityEngine.AudioSource>();
        /// <summary>
        /// Chooses where UpdateSpot places the light; any mode it doesn't name falls back to the
        /// main aim ray.
        /// </summary>
        private SpotMode _spotMode;
        private float _spotIntensity = 6f;
        private float _spotAngle = 40f;
        private float _spotHeight = 4.5f;
        /// <summary>
        /// When on, StartRewind also puts loose bodies back to the same snapshot the player returns
        /// to.
        /// </summary>
        private bool _rewindObjects = false;
        /// <summary>
        /// Aim source used for placed things such as zones, portals and the TV wall; LookPoint
        /// reads it.
        /// </summary>
        private AimSource _placeSource;
        /// <summary>
        /// Both-hands mode. The right hand becomes the main remote whatever Aim From says, and the
        /// left hand gets its own mode, fire button, telekinesis slot and laser.
        /// </summary>
        private bool _dualHands = false;
        private float _fireDelayL = 0f;
        private RemoteMode _leftMode = RemoteMode.Telekinesis;
        /// <summary>
        /// Seconds a purple-zapped object is held in its orb before being switched off. It is read
        /// live, so changing it also affects zaps already running.
        /// </summary>
        private float _zapHoldTime = 3f;
        /// <summary>
        /// Seconds one full spin takes; StartSpin never uses less than 0.2.
        /// </summary>
        private float _spinTime = 0.8f;
        /// <summary>
        /// TV wall placement: at the aim point when on, around the player's feet when off.
        /// </summary>
        private bool _wallAtAim = true;
        /// <summary>
        /// Flat-colour shader cached across calls, for materials ColorSwap can't tint through a
        /// colour property.
        /// </summary>
        private static UnityEngine.Shader _flatShader = null;
        /// <summary>
        /// Card 5 data, filled by SaveCustomCard; RunCard refuses card 5 until it has been set.
        /// </summary>
        private bool _hasCustomCard = false;
        private UnityEngine.Vector3 _customGravity = default;
        /// <summary>
        /// Shared material arrays each renderer had before its first ColorSwap, so that
        /// RestoreColors can put them back.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Renderer, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Material>> _origMats = new System.Collections.Generic.Dictionary<UnityEngine.Renderer, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Material>>();
        private float _customTime = 1f;
        private AimSource _aimSource = AimSource.RightHand;
        /// <summary>
        /// Local axis of the aim transform that counts as forward. AxisDir maps it, with forward as
        /// the default.
        /// </summary>
        private AimAxis _aimAxis;
        /// <summary>
        /// Degrees to tilt the hand aim up (positive) or down (negative) about the horizontal axis
        /// across it.
        /// </summary>
        private float _aimPitch = 0f;
        private bool _loggedAim = false;
        /// <summary>
        /// Auto ratings add 0.12 stars a second against the 0.05 a second fade in OnUpdate, for a
        /// net climb of 0.07 a second.
        /// </summary>
        private bool _autoRatings = false;
        /// <summary>
        /// Random events toggle; _eventTimer counts real seconds down to the next event.
        /// </summary>
        private bool _eventsOn = false;
        private float _eventTimer = 0f;
        private float _eventInterval = 60f;
        /// <summary>
        /// Slow zone state: active flag, centre, radius and marker. _slowRing holds the 24 ring
        /// segments drawn by RebuildRing.
        /// </summary>
        private bool _slowActive = false;
        private UnityEngine.Vector3 _slowCenter = default;
        private float _slowRadius = 6f;
        private UnityEngine.GameObject _slowMarker = null;
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> _slowRing = new System.Collections.Generic.List<UnityEngine.GameObject>();
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> _muteRing = new System.Collections.Generic.List<UnityEngine.GameObject>();
        private static readonly UnityEngine.Color SlowColor = new UnityEngine.Color(0.3f, 0.6f, 1f);
        private static readonly UnityEngine.Color MuteColor = new UnityEngine.Color(1f, 0.7f, 0.1f);
        /// <summary>
        /// Mute zone state, parallel to the slow zone; _muteScanTimer spaces the audio scans 0.1 s
        /// apart.
        /// </summary>
        private bool _muteActive = false;
        private UnityEngine.Vector3 _muteCenter = default;
        private float _muteRadius = 8f;
        private UnityEngine.GameObject _muteMarker = null;
        private float _muteScanTimer = 0f;
        /// <summary>
        /// Last counts logged for each zone. The value -1 forces a log on the first scan after
        /// placing.
        /// </summary>
        private int _lastSlowCount = -1;
        private int _lastMuteCount = -1;
        private bool _loggedMuteError = false;
        /// <summary>
        /// Sources the mute zone is silencing right now; each scan restores the ones it no longer
        /// finds inside.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<UnityEngine.AudioSource> _zoneMuted = new System.Collections.Generic.HashSet<UnityEngine.AudioSource>();
        /// <summary>
        /// TV wall: on flag, current rotation in degrees, and the centre that is fixed when the
        /// wall is turned on.
        /// </summary>
        private bool _wallOn = false;
        private float _wallAngle = 0f;
        private UnityEngine.Vector3 _wallCenter = default;
        private bool _wallCenterSet = false;
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> _tvWall = new System.Collections.Generic.List<UnityEngine.GameObject>();
        /// <summary>
        /// Portal pair. _portalFloorA and _portalFloorB are the floor points under each portal and
        /// serve as teleport destinations; _portalNext says which portal the next placement moves.
        /// </summary>
        private UnityEngine.GameObject _portalA = null;
        private UnityEngine.GameObject _portalB = null;
        private UnityEngine.Vector3 _portalFloorA = default;
        private UnityEngine.Vector3 _portalFloorB = default;
        private int _portalNext = 0;
        /// <summary>
        /// Real seconds before portals can teleport again. It blocks an immediate trip right after
        /// placing and a bounce straight back after arriving.
        /// </summary>
        private float _portalCooldown = 0f;
        private bool _spotOn = false;
        private UnityEngine.GameObject _spotObj = null;
        private UnityEngine.Light _spotLight = null;
        /// <summary>
        /// Props spawned from the menu, kept for Clear All Props.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> _props = new System.Collections.Generic.List<UnityEngine.GameObject>();
        private UnityEngine.AudioClip _groanClip = null;
        /// <summary>
        /// Rating in stars, from 0 to MaxStars. It fades by 0.05 a second in OnUpdate and feeds
        /// every Boost.
        /// </summary>
        private float _stars = 0f;
        private const float MaxStars = 5f;
        /// <summary>
        /// Menu multiplier on how much each star adds; 0 makes every Boost return 1.
        /// </summary>
        private float _scaleStrength = 1f;
        /// <summary>
        /// Ratings meter: on flag, root object, and one renderer per star that UpdateMeter
        /// recolours each frame.
        /// </summary>
        private bool _showMeter = false;
        private UnityEngine.GameObject _meterRoot = null;
        private readonly UnityEngine.Renderer[] _starRenderers = new UnityEngine.Renderer[5];
        /// <summary>
        /// Audio menu values. ApplyAudio writes them to the listener, and the mute zone relies on
        /// them to restore sound.
        /// </summary>
        private bool _muted = false;
        private float _volume = 1f;
        /// <summary>
        /// Menu time scale, the baseline every temporary change returns to.
        /// </summary>
        private float _timeScale = 1f;
        /// <summary>
        /// Fast forward time left in real seconds. While it is above zero, the time slider, cue
        /// cards and EndCard leave the time scale alone.
        /// </summary>
        private float _ffTimer = 0f;
        private const float FfScale = 2.5f;
        private const float FfDuration = 3f;
        /// <summary>
        /// Scene glitch time left. UpdateWarp randomises gravity while it is above zero and
        /// restores _normalGravity when it runs out.
        /// </summary>
        private float _warpTimer = 0f;
        /// <summary>
        /// World gravity to return to, read at start-up and again on each scene load.
        /// </summary>
        private UnityEngine.Vector3 _normalGravity = default;
        /// <summary>
        /// Gravity zone: active flag, centre, wanted downward gravity inside, radius and marker.
        /// </summary>
        private bool _zoneActive = false;
        private UnityEngine.Vector3 _zoneCenter = default;
        private float _zoneGravity = 0f;
        private float _zoneRadius = 5f;
        private UnityEngine.GameObject _zoneMarker = null;
        /// <summary>
        /// Bodies the current commercial break made kinematic, so that EndBreak releases exactly
        /// those.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<UnityEngine.Rigidbody> _breakBodies = new System.Collections.Generic.HashSet<UnityEngine.Rigidbody>();
        private float _breakTimer = 0f;
        private float _breakDuration = 5f;
        /// <summary>
        /// Break reach in metres before the rating boost. _burstRadius plays the same role for
        /// burst powers, through BurstRadiusNow.
        /// </summary>
        private float _breakRadius = 40f;
        private float _burstRadius = 15f;
        /// <summary>
        /// Multiplies every burst push. _burstDuration is the base length of floating and rewrite
        /// before DurationMult.
        /// </summary>
        private float _burstStrength = 1f;
        private float _burstDuration = 6f;
        /// <summary>
        /// Bodies whose gravity Cue the Floating turned off, and the real seconds left before it is
        /// turned back on.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<UnityEngine.Rigidbody> _cueBodies = new System.Collections.Generic.HashSet<UnityEngine.Rigidbody>();
        private float _cueTimer = 0f;
        /// <summary>
        /// Original scale of each body Script Rewrite touched, kept from the first touch so
        /// repeated rewrites don't compound, plus the countdown to restore.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, UnityEngine.Vector3> _rewriteScales = new System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, UnityEngine.Vector3>();
        private float _rewriteTimer = 0f;
        /// <summary>
        /// Bodies made kinematic by Freeze mode. Unfreeze and EndBreak check this set, so a break
        /// ending doesn't release a frozen body.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<UnityEngine.Rigidbody> _frozen = new System.Collections.Generic.HashSet<UnityEngine.Rigidbody>();
        /// <summary>
        /// Bodies floating through Float mode. EndCue skips them, so the end of a cue doesn't give
        /// their gravity back.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<UnityEngine.Rigidbody> _floating = new System.Collections.Generic.HashSet<UnityEngine.Rigidbody>();
        /// <summary>
        /// Duplicates and purple-zapped roots, kept so the menu can delete the copies or reactivate
        /// the zapped objects.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> _clones = new System.Collections.Generic.List<UnityEngine.GameObject>();
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> _zapped = new System.Collections.Generic.List<UnityEngine.GameObject>();
        /// <summary>
        /// Zap beams and their remaining lifetimes. The two lists are parallel and must stay
        /// index-aligned.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> _beams = new System.Collections.Generic.List<UnityEngine.GameObject>();
        private readonly System.Collections.Generic.List<float> _beamTimers = new System.Collections.Generic.List<float>();
        /// <summary>
        /// Running purple zaps and cut objects, each record holding what is needed to undo it.
        /// </summary>
        private readonly System.Collections.Generic.List<ZapRec> _zaps = new System.Collections.Generic.List<ZapRec>();
        private readonly System.Collections.Generic.List<CutRec> _cuts = new System.Collections.Generic.List<CutRec>();
        /// <summary>
        /// Mass each body had before its first Heavy or Light hit, used by ResetMasses.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, float> _origMass = new System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, float>();
        /// <summary>
        /// Bodies that FixedMagnets pulls toward the player on each physics step.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<UnityEngine.Rigidbody> _magnets = new System.Collections.Generic.HashSet<UnityEngine.Rigidbody>();
        /// <summary>
        /// Pinned bodies with their original drag and angular drag.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, System.ValueTuple<float, float>> _pinned = new System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, System.ValueTuple<float, float>>();
        /// <summary>
        /// Scratch list for magnets to drop, filled during enumeration and applied afterwards.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Rigidbody> _magnetTmp = new System.Collections.Generic.List<UnityEngine.Rigidbody>();
        private readonly System.Collections.Generic.List<SpinRec> _spins = new System.Collections.Generic.List<SpinRec>();
        /// <summary>
        /// Telekinesis slots: index 0 for the main remote, index 1 for the left hand when both
        /// hands are on.
        /// </summary>
        private readonly TkSlot[] _tk = new TkSlot[] { new TkSlot(), new TkSlot() };
        /// <summary>
        /// Whether this player's effects are sent to others; receiving doesn't depend on it.
        /// </summary>
        private bool _fusionSync = true;
        /// <summary>
        /// Effects other players sent, keyed by sender, so each sender has at most one wall, one
        /// portal pair and one spotlight here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, RemoteWall> _remoteWalls = new System.Collections.Generic.Dictionary<string, RemoteWall>();
        private readonly System.Collections.Generic.Dictionary<string, UnityEngine.GameObject[]> _remotePortals = new System.Collections.Generic.Dictionary<string, UnityEngine.GameObject[]>();
        private readonly System.Collections.Generic.Dictionary<string, RemoteSpot> _remoteSpots = new System.Collections.Generic.Dictionary<string, RemoteSpot>();
        /// <summary>
        /// Remote zap orbs, each removed when its own age runs out.
        /// </summary>
        private readonly System.Collections.Generic.List<TimedOrb> _remoteTimed = new System.Collections.Generic.List<TimedOrb>();
        /// <summary>
        /// A small float margin, so any rating of 4.99 stars or more counts as five.
        /// </summary>
        private bool Is5Star { get { return _stars >= MaxStars - 0.01f; } }
        // 'strength' can dial the rating boost down (0 = off)
        private float Boost(float perStar)
        {
            // Worked example: at 5 stars with strength 1, Boost(0.5) is 1 + 5 × 0.5 = 3.5 and
            // Boost(0.3) is 2.5. With no stars, or strength 0, it is exactly 1.
            return 1f + _stars * perStar * _scaleStrength;
        }
        /// <summary>
        /// PowerMult scales forces and speeds, while the properties below scale reach and duration;
        /// an 8 s card lasts 20 s at five stars.
        /// </summary>
        private float PowerMult { get { return Boost(0.5f); } }
        private float RangeNow { get { return _range * Boost(0.3f); } }
        private float DurationMult { get { return Boost(0.3f); } }
        private float BurstRadiusNow { get { return _burstRadius * Boost(0.3f); } }
        private float _recordTimer = 0f;
        private float _rewindTimer = 0f;
        private bool _rewinding = false;
        private int _rewindSteps = 0;
        /// <summary>
        /// One snapshot every 0.1 s, at most 100 kept, so the history covers the last 10 s.
        /// </summary>
        private const float RecordInterval = 0.1f;
        private const int MaxSnapshots = 100;
        /// <summary>
        /// Player foot positions and world body poses are recorded together, so index i in one list
        /// always belongs with index i in the other.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Vector3> _playerHistory = new System.Collections.Generic.List<UnityEngine.Vector3>();
        private readonly System.Collections.Generic.List<System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, System.ValueTuple<UnityEngine.Vector3, UnityEngine.Quaternion>>> _worldHistory = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, System.ValueTuple<UnityEngine.Vector3, UnityEngine.Quaternion>>>();
        private float _rewindSeconds = 5f;
        private float _rewindRadius = 15f;
        private int StepsToRewind { get { return UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(_rewindSeconds * 10f * Boost(0.3f)), 1, MaxSnapshots); } }
        private UnityEngine.GameObject _tv = null;
        private bool _tvOn = false;
        private float _tvFlicker = 0f;
        /// <summary>
        /// UserData/Puzzlevision folder that is checked for replacement sounds, or null if it
        /// couldn't be created.
        /// </summary>
        private string _sfxDir = null;
        private UnityEngine.AudioClip _cheerFile = null;
        private UnityEngine.AudioClip _groanFile = null;
        /// <summary>
        /// Each kind of custom file is looked for only once; after that the loaded clip or the
        /// generated fallback is reused.
        /// </summary>
        private bool _triedCheerFile = false;
        private bool _triedGroanFile = false;
        private bool _loggedSfxError = false;

        /// <summary>
        /// State of one purple zap in progress: the object's root, its orb, elapsed time, each body
        /// with its gravity flag at the same index, and the orb radius.
        /// </summary>
        private class ZapRec
        {
            public UnityEngine.GameObject Root;
            public UnityEngine.GameObject Orb;
            public float Timer;
            public readonly System.Collections.Generic.List<UnityEngine.Rigidbody> Bodies = new System.Collections.Generic.List<UnityEngine.Rigidbody>();
            public readonly System.Collections.Generic.List<bool> Gravity = new System.Collections.Generic.List<bool>();
            public float Radius = 0.8f;
        }

        /// <summary>
        /// What Cut changed on one body: its kinematic flag, and only the renderers and colliders
        /// that were enabled, so restoring leaves the others off.
        /// </summary>
        private class CutRec
        {
            public UnityEngine.Rigidbody Rb;
            public bool WasKinematic;
            public readonly System.Collections.Generic.List<UnityEngine.Renderer> Renderers = new System.Collections.Generic.List<UnityEngine.Renderer>();
            public readonly System.Collections.Generic.List<UnityEngine.Collider> Colliders = new System.Collections.Generic.List<UnityEngine.Collider>();
        }

        /// <summary>
        /// One spin in progress. The bodies turn about Center; Done is the degrees turned so far
        /// out of 360, spread over Duration seconds.
        /// </summary>
        private class SpinRec
        {
            public UnityEngine.GameObject Root;
            public UnityEngine.Vector3 Center;
            public float Done;
            public float Duration;
            public readonly System.Collections.Generic.List<UnityEngine.Rigidbody> Bodies = new System.Collections.Generic.List<UnityEngine.Rigidbody>();
        }

        /// <summary>
        /// One telekinesis hand: the held body, the distance along the aim ray it is kept at, and
        /// whether the current press made the grab.
        /// </summary>
        private class TkSlot
        {
            public UnityEngine.Rigidbody Target;
            public float Dist;
            public bool HeldByInput;
        }

        /// <summary>
        /// A TV wall another player turned on, animated here around its centre.
        /// </summary>
        private class RemoteWall
        {
            public UnityEngine.Vector3 Center;
            public float Angle;
            public readonly System.Collections.Generic.List<UnityEngine.GameObject> Tvs = new System.Collections.Generic.List<UnityEngine.GameObject>();
        }

        /// <summary>
        /// Another player's spotlight; LastSeen lets it expire once updates stop arriving.
        /// </summary>
        private class RemoteSpot
        {
            public UnityEngine.GameObject Obj;
            public UnityEngine.Light Light;
            public float LastSeen;
        }

        /// <summary>
        /// Another player's zap orb, which shrinks over Duration and is then destroyed.
        /// </summary>
        private class TimedOrb
        {
            public UnityEngine.GameObject Obj;
            public float Age;
            public float Duration;
            public float Radius;
        }

        public override void OnInitializeMelon()
        {
            // Gravity is captured before anything can change it, so the glitch and Reset Reality
            // have a baseline even before the first scene load re-reads it.
            _normalGravity = UnityEngine.Physics.gravity;
            // FireButton, ModeButton and one "Button_"+action entry per ExtraActions name are
            // stored as binding strings; empty means unbound.
            var cat = MelonLoader.MelonPreferences.CreateCategory("Puzzlevision");
            _fireEntry = cat.CreateEntry<string>("FireButton", "");
            _modeEntry = cat.CreateEntry<string>("ModeButton", "");
            // A null saved value becomes empty, so the Length checks in HandleInput never meet
            // null.
            _fireBind = _fireEntry.Value ?? "";
            _modeBind = _modeEntry.Value ?? "";
            foreach (string act in ExtraActions)
            {
                var e = cat.CreateEntry<string>("Button_" + act, "");
                _extraEntries[act] = e;
                _extraBinds[act] = e.Value ?? "";
            }
            try
            {
                // Sound folder under the game's working directory. If this fails, _sfxDir stays
                // null and TryLoadSfxFile skips files entirely.
                _sfxDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "UserData", "Puzzlevision");
                System.IO.Directory.CreateDirectory(_sfxDir);
                LoggerInstance.Msg("Custom sounds folder: " + _sfxDir + "  (laugh.wav, groan.wav)");
            }
            catch (System.Exception e) { LoggerInstance.Warning("Couldn't create sounds folder: " + e.Message); }
            // Fusion is probed before the menu is built; the menu only reports its status.
            TryLoadFusion();
            BuildMenu();
            LoggerInstance.Msg("Puzzlevision loaded. It's showtime!");
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // Snapshots and tracked bodies all belong to the old scene, so they are dropped rather
            // than restored.
            _playerHistory.Clear();
            _worldHistory.Clear();
            _frozen.Clear();
            _floating.Clear();
            _clones.Clear();
            // While the flags still say the player was inside, the time scale and listener volume
            // are put back; only then are the flags cleared.
            if (_slowInside) ApplyTimeScale(DesiredTimeScale());
            if (_muteInside) ApplyAudio();
            _slowInside = false; _muteInside = false;
            _zoneVolumes.Clear();
            _zonePreMuted.Clear();
            // Records and effect objects from the old scene are forgotten here; lazily built ones
            // such as the laser, label and meter are made again on next use.
            _zaps.Clear(); _spins.Clear(); _origMats.Clear(); _laserL = null;
            _remoteWalls.Clear(); _remotePortals.Clear(); _remoteSpots.Clear(); _remoteTimed.Clear();
            _zapped.Clear(); _beams.Clear(); _beamTimers.Clear();
            _cuts.Clear(); _origMass.Clear();
            _magnets.Clear(); _pinned.Clear();
            _hasTake = false;
            _takeSnap.Clear();
            // EndCard runs before the gravity re-read below, so the card's saved gravity and the
            // menu time scale come back first.
            EndCard();
            _laser = null; _labelRoot = null; _labelMesh = null;
            _playerBodies.Clear(); _handBodies.Clear(); _gripOrig.Clear(); _punchTimes.Clear();
            // Drops both telekinesis targets and clears their held flags.
            TkReleaseAll();
            _slowActive = false; _slowMarker = null;
            _slowRing.Clear(); _muteRing.Clear();
            _wallCenterSet = false;
            _muteActive = false; _muteMarker = null;
            _zoneMuted.Clear();
            _tvWall.Clear(); _wallOn = false;
            _portalA = null; _portalB = null; _spotObj = null; _spotLight = null;
            _props.Clear();
            _nextBodyRefresh = 0f; _boostTimer = 0f;
            _breakBodies.Clear(); _breakTimer = 0f;
            _cueBodies.Clear(); _cueTimer = 0f;
            _rewriteScales.Clear(); _rewriteTimer = 0f;
            // A fast forward cut short by the scene change gets the menu time scale back directly.
            if (_ffTimer > 0f) ApplyTimeScale(_timeScale);
            _ffTimer = 0f;
            _tv = null; _tvOn = false;
            _zoneMarker = null; _zoneActive = false;
            _meterRoot = null;
            _rewinding = false;
            if (_warpTimer > 0f) UnityEngine.Physics.gravity = _normalGravity;
            _warpTimer = 0f;
            // Gravity is re-read for the new scene, after the card and the glitch above have put
            // theirs back, so Reset Reality and the glitch restore this scene's value.
            _normalGravity = UnityEngine.Physics.gravity;
        }

        /// <summary>
        /// Builds the BoneLib pages. Each callback either stores a value in a field that per-frame
        /// code reads or calls a power method directly, so nothing here acts until the player uses
        /// the menu.
        /// </summary>
        private void BuildMenu()
        {
            var root = BoneLib.BoneMenu.Page.Root.CreatePage("Puzzlevision", UnityEngine.Color.magenta);
            var remotePage = root.CreatePage("Remote", UnityEngine.Color.cyan);
            // Most widgets are seeded from the current field values, so the menu starts in step
            // with the field initialisers.
            remotePage.CreateEnum("Remote Mode", UnityEngine.Color.white, _mode, (v) => { _mode = (RemoteMode)v; });
            // Float widgets take a step size, start value, minimum and maximum, in that order,
            // before the callback.
            remotePage.CreateFloat("Range", UnityEngine.Color.white, 5f, _range, 5f, 100f, (v) => { _range = v; });
            remotePage.CreateFunction("Max Out Ratings (5 stars)", UnityEngine.Color.yellow,
                () => { AddRating(MaxStars); });
            remotePage.CreateFloat("Rating Power Scaling (0 = off)", UnityEngine.Color.yellow, 0.25f, _scaleStrength, 0f, 2f,
                (v) => { _scaleStrength = v; });
            remotePage.CreateEnum("Aim From", UnityEngine.Color.cyan, _aimSource,
                (v) => { _aimSource = (AimSource)v; });
            remotePage.CreateEnum("Aim Axis (change if the line points wrong)", UnityEngine.Color.cyan, _aimAxis,
                (v) => { _aimAxis = (AimAxis)v; });
            remotePage.CreateFloat("Aim Pitch Tweak (deg)", UnityEngine.Color.cyan, 5f, _aimPitch, -90f, 90f,
                (v) => { _aimPitch = v; });
            remotePage.CreateFunction("Drop Telekinesis Targets", UnityEngine.Color.green,
                () => TkReleaseAll());
            remotePage.CreateFloat("Purple Zap: Seconds Until They Perish", UnityEngine.Color.magenta, 0.5f, _zapHoldTime, 0.5f, 15f,
                (v) => { _zapHoldTime = v; });
            remotePage.CreateFloat("Spin: Seconds Per Full Turn", UnityEngine.Color.cyan, 0.1f, _spinTime, 0.2f, 3f,
                (v) => { _spinTime = v; });
            remotePage.CreateFunction("TEST: Fire Remote in 3s", UnityEngine.Color.green,
                () => { _fireDelay = 3f; });
            // When both hands are turned off, UpdateTelekinesisInput drops the left slot's grab on
            // the next frame.
            remotePage.CreateBool("USE BOTH HANDS (right = main remote, left = second remote)", UnityEngine.Color.cyan, _dualHands,
                (v) => { _dualHands = v; });
            remotePage.CreateEnum("Left Hand Mode (both hands on)", UnityEngine.Color.cyan, _leftMode,
                (v) => { _leftMode = (RemoteMode)v; });
            remotePage.CreateFunction("TEST: Fire Left Remote in 3s", UnityEngine.Color.green,
                () => { _fireDelayL = 3f; });
            remotePage.CreateFunction("Delete Duplicates", UnityEngine.Color.red, DeleteClones);
            remotePage.CreateFunction("Restore Zapped Objects", UnityEngine.Color.green, RestoreZapped);
            remotePage.CreateFunction("Restore Colors (Color Swap)", UnityEngine.Color.green, RestoreColors);
            remotePage.CreateFunction("LEARN: Fire Button (then press it)", UnityEngine.Color.green,
                () => StartLearn("fire"));
            remotePage.CreateFunction("LEARN: Mode Button (then press it)", UnityEngine.Color.green,
                () => StartLearn("mode"));
            remotePage.CreateFunction("LEARN: Telekinesis Hold Button (right hand)", UnityEngine.Color.green,
                () => StartLearn("tk"));
            remotePage.CreateFunction("LEARN LEFT HAND: Fire Button (then press it)", UnityEngine.Color.cyan,
                () => StartLearn("fireL"));
            remotePage.CreateFunction("LEARN LEFT HAND: Mode Button (then press it)", UnityEngine.Color.cyan,
                () => StartLearn("modeL"));
            remotePage.CreateFunction("LEARN LEFT HAND: Telekinesis Hold Button", UnityEngine.Color.cyan,
                () => StartLearn("tkL"));
            remotePage.CreateFunction("Show Learned Buttons (see console)", UnityEngine.Color.white,
                LogLearnedButtons);
            remotePage.CreateFunction("Clear Learned Buttons", UnityEngine.Color.red,
                ClearBinds);
            remotePage.CreateFunction("Restore Cut Objects", UnityEngine.Color.green, RestoreCuts);
            remotePage.CreateFunction("Reset Masses (Heavy/Light)", UnityEngine.Color.green, ResetMasses);
            remotePage.CreateFunction("Release Magnets + Pins", UnityEngine.Color.green, ReleaseMagnetsAndPins);

            var breakPage = root.CreatePage("Commercial Break", UnityEngine.Color.yellow);
            breakPage.CreateFunction("Start Commercial Break", UnityEngine.Color.yellow, StartBreak);
            breakPage.CreateFunction("End Break Early", UnityEngine.Color.green, EndBreak);
            breakPage.CreateFloat("Duration (s)", UnityEngine.Color.white, 1f, _breakDuration, 1f, 30f, (v) => { _breakDuration = v; });
            breakPage.CreateFloat("Radius (m)", UnityEngine.Color.white, 5f, _breakRadius, 5f, 150f, (v) => { _breakRadius = v; });

            var fxPage = root.CreatePage("Burst Powers", UnityEngine.Color.red);
            fxPage.CreateFunction("Plot Twist", UnityEngine.Color.white, PlotTwist);
            fxPage.CreateFunction("Shockwave", UnityEngine.Color.red, Shockwave);
            fxPage.CreateFunction("Vacuum", UnityEngine.Color.cyan, Vacuum);
            fxPage.CreateFunction("Cue the Floating", UnityEngine.Color.blue, CueFloating);
            fxPage.CreateFunction("Script Rewrite", UnityEngine.Color.magenta, ScriptRewrite);
            fxPage.CreateFunction("Undo Floating + Rewrite Now", UnityEngine.Color.green,
                () => { EndCue(); EndScriptRewrite(); });
            fxPage.CreateFloat("Radius (m)", UnityEngine.Color.white, 5f, _burstRadius, 5f, 100f, (v) => { _burstRadius = v; });
            fxPage.CreateFloat("Strength", UnityEngine.Color.white, 0.25f, _burstStrength, 0.25f, 3f, (v) => { _burstStrength = v; });
            fxPage.CreateFloat("Float/Rewrite Duration (s)", UnityEngine.Color.white, 1f, _burstDuration, 1f, 30f, (v) => { _burstDuration = v; });

            var zonesPage = root.CreatePage("Slow + Mute Zones", UnityEngine.Color.cyan);
            zonesPage.CreateFunction("Place Slow Zone Where I'm Looking", UnityEngine.Color.cyan, PlaceSlowZone);
            zonesPage.CreateFunction("Remove Slow Zone", UnityEngine.Color.red, RemoveSlowZone);
            zonesPage.CreateFloat("Slow Zone Radius (m)", UnityEngine.Color.white, 1f, _slowRadius, 1f, 30f, (v) => {
                _slowRadius = v;
                // The ring is rebuilt at once so its size matches the new radius, but only while a
                // slow zone exists.
                if (_slowActive) RebuildRing(_slowRing, _slowCenter, _slowRadius, SlowColor, "PuzzleSlowRing");
            });
            zonesPage.CreateFunction("Place Mute Zone Where I'm Looking", UnityEngine.Color.yellow, PlaceMuteZone);
            zonesPage.CreateFunction("Remove Mute Zone", UnityEngine.Color.red, RemoveMuteZone);
            zonesPage.CreateBool("Slow Zone: slow-mo while I'm inside", UnityEngine.Color.cyan, _slowAffectsMe, (v) => { _slowAffectsMe = v; });
            zonesPage.CreateBool("Mute Zone: silence for me while I'm inside", UnityEngine.Color.yellow, _muteAffectsMe, (v) => { _muteAffectsMe = v; });
            zonesPage.CreateFloat("Mute Zone Radius (m)", UnityEngine.Color.white, 1f, _muteRadius, 1f, 40f, (v) => {
                _muteRadius = v;
                if (_muteActive) RebuildRing(_muteRing, _muteCenter, _muteRadius, MuteColor, "PuzzleMuteRing");
            });
            var prodPage = root.CreatePage("Production", UnityEngine.Color.white);
            prodPage.CreateFunction("Toggle Wall of TVs", UnityEngine.Color.magenta, ToggleTvWall);
            prodPage.CreateBool("Wall of TVs: place where I aim (off = around me)", UnityEngine.Color.magenta, _wallAtAim, (v) => { _wallAtAim = v; });
            prodPage.CreateFunction("Place Portal TV (A, then B, then A...)", UnityEngine.Color.cyan, PlacePortal);
            prodPage.CreateFunction("Remove Portal TVs", UnityEngine.Color.red, RemovePortals);
            prodPage.CreateEnum("Place With: Head / Left Hand / Right Hand", UnityEngine.Color.cyan, _placeSource,
                (v) => { _placeSource = (AimSource)v; });
            prodPage.CreateBool("Spotlight", UnityEngine.Color.yellow, false, (v) => { _spotOn = v; });
            prodPage.CreateEnum("Spotlight Mode", UnityEngine.Color.yellow, _spotMode,
                (v) => { _spotMode = (SpotMode)v; });
            prodPage.CreateFloat("Spotlight Brightness", UnityEngine.Color.white, 1f, _spotIntensity, 1f, 20f, (v) => { _spotIntensity = v; });
            prodPage.CreateFloat("Spotlight Width (deg)", UnityEngine.Color.white, 5f, _spotAngle, 10f, 120f, (v) => { _spotAngle = v; });
            prodPage.CreateFloat("Musical Spotlight Height (m)", UnityEngine.Color.white, 0.5f, _spotHeight, 2f, 12f, (v) => { _spotHeight = v; });
            prodPage.CreateBool("Auto-Ratings (slowly climb)", UnityEngine.Color.yellow, false, (v) => { _autoRatings = v; });
            // Toggling events restarts the countdown at the full interval, so the first event
            // never fires at once.
            prodPage.CreateBool("Showrunner Events (random)", UnityEngine.Color.red, false, (v) => { _eventsOn = v; _eventTimer = _eventInterval; });
            prodPage.CreateFloat("Event Interval (s)", UnityEngine.Color.white, 10f, _eventInterval, 15f, 180f, (v) => { _eventInterval = v; });

            var propsPage = root.CreatePage("Props Department", UnityEngine.Color.green);
            // Each prop gets a scale, a mass and a colour; SpawnProp places it in front of the
            // camera.
            propsPage.CreateFunction("Spawn Crate", UnityEngine.Color.white,
                () => SpawnProp(UnityEngine.PrimitiveType.Cube, new UnityEngine.Vector3(0.5f, 0.5f, 0.5f), 5f, new UnityEngine.Color(0.6f, 0.4f, 0.2f)));
            propsPage.CreateFunction("Spawn Big Crate", UnityEngine.Color.white,
                () => SpawnProp(UnityEngine.PrimitiveType.Cube, new UnityEngine.Vector3(1f, 1f, 1f), 25f, new UnityEngine.Color(0.5f, 0.35f, 0.2f)));
            propsPage.CreateFunction("Spawn Ball", UnityEngine.Color.white,
                () => SpawnProp(UnityEngine.PrimitiveType.Sphere, new UnityEngine.Vector3(0.4f, 0.4f, 0.4f), 2f, UnityEngine.Color.red));
            propsPage.CreateFunction("Spawn Plank", UnityEngine.Color.white,
                () => SpawnProp(UnityEngine.PrimitiveType.Cube, new UnityEngine.Vector3(0.15f, 0.15f, 1.5f), 4f, new UnityEngine.Color(0.7f, 0.55f, 0.3f)));
            propsPage.CreateFunction("Spawn Barrel", UnityEngine.Color.white,
                () => SpawnProp(UnityEngine.PrimitiveType.Cylinder, new UnityEngine.Vector3(0.5f, 0.5f, 0.5f), 8f, UnityEngine.Color.blue));
            propsPage.CreateFunction("Clear All Props", UnityEngine.Color.red, ClearProps);

            var fusionPage = root.CreatePage("Fusion (Multiplayer)", UnityEngine.Color.green);
            fusionPage.CreateBool("Show My Effects To Other Players", UnityEngine.Color.green, _fusionSync,
                (v) => { _fusionSync = v; });
            fusionPage.CreateFunction("Fusion Status (see console)", UnityEngine.Color.white,
                LogFusionStatus);

            var showPage = root.CreatePage("Show Business", UnityEngine.Color.yellow);
            showPage.CreateFunction("Take 2: Save Checkpoint", UnityEngine.Color.white, SaveTake);
            showPage.CreateFunction("Take 2: Retake (jump back)", UnityEngine.Color.yellow, Retake);
            showPage.CreateFunction("Start Intermission (until ended)", UnityEngine.Color.cyan, StartIntermission);
            showPage.CreateFunction("End Intermission", UnityEngine.Color.green, EndBreak);

            var cardsPage = root.CreatePage("Cue Cards", UnityEngine.Color.magenta);
            cardsPage.CreateFunction("1: Dream Sequence", UnityEngine.Color.cyan, () => RunCard(1));
            cardsPage.CreateFunction("2: Action Scene", UnityEngine.Color.red, () => RunCard(2));
            cardsPage.CreateFunction("3: Zero-G Slow-Mo", UnityEngine.Color.blue, () => RunCard(3));
            cardsPage.CreateFunction("4: Chaos Episode", UnityEngine.Color.yellow, () => RunCard(4));
            cardsPage.CreateFunction("Save Current Gravity + Time As Card 5", UnityEngine.Color.white,
                SaveCustomCard);
            cardsPage.CreateFunction("5: Custom Scene", UnityEngine.Color.green, () => RunCard(5));
            cardsPage.CreateFunction("End Scene Now", UnityEngine.Color.green, EndCard);
            cardsPage.CreateFloat("Scene Duration (s)", UnityEngine.Color.white, 1f, _cardDuration, 2f, 30f, (v) => { _cardDuration = v; });

            var buttonsPage = root.CreatePage("Quick Buttons", UnityEngine.Color.green);
            buttonsPage.CreateFunction("LEARN: Fast Forward", UnityEngine.Color.green, () => StartLearn("ff"));
            buttonsPage.CreateFunction("LEARN: Rewind", UnityEngine.Color.green, () => StartLearn("rewind"));
            buttonsPage.CreateFunction("LEARN: Commercial Break", UnityEngine.Color.green, () => StartLearn("break"));
            buttonsPage.CreateFunction("LEARN: Super Jump", UnityEngine.Color.green, () => StartLearn("jump"));
            buttonsPage.CreateFunction("LEARN: Take 2 Save", UnityEngine.Color.green, () => StartLearn("take"));
            buttonsPage.CreateFunction("LEARN: Take 2 Retake", UnityEngine.Color.green, () => StartLearn("retake"));
            buttonsPage.CreateFunction("LEARN: Reset Reality", UnityEngine.Color.green, () => StartLearn("reset"));
            buttonsPage.CreateFunction("LEARN: Telekinesis (hold = hold, release = drop)", UnityEngine.Color.green, () => StartLearn("tk"));
            buttonsPage.CreateFunction("LEARN: Left Hand Fire (both hands on)", UnityEngine.Color.cyan, () => StartLearn("fireL"));
            buttonsPage.CreateFunction("LEARN: Left Hand Mode Switch", UnityEngine.Color.cyan, () => StartLearn("modeL"));
            buttonsPage.CreateFunction("LEARN: Left Hand Telekinesis (hold)", UnityEngine.Color.cyan, () => StartLearn("tkL"));
            buttonsPage.CreateFunction("Clear ALL Learned Buttons", UnityEngine.Color.red, ClearBinds);

            var pageTime = root.CreatePage("Time", UnityEngine.Color.blue);
            // The slider always records the baseline, but applies it now only if fast forward
            // isn't running; UpdateFastForward applies it when fast forward ends.
            pageTime.CreateFloat("Time Scale", UnityEngine.Color.white, 0.05f, 1f, 0.05f, 1.5f, (v) => {
                _timeScale = v;
                if (_ffTimer <= 0f) ApplyTimeScale(v);
            });
            pageTime.CreateFunction("Fast Forward (3s)", UnityEngine.Color.cyan, StartFastForward);
            pageTime.CreateFunction("Rewind: Back To Where I Was", UnityEngine.Color.yellow, StartRewind);
            pageTime.CreateFloat("Rewind Length (s)", UnityEngine.Color.white, 1f, _rewindSeconds, 1f, 10f, (v) => { _rewindSeconds = v; });
            pageTime.CreateFloat("Rewind Radius (m)", UnityEngine.Color.white, 5f, _rewindRadius, 5f, 100f, (v) => { _rewindRadius = v; });
            pageTime.CreateBool("Rewind Also Resets Nearby Objects", UnityEngine.Color.white, _rewindObjects,
                (v) => { _rewindObjects = v; });

            var audio = root.CreatePage("Audio Control", UnityEngine.Color.green);
            audio.CreateBool("Mute Everything", UnityEngine.Color.white, false, (v) => { _muted = v; ApplyAudio(); });
            audio.CreateFloat("Volume", UnityEngine.Color.white, 0.1f, 1f, 0f, 1f, (v) => { _volume = v; ApplyAudio(); });

            var warp = root.CreatePage("Reality Warp", UnityEngine.Color.red);
            // Sets global gravity straight down at the slider's magnitude, so negative values pull
            // upward. _normalGravity is left untouched, so the glitch and Reset Reality still
            // return to the scene's value.
            warp.CreateFloat("Gravity", UnityEngine.Color.white, 1f, 9.81f, -20f, 30f, (v) => UnityEngine.Physics.gravity = new UnityEngine.Vector3(0f, -v, 0f));
            warp.CreateFunction("Scene Glitch (5s)", UnityEngine.Color.white, () => _warpTimer = 5f);
            warp.CreateFunction("Reset Reality", UnityEngine.Color.green, ResetReality);

            var zone = root.CreatePage("Gravity Zone", UnityEngine.Color.magenta);
            zone.CreateFunction("Place Zone Where I'm Looking", UnityEngine.Color.white, PlaceZone);
            zone.CreateFunction("Remove Zone", UnityEngine.Color.red, RemoveZone);
            zone.CreateFloat("Zone Gravity (0 = zero-g)", UnityEngine.Color.white, 1f, _zoneGravity, -20f, 30f, (v) => { _zoneGravity = v; });
            zone.CreateFloat("Zone Radius (m)", UnityEngine.Color.white, 1f, _zoneRadius, 1f, 30f, (v) => { _zoneRadius = v; });

            var tv = root.CreatePage("Television", UnityEngine.Color.white);
            tv.CreateFunction("Toggle Puzzlevision TV", UnityEngine.Color.white, ToggleTv);
            tv.CreateFunction("Teleport To TV", UnityEngine.Color.white, TeleportToTv);

            var player = root.CreatePage("Player", UnityEngine.Color.cyan);
            // Meter visibility; the meter itself is built on its first visible frame.
            player.CreateBool("Show Ratings Meter", UnityEngine.Color.yellow, false, (v) => SetMeter(v));
            player.CreateBool("Laser Pointer", UnityEngine.Color.green, false, (v) => { _laserOn = v; });
            player.CreateBool("Show Mode Label", UnityEngine.Color.white, false, (v) => { _labelOn = v; });
            // Turning strength off also gives back any masses the hands were lightening.
            player.CreateBool("Rating Strength (punch + grip)", UnityEngine.Color.red, true, (v) => { _strengthOn = v; if (!v) RestoreGrip(); });
            player.CreateBool("Applause Sound Effect", UnityEngine.Color.yellow, false, (v) => { _sfxOn = v; });
            player.CreateFunction("TEST: Play Cheer Sound", UnityEngine.Color.yellow,
                () => PlaySfx(true, true));
            player.CreateFunction("TEST: Play Groan Sound", UnityEngine.Color.yellow,
                () => PlaySfx(false, true));
            player.CreateFloat("Your Gravity (1 = normal, 0 = float)", UnityEngine.Color.white, 0.1f, _playerGravMult, 0f, 1f, (v) => { _playerGravMult = v; });
            player.CreateFunction("Super Jump Now", UnityEngine.Color.cyan, SuperJump);
            player.CreateFloat("Jump Boost", UnityEngine.Color.white, 1f, _jumpBoost, 2f, 25f, (v) => { _jumpBoost = v; });
            // Ten real seconds of boost, counted down by UpdatePlayerPowers, and it counts as a
            // use for the rating.
            player.CreateFunction("Speed Boost (10s)", UnityEngine.Color.cyan, () => { _boostTimer = 10f; UsePower("SpeedBoost"); });
            player.CreateFloat("Speed Boost Strength", UnityEngine.Color.white, 0.25f, _boostMult, 1f, 4f, (v) => { _boostMult = v; });
        }

        public override void OnUpdate()
        {
            // Unscaled time, so countdowns, fades and animations run in real seconds whatever
            // slow-mo, fast forward or a card has done to the time scale.
            float dt = UnityEngine.Time.unscaledDeltaTime;
            // ratings slowly fade unless we keep earning them
            if (_stars > 0f) _stars = UnityEngine.Mathf.Max(0f, _stars - 0.05f * dt);
            try
            {
                // Delayed test shots. The first uses the main remote; the second always uses the
                // left hand with its own mode, even with both hands off.
                if (_fireDelay > 0f)
                {
                    _fireDelay -= dt;
                    if (_fireDelay <= 0f) FireRemote();
                }
                if (_fireDelayL > 0f)
                {
                    _fireDelayL -= dt;
                    if (_fireDelayL <= 0f) FireRemoteFrom(AimSource.LeftHand, _leftMode);
                }
            }
            catch (System.Exception ex) { LogFeatureError("FireRemote", ex); }

            // Input runs before the feature updates, so a press acts on this frame's state. Each
            // update sits in its own try, so a failure is logged once and only that feature is
            // skipped.
            try { HandleInput(); } catch (System.Exception ex) { LogFeatureError("HandleInput", ex); }

            try { RecordHistory(dt); } catch (System.Exception ex) { LogFeatureError("RecordHistory", ex); }
            try { UpdateRewind(dt); } catch (System.Exception ex) { LogFeatureError("UpdateRewind", ex); }
            try { UpdateWarp(dt); } catch (System.Exception ex) { LogFeatureError("UpdateWarp", ex); }
            try { UpdateTv(dt); } catch (System.Exception ex) { LogFeatureError("UpdateTv", ex); }
            try { UpdateBreak(dt); } catch (System.Exception ex) { LogFeatureError("UpdateBreak", ex); }
            try { UpdateBursts(dt); } catch (System.Exception ex) { LogFeatureError("UpdateBursts", ex); }
            try { UpdateBeams(dt); } catch (System.Exception ex) { LogFeatureError("UpdateBeams", ex); }
            try { UpdateZaps(dt); } catch (System.Exception ex) { LogFeatureError("UpdateZaps", ex); }
            try { UpdateSpins(dt); } catch (System.Exception ex) { LogFeatureError("UpdateSpins", ex); }
            // Grabs are started and stopped here each frame; FixedTelekinesis then moves the held
            // bodies on the physics step.
            try { UpdateTelekinesisInput(); } catch (System.Exception ex) { LogFeatureError("UpdateTelekinesisInput", ex); }
            try { UpdateCards(dt); } catch (System.Exception ex) { LogFeatureError("UpdateCards", ex); }
            try { UpdatePlayerPowers(dt); } catch (System.Exception ex) { LogFeatureError("UpdatePlayerPowers", ex); }
            try { UpdateLaser(); } catch (System.Exception ex) { LogFeatureError("UpdateLaser", ex); }
            try { UpdateModeLabel(); } catch (System.Exception ex) { LogFeatureError("UpdateModeLabel", ex); }
            try { UpdateMeter(); } catch (System.Exception ex) { LogFeatureError("UpdateMeter", ex); }
            // Remote effects are applied after the local ones, at most 50 per frame.
            try { ProcessFxQueue(); } catch (System.Exception ex) { LogFeatureError("ProcessFxQueue", ex); }
            try { UpdateRemoteFx(dt); } catch (System.Exception ex) { LogFeatureError("UpdateRemoteFx", ex); }
            try { UpdateAutoRatings(dt); } catch (System.Exception ex) { LogFeatureError("UpdateAutoRatings", ex); }
            try { UpdateEvents(dt); } catch (System.Exception ex) { LogFeatureError("UpdateEvents", ex); }
            try { UpdateTvWall(dt); } catch (System.Exception ex) { LogFeatureError("UpdateTvWall", ex); }
            try { UpdatePortals(dt); } catch (System.Exception ex) { LogFeatureError("UpdatePortals", ex); }
            try { UpdateSpot(); } catch (System.Exception ex) { LogFeatureError("UpdateSpot", ex); }
            try { UpdateMuteZone(dt); } catch (System.Exception ex) { LogFeatureError("UpdateMuteZone", ex); }
            // Zone player effects run after the cards, so the slow-mo halving is applied over
            // whatever time scale the cards left this frame.
            try { UpdateZonePlayerEffects(); } catch (System.Exception ex) { LogFeatureError("UpdateZonePlayerEffects", ex); }
            try { UpdateFastForward(dt); } catch (System.Exception ex) { LogFeatureError("UpdateFastForward", ex); }

            // If OnFixedUpdate never fires, run the physics-style powers from here instead,
            // otherwise they would sit idle.
            if (_fixedTicks == 0 && UnityEngine.Time.unscaledTime > 5f)
            {
                if (!_loggedNoFixed)
                {
                    _loggedNoFixed = true;
                    LoggerInstance.Warning("OnFixedUpdate isn't being called, so physics-style powers will run every frame instead.");
                }
                // The five-second grace period gives the fixed loop time to start; once any fixed
                // tick arrives, _fixedTicks stays above zero and this fallback stops for good.
                RunFixedLogic();
            }
        }

        // One broken feature must never take the others down with it.
        private void LogFeatureError(string name, System.Exception e)
        {
            // HashSet.Add returns false for a name it already holds, so only a feature's first
            // failure is printed and later ones are silent.
            if (_featureErrors.Add(name))
                LoggerInstance.Error($"Error in {name} (other features keep running): {e}");
        }

        public override void OnFixedUpdate()
        {
            // Any tick at all switches off the OnUpdate fallback.
            _fixedTicks++;
            RunFixedLogic();
        }

        // Physics-style power work, run on the fixed physics timestep (or from
        // OnUpdate as a fallback when that timestep never fires).
        private void RunFixedLogic()
        {
            // Telekinesis runs after the slow zone, so a held body's velocity is set after the
            // zone has damped it on the same step.
            try { FixedPlayerPowers(); } catch (System.Exception ex) { LogFeatureError("FixedPlayerPowers", ex); }
            try { FixedStrength(); } catch (System.Exception ex) { LogFeatureError("FixedStrength", ex); }
            try { FixedMagnets(); } catch (System.Exception ex) { LogFeatureError("FixedMagnets", ex); }
            try { FixedSlowZone(); } catch (System.Exception ex) { LogFeatureError("FixedSlowZone", ex); }
            try { FixedTelekinesis(); } catch (System.Exception ex) { LogFeatureError("FixedTelekinesis", ex); }
            try { FixedZone(); } catch (System.Exception ex) { LogFeatureError("FixedZone", ex); }
        }

        // These handlers must never abort the rest of OnUpdate. So: catch at the top, and log
        // a missing controller once instead of every frame.
        private void HandleInput()
        {
            try
            {
                // Controllers are handled as object so the same reflection helpers serve both, and
                // a missing controller is simply null.
                object left = BoneLib.Player.LeftController;
                object right = BoneLib.Player.RightController;
                if (left == null && right == null)
                {
                    if (!_loggedNoController)
                    {
                        LoggerInstance.Warning("No controllers found yet");
                        _loggedNoController = true;
                    }
                    return;
                }
                // The list of readable button methods is logged once, on the first frame a
                // controller exists, to help when choosing bindings.
                if (!_loggedButtons) LogButtonMethods(left, right);

                // While learning, no action fires at all, so the button being learned doesn't also
                // trigger what it was bound to before.
                if (_learnTimer > 0f)
                {
                    RunLearn(left, right);
                    return;
                }

                // Learned quick buttons.
                foreach (var kv in _extraBinds)
                {
                    // Unbound actions are skipped. "tk" and "tkL" reach RunExtra with no matching
                    // case; UpdateTkSlot reads them instead.
                    if (kv.Value.Length == 0) continue;
                    if (BindingPressed(kv.Value, left, right)) RunExtra(kv.Key);
                }

                // With both hands on and no learned left fire button, the left primary button fires the left remote.
                if (_dualHands && string.IsNullOrEmpty(_extraBinds["fireL"]))
                {
                    // Only the press frame counts (the Down method), so holding the button fires
                    // once.
                    Il2CppSLZ.Marrow.BaseController lb = BoneLib.Player.LeftController;
                    if (lb != null && lb.GetPrimaryInteractionButtonDown()) FireRemoteFrom(AimSource.LeftHand, _leftMode);
                }

                // Learned fire/mode buttons replace the default ones
                if (_fireBind.Length > 0 || _modeBind.Length > 0)
                {
                    // Learning either binding turns off both default right-hand buttons, because
                    // this branch returns before them; with only fire learned, the secondary
                    // button no longer cycles modes.
                    if (_fireBind.Length > 0 && BindingPressed(_fireBind, left, right)) FireRemote();
                    if (_modeBind.Length > 0 && BindingPressed(_modeBind, left, right)) CycleMode();
                    return;
                }

                // --- Default buttons on the right controller ---
                var ctrl = BoneLib.Player.RightController;
                if (ctrl == null) return;
                // Down methods report only the frame on which the button is pressed, so each press
                // fires or cycles once.
                if (ctrl.GetPrimaryInteractionButtonDown())
                {
                    LoggerInstance.Msg("Right 'primary' button pressed -> fire remote");
                    FireRemote();
                }
                if (ctrl.GetSecondaryInteractionButtonDown())
                {
                    LoggerInstance.Msg("Right 'secondary' button pressed -> next mode");
                    CycleMode();
                }
            }
            catch (System.Exception e)
            {
                if (!_loggedInputError) { LoggerInstance.Error("Input error: " + e); _loggedInputError = true; }
            }
        }

        // cached per controller type: the BoneLib controllers report dozens of Get* methods
        private System.Collections.Generic.List<System.Reflection.MethodInfo> ButtonMethods(object ctrl)
        {
            // The reflection scan is cached per runtime type, so each controller type is scanned
            // only once.
            System.Type type = ctrl.GetType();
            System.Collections.Generic.List<System.Reflection.MethodInfo> cached;
            if (_btnCache.TryGetValue(type, out cached)) return cached;
            var list = new System.Collections.Generic.List<System.Reflection.MethodInfo>();
            foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Only parameterless bool getters qualify. The name filter keeps Get... methods
                // and drops release edges, so a learned binding is always a press or held state.
                if (m.ReturnType != typeof(bool) || m.GetParameters().Length != 0) continue;
                if (!m.Name.StartsWith("Get") || m.Name.EndsWith("Up") || m.Name.Contains("Release")) continue;
                list.Add(m);
            }
            // The list is stored even when empty, so a type with no usable buttons isn't scanned
            // again.
            _btnCache[type] = list;
            return list;
        }

        /// <summary>
        /// Looks the method up by name on every call and invokes it by reflection. A missing
        /// method, a non-bool result or any exception reads as not pressed.
        /// </summary>
        private bool ReadBool(object ctrl, string methodName)
        {
            try
            {
                System.Reflection.MethodInfo m = ctrl.GetType().GetMethod(methodName, System.Type.EmptyTypes);
                if (m == null) return false;
                object res = m.Invoke(ctrl, null);
                return res is bool b ? b : false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rising-edge detector for a learned binding. The first character picks the controller,
        /// and the two-character "L:"/"R:" prefix is stripped to get the method name. It returns
        /// true only when the button reads down now and didn't last time; a binding never read
        /// before counts as previously up.
        /// </summary>
        private bool BindingPressed(string bind, object left, object right)
        {
            object ctrl = bind[0] == 'L' ? left : right;
            if (ctrl == null) return false;
            bool now = ReadBool(ctrl, bind.Substring(2));
            bool before;
            _bindPrev.TryGetValue(bind, out before);
            _bindPrev[bind] = now;
            return now && !before;
        }

        /// <summary>
        /// Sets the flag first, so even a failing log isn't retried every frame.
        /// </summary>
        private void LogButtonMethods(object left, object right)
        {
            _loggedButtons = true;
            if (right != null)
                LoggerInstance.Msg("Right controller button methods: " + string.Join(", ", ButtonMethods(right).ConvertAll(m => m.Name)));
            if (left != null)
                LoggerInstance.Msg("Left controller button methods: " + string.Join(", ", ButtonMethods(left).ConvertAll(m => m.Name)));
        }

        // -------------------------
        //   Learn mode: press the button you want to turn into the fire button.
        //   Reads both controllers' Get* button methods and learns ANY that are currently
        //   pressed, so it works with whatever controller you use.
        // -------------------------
        private void StartLearn(string target)
        {
            // Learning runs from HandleInput, so it needs at least one controller to be present
            // before it makes progress.
            _learnTarget = target;
            // Ten real seconds to press. The cleared history and the seed flag make the next
            // RunLearn frame a baseline.
            _learnTimer = 10f;
            _learnSeeded = false;
            _learnPrev.Clear();
            LoggerInstance.Msg($"LEARNING {target.ToUpper()} BUTTON{LearnHandHint(target)}: close the menu and press the button you want within 10 seconds...");
        }

        /// <summary>
        /// Reads every candidate button on each allowed controller, recording each reading as it
        /// goes, and binds the first button that goes from up to down after the baseline frame.
        /// Hand 0 is the left controller and hand 1 the right, and keys get the matching "L:"/"R:"
        /// prefix that BindingPressed and BindingHeld expect.
        /// </summary>
        private void RunLearn(object left, object right)
        {
            // The timer runs down here, not in OnUpdate, so it only advances while controllers
            // exist.
            _learnTimer -= UnityEngine.Time.unscaledDeltaTime;
            for (int hand = 0; hand < 2; hand++)
            {
                if (!LearnAllows(hand)) continue;
                object ctrl = hand == 0 ? left : right;
                if (ctrl == null) continue;
                string prefix = hand == 0 ? "L:" : "R:";
                foreach (var m in ButtonMethods(ctrl))
                {
                    string key = prefix + m.Name;
                    bool now = ReadBool(ctrl, m.Name);
                    bool before;
                    _learnPrev.TryGetValue(key, out before);
                    _learnPrev[key] = now;
                    // The first frame only records states. A trigger still held from clicking the
                    // menu item, for example, must be released and pressed again to be learned.
                    if (_learnSeeded && now && !before)
                    {
                        BindLearned(key);
                        // Learning ends here, so the buttons left unread this frame no longer
                        // matter.
                        return;
                    }
                }
            }
            // The seed flag is set after the whole loop, so every button on both hands becomes
            // part of the baseline.
            _learnSeeded = true;
            if (_learnTimer <= 0f)
            {
                LoggerInstance.Warning("Learn timed out - no button press detected.");
                _learnTarget = null;
            }
        }

        /// <summary>
        /// Stores the binding in its field and preference entry, then saves preferences to disk.
        /// _bindPrev is cleared, so every binding's edge detection starts fresh with all buttons
        /// treated as up.
        /// </summary>
        private void BindLearned(string key)
        {
            if (_learnTarget == "fire") { _fireBind = key; _fireEntry.Value = key; }
            else if (_learnTarget == "mode") { _modeBind = key; _modeEntry.Value = key; }
            else if (_extraEntries.ContainsKey(_learnTarget)) { _extraBinds[_learnTarget] = key; _extraEntries[_learnTarget].Value = key; }
            MelonLoader.MelonPreferences.Save();
            _bindPrev.Clear();
            LoggerInstance.Msg("Bound " + _learnTarget + " button to " + key);
            _learnTimer = 0f;
            _learnTarget = null;
        }

        // Which hand a learned button may come from: the left-hand group learns left, the
        // right-hand group learns right when both hands are on, everything else from either.
        private bool LearnAllows(int hand)
        {
            if (_learnTarget == "fireL" || _learnTarget == "modeL" || _learnTarget == "tkL") return hand == 0;
            if (_dualHands && (_learnTarget == "fire" || _learnTarget == "mode" || _learnTarget == "tk")) return hand == 1;
            return true;
        }

        /// <summary>
        /// Prompt text that mirrors LearnAllows, so the hint names the only hand that will be
        /// listened to.
        /// </summary>
        private string LearnHandHint(string target)
        {
            if (target == "fireL" || target == "modeL" || target == "tkL") return " (LEFT controller)";
            if (_dualHands && (target == "fire" || target == "mode" || target == "tk")) return " (RIGHT controller)";
            return "";
        }

        /// <summary>
        /// Lists fire, mode and each quick action, showing "(none)" for unbound ones.
        /// </summary>
        private void LogLearnedButtons()
        {
            string Show(string b) { return string.IsNullOrEmpty(b) ? "(none)" : b; }
            LoggerInstance.Msg("Learned buttons - fire: " + Show(_fireBind) + " | mode: " + Show(_modeBind));
            foreach (var kv in _extraBinds) LoggerInstance.Msg("  " + kv.Key + ": " + Show(kv.Value));
        }

        /// <summary>
        /// Empties every binding and its saved entry; with fire and mode both empty, the default
        /// right-hand buttons work again.
        /// </summary>
        private void ClearBinds()
        {
            _fireBind = ""; _modeBind = "";
            _fireEntry.Value = ""; _modeEntry.Value = "";
            foreach (string act in ExtraActions) { _extraBinds[act] = ""; _extraEntries[act].Value = ""; }
            MelonLoader.MelonPreferences.Save();
            _bindPrev.Clear();
            LoggerInstance.Msg("Learned buttons cleared.");
        }

        // Transform of the rig.
        private UnityEngine.Transform RigRoot()
        {
            Il2CppSLZ.Marrow.RigManager rig = BoneLib.Player.RigManager;
            return rig == null ? null : rig.transform;
        }

        /// <summary>
        /// True for anything under the rig's transform. Rays and overlap queries use it to skip the
        /// player's own colliders and bodies; with no rig, nothing counts as the player.
        /// </summary>
        private bool IsPlayerBody(UnityEngine.Transform t)
        {
            UnityEngine.Transform rig = RigRoot();
            return rig != null && t != null && t.IsChildOf(rig);
        }

        // -------------------------
        //   Coloured primitive without a collider
        // -------------------------
        private UnityEngine.GameObject MakePrim(UnityEngine.PrimitiveType type, string name, UnityEngine.Vector3 scale, UnityEngine.Color color)
        {
            UnityEngine.GameObject obj = UnityEngine.GameObject.CreatePrimitive(type);
            obj.name = name;
            obj.transform.localScale = scale;
            // The collider is disabled, so markers, rings, beams and TVs never block rays, push
            // bodies or turn up in overlap queries.
            UnityEngine.Collider col = obj.GetComponent<UnityEngine.Collider>();
            if (col != null) col.enabled = false;
            UnityEngine.Renderer r = obj.GetComponent<UnityEngine.Renderer>();
            if (r != null)
            {
                // Unlit/Color first, Sprites/Default as the fallback.
                UnityEngine.Shader sh = UnityEngine.Shader.Find("Unlit/Color");
                if (sh == null) sh = UnityEngine.Shader.Find("Sprites/Default");
                if (sh != null) r.material = new UnityEngine.Material(sh);
                // If neither shader is found, the primitive keeps its default material and only
                // its colour is set.
                r.material.color = color;
            }
            return obj;
        }

        /// <summary>
        /// Scales the fixed step along with the time scale, which keeps physics at 50 steps per
        /// real second from the 0.02 s base; at 0.5, for example, each step covers 0.01 s of game
        /// time.
        /// </summary>
        private void ApplyTimeScale(float s)
        {
            UnityEngine.Time.timeScale = s;
            UnityEngine.Time.fixedDeltaTime = 0.02f * s;
        }

        /// <summary>
        /// Listener volume from the menu values. The mute zone sets the listener directly and
        /// relies on this method to restore it.
        /// </summary>
        private void ApplyAudio()
        {
            UnityEngine.AudioListener.volume = _muted ? 0f : _volume;
        }

        /// <summary>
        /// Adds and clamps to MaxStars. Applause plays only on the call that crosses into five
        /// stars, not on later gains at the cap.
        /// </summary>
        private void AddRating(float amount)
        {
            bool was5 = Is5Star;
            _stars = UnityEngine.Mathf.Min(MaxStars, _stars + amount);
            if (Is5Star && !was5)
            {
                LoggerInstance.Msg("5 STARS! Powers amplified.");
                Applaud();
            }
        }

        /// <summary>
        /// Steps the mode's integer value by one, wrapping to 0 once it reaches the number of
        /// defined RemoteMode values.
        /// </summary>
        private void CycleMode()
        {
            _mode = (RemoteMode)(((int)_mode + 1) % System.Enum.GetValues(typeof(RemoteMode)).Length);
            LoggerInstance.Msg("Remote mode: " + _mode);
        }

        /// <summary>
        /// With both hands on, the main remote always aims from the right hand, whatever Aim From
        /// says.
        /// </summary>
        private void FireRemote()
        {
            FireRemoteFrom(_dualHands ? AimSource.RightHand : _aimSource, _mode);
        }

        /// <summary>
        /// Casts the aim ray out to RangeNow, keeps the nearest hit that isn't the player's body,
        /// then applies the mode to that hit. Blink needs only the hit point; every other mode
        /// needs the hit's rigid body, and the rating is credited only when a mode was applied.
        /// </summary>
        private void FireRemoteFrom(AimSource hand, RemoteMode mode)
        {
            UnityEngine.Vector3 origin;
            UnityEngine.Vector3 dir;
            if (!GetAimRayFrom(hand, out origin, out dir))
            {
                LoggerInstance.Warning("Remote: couldn't work out where you're aiming");
                return;
            }

            // Telekinesis is held, not fired: see UpdateTelekinesisInput.
            if (mode == RemoteMode.Telekinesis) return;

            float range = RangeNow;
            float best = float.MaxValue;
            UnityEngine.Rigidbody hitRb = null;
            string hitName = null;
            // End of the ray, used if nothing is hit; the loop replaces it with the nearest hit
            // point.
            UnityEngine.Vector3 hitPoint = origin + dir * range;

            // RaycastAll returns hits in no guaranteed order, so the loop keeps the smallest
            // distance itself.
            foreach (var hit in UnityEngine.Physics.RaycastAll(origin, dir, range))
            {
                if (hit.collider == null) continue;
                if (IsPlayerBody(hit.collider.transform)) continue;   // ignore your own body
                if (hit.distance >= best) continue;
                best = hit.distance;
                hitRb = hit.rigidbody;
                hitName = hit.collider.name;
                hitPoint = hit.point;
            }

            if (hitName == null)
            {
                LoggerInstance.Msg("Remote: nothing in range in front of you");
                return;
            }

            // Blink goes to the point, so it works on anything with a collider, not just physics objects.
            if (mode == RemoteMode.Blink)
            {
                // Lands half a metre short of the hit along the ray and 0.1 m up, so the player
                // isn't placed inside the surface.
                Blink(hitPoint - dir * 0.5f + UnityEngine.Vector3.up * 0.1f);
                return;
            }

            if (hitRb == null)
            {
                LoggerInstance.Msg("Remote: hit '" + hitName + "' but it has no Rigidbody (can't move it)");
                return;
            }

            LoggerInstance.Msg($"Remote: {mode} on '{hitRb.name}' (power x{PowerMult:0.0}, {_stars:0.0} stars)");

            switch (mode)
            {
                case RemoteMode.Freeze:
                    // Freeze toggles: a frozen body is released; any other body is stopped, made
                    // kinematic and recorded in _frozen.
                    if (_frozen.Contains(hitRb)) Unfreeze(hitRb);
                    else { _frozen.Add(hitRb); hitRb.velocity = UnityEngine.Vector3.zero; hitRb.angularVelocity = UnityEngine.Vector3.zero; hitRb.isKinematic = true; }
                    break;
                case RemoteMode.Shrink:
                    // Shrink and Grow aren't exact inverses: 0.7 × 1.4 leaves 0.98 of the original
                    // size.
                    hitRb.transform.localScale *= 0.7f;
                    break;
                case RemoteMode.Grow:
                    hitRb.transform.localScale *= 1.4f;
                    break;
                case RemoteMode.Yank:
                    Unfreeze(hitRb);
                    // Yank places the body 1.5 m out along the aim ray from its origin and stops
                    // it there.
                    hitRb.position = origin + dir * 1.5f;
                    hitRb.velocity = UnityEngine.Vector3.zero;
                    break;
                case RemoteMode.Launch:
                    Unfreeze(hitRb);
                    // An instant velocity change along the aim: 25 m/s with no stars, 87.5 m/s at
                    // five stars with strength 1.
                    hitRb.AddForce(dir * 25f * PowerMult, UnityEngine.ForceMode.VelocityChange);
                    break;
                case RemoteMode.Reflect:
                    Unfreeze(hitRb);
                    // Sends the body back toward the shooter at its current speed or 15 m/s,
                    // whichever is more, times PowerMult.
                    hitRb.velocity = -dir * UnityEngine.Mathf.Max(hitRb.velocity.magnitude, 15f) * PowerMult;
                    break;
                case RemoteMode.Mute:
                    ToggleMuteOn(hitRb);
                    break;
                case RemoteMode.Spin:
                    StartSpin(hitRb);
                    break;
                case RemoteMode.Float:
                    ToggleFloat(hitRb);
                    break;
                case RemoteMode.Duplicate:
                    Duplicate(hitRb, dir);
                    break;
                case RemoteMode.PurpleZap:
                    // The beam starts 0.1 m out from the aim origin so it doesn't begin inside the
                    // hand.
                    PurpleZap(hitRb, origin + dir * 0.1f, hitPoint);
                    break;
                case RemoteMode.Cut:
                    CutObject(hitRb);
                    break;
                case RemoteMode.Heavy:
                    // Heavy multiplies mass by 5 × PowerMult and Light divides it by 5 ×
                    // PowerMult. Repeated hits compound within SetMass's range of 0.01 to 5000.
                    SetMass(hitRb, 5f * PowerMult);
                    break;
                case RemoteMode.Light:
                    SetMass(hitRb, 0.2f / PowerMult);
                    break;
                case RemoteMode.Magnetize:
                    ToggleMagnet(hitRb);
                    break;
                case RemoteMode.ColorSwap:
                    ColorSwap(hitRb);
                    break;
                case RemoteMode.Pin:
                    TogglePin(hitRb);
                    break;
                case RemoteMode.ObjectRewind:
                    RewindObject(hitRb);
                    break;
            }

            // Passes the mode's name, so repeating the same mode earns less.
            UsePower(mode.ToString());
        }

        // ---- hit responses ------------------------------------------------
        private void Unfreeze(UnityEngine.Rigidbody rb)
        {
            // Only bodies this code froze become dynamic again; any other body keeps its kinematic
            // state.
            if (_frozen.Remove(rb)) rb.isKinematic = false;
        }

        private void ToggleMuteOn(UnityEngine.Rigidbody rb)
        {
            // Mute mode silences the object's own audio sources. Mute the same thing again to bring it back.
            bool? muting = null;
            foreach (var s in rb.GetComponentsInChildren<UnityEngine.AudioSource>())
            {
                // The first source decides the direction, so a mix of muted and unmuted sources
                // all end up the same way.
                if (muting == null) muting = !s.mute;
                s.mute = muting.Value;
            }
            if (muting == null) LoggerInstance.Msg("Remote: that object has no audio to mute");
        }

        /// <summary>
        /// Floating turns gravity off, unfreezes the body and gives it a slow 0.5 m/s rise with a
        /// gentle random tumble. Unfloating sets gravity on, whatever it was before.
        /// </summary>
        private void ToggleFloat(UnityEngine.Rigidbody rb)
        {
            if (_floating.Remove(rb))
            {
                rb.useGravity = true;
                return;
            }
            _floating.Add(rb);
            Unfreeze(rb);
            rb.useGravity = false;
            rb.velocity = UnityEngine.Vector3.up * 0.5f;
            rb.angularVelocity = UnityEngine.Random.onUnitSphere * 0.5f;
        }

        /// <summary>
        /// Copies the whole object the body belongs to and sets the copy beside it, to the right of
        /// the aim direction, at a distance based on the object's size. Copies are tracked for
        /// Delete Duplicates.
        /// </summary>
        private void Duplicate(UnityEngine.Rigidbody rb, UnityEngine.Vector3 aimDir)
        {
            try
            {
                UnityEngine.GameObject src = CharacterRoot(rb);

                float width = 0.5f;
                bool gotBounds = false;
                UnityEngine.Bounds b = new UnityEngine.Bounds(src.transform.position, UnityEngine.Vector3.zero);
                foreach (var r in src.GetComponentsInChildren<UnityEngine.Renderer>())
                {
                    if (r == null) continue;
                    if (!gotBounds) { b = r.bounds; gotBounds = true; }
                    else b.Encapsulate(r.bounds);
                }
                // Width is the diagonal of the combined renderer bounds. A 1 m cube gives about
                // 1.73, which the clamp below turns into a 1.21 m offset.
                if (gotBounds) width = b.size.magnitude;

                // Cross(up, aim) is the horizontal direction to the right of the aim. Aiming
                // straight up or down makes it vanish, so world right is used instead.
                UnityEngine.Vector3 side = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, aimDir);
                if (side.sqrMagnitude < 0.0001f) side = UnityEngine.Vector3.right;
                side.Normalize();

                float offset = UnityEngine.Mathf.Clamp(width * 0.7f, 0.6f, 3f);

                UnityEngine.GameObject copy = UnityEngine.Object.Instantiate(src,
                    src.transform.position + side * offset, src.transform.rotation);
                if (copy == null) return;
                copy.name = src.name + " (copy)";
                // Instantiate keeps the source's active state, so the copy is switched on
                // explicitly.
                copy.SetActive(true);
                _clones.Add(copy);
                LoggerInstance.Msg("Duplicated '" + src.name + "'");
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Error("Duplicate failed: " + ex.Message);
            }
        }

        private void DeleteClones()
        {
            foreach (var c in _clones)
                if (c != null) UnityEngine.Object.Destroy(c);
            _clones.Clear();
        }

        // ==============================================================
        //  Purple zap
        // ==============================================================
        // A beam flashes to the target; a purple ball then closes over the object and holds
        // it for a while before it vanishes. Above 2 stars the zap also spreads to bodies
        // nearby.
        private void PurpleZap(UnityEngine.Rigidbody rb, UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            // Runs before StartZap so the beam shows even when the target is already being zapped.
            SpawnBeam(from, to);   // instantly, and with no sound
            StartZap(rb);
            // Other players receive only the visuals: a beam from A to B and an orb lasting F
            // seconds.
            Fx(new FxEvent { Kind = FxKind.Zap, A = from, B = rb.position, F = _zapHoldTime, F2 = 1f });
            // Chain radius grows past 2 stars: 5 stars at strength 1 gives (5 - 2) × 1.2 = 3.6 m
            // around the hit point. Below about 2.08 stars it stays under 0.1 and nothing chains.
            float lightning = (_stars - 2f) * 1.2f * _scaleStrength;
            if (lightning > 0.1f)
            {
                foreach (UnityEngine.Rigidbody o in NearbyBodies(to, lightning))
                    StartZap(o);
            }
        }

        /// <summary>
        /// Climbs the hierarchy from the body while each parent still looks like one object: at
        /// most 12 levels, stopping before a parent with more than 40 bodies under it or with
        /// rendered bounds more than 4.5 m across the diagonal. Returns the highest parent that
        /// passed, or the body itself.
        /// </summary>
        private UnityEngine.GameObject ZapRoot(UnityEngine.Rigidbody rb)
        {
            UnityEngine.Transform best = rb.transform;
            UnityEngine.Transform p = rb.transform.parent;
            int guard = 0;
            while (p != null && guard++ < 12)
            {
                if (p.GetComponentsInChildren<UnityEngine.Rigidbody>().Length > 40) break;
                bool gotBounds = false;
                UnityEngine.Bounds b = new UnityEngine.Bounds(p.position, UnityEngine.Vector3.zero);
                foreach (var r in p.GetComponentsInChildren<UnityEngine.Renderer>())
                {
                    if (r == null) continue;
                    if (!gotBounds) { b = r.bounds; gotBounds = true; }
                    else b.Encapsulate(r.bounds);
                }
                if (gotBounds && b.size.magnitude > 4.5f) break;
                best = p;
                p = p.parent;
            }
            return best.gameObject;
        }

        private bool IsZapping(UnityEngine.GameObject root)
        {
            foreach (var z in _zaps)
                if (z.Root == root) return true;
            return false;
        }

        /// <summary>
        /// Translucent purple sphere with its collider off, so it traps the object only visually;
        /// UpdateZaps and the remote orbs resize and recolour it.
        /// </summary>
        private UnityEngine.GameObject MakeOrb()
        {
            UnityEngine.GameObject orb = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Sphere);
            orb.name = "PurpleEnergyOrb";
            UnityEngine.Collider col = orb.GetComponent<UnityEngine.Collider>();
            if (col != null) col.enabled = false;
            UnityEngine.Renderer r = orb.GetComponent<UnityEngine.Renderer>();
            if (r != null)
            {
                // Sprites/Default first (it takes the alpha), Unlit/Color as the fallback.
                UnityEngine.Shader sh = UnityEngine.Shader.Find("Sprites/Default");
                if (sh == null) sh = UnityEngine.Shader.Find("Unlit/Color");
                if (sh != null) r.material = new UnityEngine.Material(sh);
                r.material.color = new UnityEngine.Color(0.65f, 0.1f, 1f, 0.45f);
            }
            return orb;
        }

        /// <summary>
        /// Ignores an object already being zapped. Turns gravity off on every body under the root,
        /// remembering each flag, and sizes the orb from the root's rendered bounds.
        /// </summary>
        private void StartZap(UnityEngine.Rigidbody rb)
        {
            UnityEngine.GameObject root = CharacterRoot(rb);
            if (IsZapping(root)) return;
            // Only the hit body leaves the freeze, float and magnet sets; other bodies of the
            // object keep their entries.
            Unfreeze(rb);
            _floating.Remove(rb);
            _magnets.Remove(rb);
            ZapRec z = new ZapRec { Root = root };
            foreach (var b in root.GetComponentsInChildren<UnityEngine.Rigidbody>())
            {
                if (b == null) continue;
                z.Bodies.Add(b);
                z.Gravity.Add(b.useGravity);
                b.useGravity = false;
            }
            if (z.Bodies.Count == 0)
            {
                z.Bodies.Add(rb);
                z.Gravity.Add(rb.useGravity);
                rb.useGravity = false;
            }
            bool gotBounds = false;
            UnityEngine.Bounds bb = new UnityEngine.Bounds(root.transform.position, UnityEngine.Vector3.zero);
            foreach (var r in root.GetComponentsInChildren<UnityEngine.Renderer>())
            {
                if (r == null) continue;
                if (!gotBounds) { bb = r.bounds; gotBounds = true; }
                else bb.Encapsulate(r.bounds);
            }
            // Extents are half the bounds size, so an orb of diameter 2 × radius spans the bounds'
            // diagonal. The radius is clamped to 0.6–3 m.
            if (gotBounds) z.Radius = UnityEngine.Mathf.Clamp(bb.extents.magnitude, 0.6f, 3f);
            z.Orb = MakeOrb();
            _zaps.Add(z);
            LoggerInstance.Msg("Purple zap: '" + root.name + "' is trapped in a purple ball for " + _zapHoldTime.ToString("0.0") + "s");
        }

        /// <summary>
        /// Gravity flag i belongs to body i, because StartZap fills both lists together.
        /// </summary>
        private void RestoreGravity(ZapRec rec)
        {
            for (int i = 0; i < rec.Bodies.Count; i++)
            {
                if (rec.Bodies[i] != null) rec.Bodies[i].useGravity = rec.Gravity[i];
            }
        }

        /// <summary>
        /// Iterates backwards so that finished zaps can be removed in place.
        /// </summary>
        private void UpdateZaps(float dt)
        {
            for (int i = _zaps.Count - 1; i >= 0; i--)
            {
                ZapRec z = _zaps[i];
                // Root destroyed elsewhere: only the orb is cleaned up and the record dropped.
                if (z.Root == null)
                {
                    if (z.Orb != null) UnityEngine.Object.Destroy(z.Orb);
                    _zaps.RemoveAt(i);
                    continue;
                }
                z.Timer += dt;
                UnityEngine.Vector3 center = UnityEngine.Vector3.zero;
                int alive = 0;
                // Frame-rate-independent damping. At 60 fps each frame keeps about 87.5% of the
                // speed, and a full second keeps e^-8, about 0.03%.
                float damping = UnityEngine.Mathf.Exp(-8f * dt);
                foreach (var b in z.Bodies)
                {
                    if (b == null) continue;
                    b.velocity *= damping;      // no flying off while trapped
                    b.angularVelocity *= damping;
                    center += b.position;
                    alive++;
                }
                UnityEngine.Vector3 c = alive > 0 ? center / alive : z.Root.transform.position;
                // Progress runs from 0 to 1 over the hold time, guarded against dividing by zero.
                // The orb shrinks from 2 to 1.5 radii and goes from 35% to 85% opaque.
                float progress = UnityEngine.Mathf.Clamp01(z.Timer / UnityEngine.Mathf.Max(0.1f, _zapHoldTime));
                if (z.Orb != null)
                {
                    // ±8% size pulse at 12 radians per real second.
                    float pulse = 1f + 0.08f * UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 12f);
                    float d = z.Radius * 2f * pulse * UnityEngine.Mathf.Lerp(1f, 0.75f, progress);
                    z.Orb.transform.position = c;
                    z.Orb.transform.localScale = UnityEngine.Vector3.one * d;
                    UnityEngine.Renderer r = z.Orb.GetComponent<UnityEngine.Renderer>();
                    if (r != null) r.material.color = new UnityEngine.Color(0.65f, 0.1f, 1f, UnityEngine.Mathf.Lerp(0.35f, 0.85f, progress));
                }
                // Time's up. Gravity is restored before the root is switched off, so the bodies
                // are back in their original state if RestoreZapped turns it on again.
                if (z.Timer >= _zapHoldTime)
                {
                    RestoreGravity(z);
                    z.Root.SetActive(false);
                    if (!_zapped.Contains(z.Root)) _zapped.Add(z.Root);
                    if (z.Orb != null) UnityEngine.Object.Destroy(z.Orb);
                    _zaps.RemoveAt(i);
                    LoggerInstance.Msg("'" + z.Root.name + "' has perished.");
                }
            }
        }

        /// <summary>
        /// Cancels zaps in progress without switching anything off.
        /// </summary>
        private void EndZapsNow()
        {
            foreach (var z in _zaps)
            {
                RestoreGravity(z);
                if (z.Orb != null) UnityEngine.Object.Destroy(z.Orb);
            }
            _zaps.Clear();
        }

        /// <summary>
        /// Ends running zaps first, so none of them switches an object off right after the restore.
        /// </summary>
        private void RestoreZapped()
        {
            EndZapsNow();
            foreach (var o in _zapped)
            {
                if (o != null) o.SetActive(true);
            }
            _zapped.Clear();
        }

        /// <summary>
        /// Thin cube stretched along local Z to the segment length, centred on the midpoint and
        /// turned to face along it; it lasts 0.25 real seconds. Segments shorter than 5 cm are
        /// skipped.
        /// </summary>
        private void SpawnBeam(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            UnityEngine.Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 0.05f) return;

            // direction goes down LOCAL Z, so the length goes on Z too
            UnityEngine.GameObject beam = MakePrim(UnityEngine.PrimitiveType.Cube,
                "PurpleZap", new UnityEngine.Vector3(0.04f, 0.04f, len), new UnityEngine.Color(0.65f, 0.1f, 1f));
            beam.transform.position = from + d * 0.5f;
            beam.transform.rotation = UnityEngine.Quaternion.LookRotation(d);
            _beams.Add(beam);
            _beamTimers.Add(0.25f);
        }

        /// <summary>
        /// Backwards, so both parallel lists lose the same index together.
        /// </summary>
        private void UpdateBeams(float dt)
        {
            for (int i = _beams.Count - 1; i >= 0; i--)
            {
                _beamTimers[i] -= dt;
                if (_beamTimers[i] <= 0f)
                {
                    if (_beams[i] != null) UnityEngine.Object.Destroy(_beams[i]);
                    _beams.RemoveAt(i);
                    _beamTimers.RemoveAt(i);
                }
            }
        }

        // ==============================================================
        //  Cut / Heavy / Light / Magnet / Colour swap / Pin
        // ==============================================================
        private void CutObject(UnityEngine.Rigidbody rb)
        {
            // Cutting a body that is already cut does nothing, so its saved state isn't
            // overwritten with the hidden one.
            foreach (var c in _cuts) if (c.Rb == rb) return;

            Unfreeze(rb);
            _floating.Remove(rb);
            _magnets.Remove(rb);

            CutRec rec = new CutRec { Rb = rb, WasKinematic = rb.isKinematic };
            // Hide it and turn its colliders off; Restore Cut Objects brings them back.
            foreach (var r in rb.GetComponentsInChildren<UnityEngine.Renderer>())
            {
                if (r.enabled) { rec.Renderers.Add(r); r.enabled = false; }
            }
            foreach (var c in rb.GetComponentsInChildren<UnityEngine.Collider>())
            {
                if (c.enabled) { rec.Colliders.Add(c); c.enabled = false; }
            }
            // Kinematic, so it doesn't fall away while its colliders are off.
            rb.isKinematic = true;
            _cuts.Add(rec);
        }

        /// <summary>
        /// Re-enables exactly what each cut disabled and returns the body's original kinematic
        /// flag.
        /// </summary>
        private void RestoreCuts()
        {
            foreach (var c in _cuts)
            {
                foreach (var r in c.Renderers) if (r != null) r.enabled = true;
                foreach (var col in c.Colliders) if (col != null) col.enabled = true;
                if (c.Rb != null) c.Rb.isKinematic = c.WasKinematic;
            }
            _cuts.Clear();
        }

        /// <summary>
        /// Only the first change records the original, so ResetMasses returns to the mass from
        /// before any Heavy or Light hit. With no stars, 10 becomes 50 after one Heavy and 250
        /// after two.
        /// </summary>
        private void SetMass(UnityEngine.Rigidbody rb, float factor)
        {
            if (!_origMass.ContainsKey(rb)) _origMass[rb] = rb.mass;
            rb.mass = UnityEngine.Mathf.Clamp(rb.mass * factor, 0.01f, 5000f);
        }

        private void ResetMasses()
        {
            foreach (var kv in _origMass)
                if (kv.Key != null) kv.Key.mass = kv.Value;
            _origMass.Clear();
        }

        private void ToggleMagnet(UnityEngine.Rigidbody rb)
        {
            if (_magnets.Remove(rb)) return;
            Unfreeze(rb);
            _magnets.Add(rb);
        }

        /// <summary>
        /// Pulls each magnet toward a point 1.2 m in front of the camera, once per physics step.
        /// </summary>
        private void FixedMagnets()
        {
            if (_magnets.Count == 0) return;
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return;
            UnityEngine.Vector3 drawAt = cam.transform.position + cam.transform.forward * 1.2f;

            _magnetTmp.Clear();
            foreach (var m in _magnets)
            {
                // Destroyed or inactive bodies are collected and removed after the loop, since the
                // set can't change while it is being enumerated.
                if (m == null || !m.gameObject.activeInHierarchy) { _magnetTmp.Add(m); continue; }
                UnityEngine.Vector3 to = drawAt - m.position;
                float d = to.magnitude;
                if (d < 0.8f)
                {
                    // close enough: damp it so it hangs in front of you
                    m.velocity *= 0.8f;
                    continue;
                }
                // Acceleration grows with distance, clamped to 4–40 m/s² before PowerMult; 5 m
                // away with no stars gives 30 m/s². The 0.98 factor bleeds off a little speed
                // every step.
                m.AddForce(to / d * UnityEngine.Mathf.Clamp(d * 6f, 4f, 40f) * PowerMult, UnityEngine.ForceMode.Acceleration);
                m.velocity *= 0.98f;
            }
            foreach (UnityEngine.Rigidbody dead in _magnetTmp) _magnets.Remove(dead);
        }

        /// <summary>
        /// Pinning holds a body in mid-air: gravity off, drag and angular drag 8, motion stopped,
        /// with the old drag values stored. Unpinning restores the drag values and turns gravity
        /// on.
        /// </summary>
        private void TogglePin(UnityEngine.Rigidbody rb)
        {
            System.ValueTuple<float, float> stored;
            if (_pinned.TryGetValue(rb, out stored))
            {
                _pinned.Remove(rb);
                rb.drag = stored.Item1;
                rb.angularDrag = stored.Item2;
                rb.useGravity = true;
                return;
            }
            Unfreeze(rb);
            _floating.Remove(rb);
            _pinned[rb] = new System.ValueTuple<float, float>(rb.drag, rb.angularDrag);
            rb.useGravity = false;
            rb.drag = 8f;
            rb.angularDrag = 8f;
            rb.velocity = UnityEngine.Vector3.zero;
            rb.angularVelocity = UnityEngine.Vector3.zero;
        }

        /// <summary>
        /// Magnets are just forgotten; pinned bodies get their drag back and gravity on.
        /// </summary>
        private void ReleaseMagnetsAndPins()
        {
            _magnets.Clear();
            foreach (var kv in _pinned)
            {
                if (kv.Key == null) continue;
                kv.Key.drag = kv.Value.Item1;
                kv.Key.angularDrag = kv.Value.Item2;
                kv.Key.useGravity = true;
            }
            _pinned.Clear();
        }

        /// <summary>
        /// Random hue at saturation 0.8 and full value, applied to every renderer of the object.
        /// </summary>
        private void ColorSwap(UnityEngine.Rigidbody rb)
        {
            UnityEngine.GameObject root = CharacterRoot(rb);
            UnityEngine.Color c = UnityEngine.Color.HSVToRGB(UnityEngine.Random.value, 0.8f, 1f);
            foreach (var r in root.GetComponentsInChildren<UnityEngine.Renderer>())
                TintRenderer(r, c);
        }

        /// <summary>
        /// Teleports the rig. UsePower is called here because FireRemoteFrom returns before its own
        /// UsePower call for Blink.
        /// </summary>
        private void Blink(UnityEngine.Vector3 target)
        {
            try
            {
                BoneLib.Player.RigManager.Teleport(target, true);
                UsePower("Blink");
            }
            catch (System.Exception e) { LoggerInstance.Error("Blink failed: " + e.Message); }
        }

        // Skill rating: each *different* power earns more than repeats.
        private void UsePower(string name)
        {
            // A different power resets the streak to 0; the same power extends it.
            if (name == _lastPower) _repeatCount++;
            else { _repeatCount = 0; _lastPower = name; }

            // Worked gains: first use 0.35; repeats 1, 2 and 3 give about 0.067, 0.04 and 0.029;
            // from the fifth repeat on the gain sits at the 0.02 floor.
            float gain = _repeatCount == 0 ? 0.35f : UnityEngine.Mathf.Max(0.02f, 0.2f / (1f + _repeatCount * 2f));
            AddRating(gain);

            // From the fourth repeat on, each use loses 0.1 after gaining at most 0.022, so
            // spamming one power lowers the rating. The groan sounds only once, on the fourth
            // repeat.
            if (_repeatCount >= 4)
            {
                _stars = UnityEngine.Mathf.Max(0f, _stars - 0.1f);
                if (_repeatCount == 4) Groan();
            }
            // Applause plays on every use while the sound effect is on, plus once more when
            // AddRating has just reached five stars.
            Applaud();
        }

        private void Applaud()
        {
            PlaySfx(true, false);
        }

        // -------------------------
        //   Showrunner: ratings that climb on their own, and random events
        // -------------------------
        private void UpdateAutoRatings(float dt)
        {
            if (_autoRatings) _stars = UnityEngine.Mathf.Min(MaxStars, _stars + 0.12f * dt);
        }

        /// <summary>
        /// Nothing happens while events are off; the timer only counts while they are on.
        /// </summary>
        private void UpdateEvents(float dt)
        {
            if (!_eventsOn) return;
            _eventTimer -= dt;
            if (_eventTimer > 0f) return;
            // Next event after 70–130% of the interval, for example 42–78 s for a 60 s interval.
            _eventTimer = _eventInterval * UnityEngine.Random.Range(0.7f, 1.3f);
            // Integer Random.Range excludes its upper bound, so picks run from 0 to 7 and 7 falls
            // to the glitch.
            int pick = UnityEngine.Random.Range(0, 8);
            LoggerInstance.Msg("BREAKING NEWS! Random event #" + pick);
            switch (pick)
            {
                case 0: PlotTwist(); break;
                case 1: Shockwave(); break;
                case 2: CueFloating(); break;
                case 3: ScriptRewrite(); break;
                case 4: RunCard(1); break;
                case 5: RunCard(3); break;
                case 6: Vacuum(); break;
                default: _warpTimer = 5f; break;
            }
        }

        // -------------------------
        //   Take 2 (save/restore rather than second-guessing a rewind)
        // -------------------------
        private void SaveTake()
        {
            // Saves the player's feet and the pose of every loose body within the rewind radius of
            // the camera; it needs both the rig and a centre point.
            UnityEngine.Vector3 center;
            if (BoneLib.Player.RigManager == null || !BurstOrigin(out center)) return;
            _takePos = PlayerFeet();
            _takeSnap.Clear();
            foreach (var b in NearbyBodies(center, _rewindRadius))
                _takeSnap[b] = new System.ValueTuple<UnityEngine.Vector3, UnityEngine.Quaternion>(b.position, b.rotation);
            _hasTake = true;
            LoggerInstance.Msg("Take 2 saved (" + _takeSnap.Count + " objects). Say 'action'!");
            UsePower("Take2");
        }

        /// <summary>
        /// Puts every saved body that still exists back and stops it, then teleports the player.
        /// The same take can be replayed any number of times.
        /// </summary>
        private void Retake()
        {
            if (!_hasTake) { LoggerInstance.Msg("No Take 2 saved yet."); return; }
            foreach (var kv in _takeSnap)
            {
                UnityEngine.Rigidbody b = kv.Key;
                if (b == null) continue;
                b.position = kv.Value.Item1;
                b.rotation = kv.Value.Item2;
                b.velocity = UnityEngine.Vector3.zero;
                b.angularVelocity = UnityEngine.Vector3.zero;
            }
            try { BoneLib.Player.RigManager.Teleport(_takePos, true); }
            catch (System.Exception e) { LoggerInstance.Error("Retake teleport failed: " + e.Message); }
            UsePower("Retake");
        }

        // An intermission is a commercial break that lasts until you say it's over.
        private void StartIntermission()
        {
            StartBreak();
            // Infinity minus any delta stays infinite, so UpdateBreak never ends it; EndBreak sets
            // it back to 0.
            _breakTimer = float.PositiveInfinity;
            UsePower("Intermission");
        }

        // -------------------------
        //   Cue cards (self-contained scenes)
        // -------------------------
        private void RunCard(int n)
        {
            // Card 1 is low gravity at half time with floating, 2 is heavy gravity with a
            // shockwave, 3 is zero gravity at 0.35 time, 4 is a plot twist, a rewrite and a
            // five-second glitch, and 5 is the saved gravity and time scale.
            if (n == 5 && !_hasCustomCard) { LoggerInstance.Msg("No custom card saved yet. Use 'Save Current Gravity + Time As Card 5' first."); return; }
            // A running card is ended first so that _cardPrevGravity captures the true baseline,
            // not the last card's gravity.
            if (_cardTimer > 0f) EndCard();
            _cardPrevGravity = UnityEngine.Physics.gravity;
            switch (n)
            {
                case 1: UnityEngine.Physics.gravity = new UnityEngine.Vector3(0f, -1.5f, 0f); SetCardTime(0.5f); CueFloating(); break;
                case 2: UnityEngine.Physics.gravity = new UnityEngine.Vector3(0f, -20f, 0f); Shockwave(); break;
                case 3: UnityEngine.Physics.gravity = UnityEngine.Vector3.zero; SetCardTime(0.35f); break;
                case 4: PlotTwist(); ScriptRewrite(); _warpTimer = 5f; break;
                case 5: UnityEngine.Physics.gravity = _customGravity; SetCardTime(_customTime); break;
            }
            // Real seconds, boosted: 8 s at five stars with strength 1 lasts 20 s.
            _cardTimer = _cardDuration * DurationMult;
            UsePower("CueCard" + n);
            LoggerInstance.Msg("Cue card " + n + "!");
        }

        /// <summary>
        /// Cards 2 and 4 leave this at -1, so DesiredTimeScale uses the menu value for them.
        /// </summary>
        private float _cardTime = -1f;  // -1 = no per-card scene time

        /// <summary>
        /// The card value is always recorded for DesiredTimeScale, but a running fast forward keeps
        /// its own scale for now.
        /// </summary>
        private void SetCardTime(float s)
        {
            _cardTime = s;
            if (_ffTimer <= 0f) ApplyTimeScale(s);
        }

        /// <summary>
        /// Returns at once when no card is running, so scene load and Reset Reality can call it
        /// without checking first.
        /// </summary>
        private void EndCard()
        {
            if (_cardTimer <= 0f) return;
            _cardTimer = 0f;
            _cardTime = -1f;
            UnityEngine.Physics.gravity = _cardPrevGravity;
            if (_ffTimer <= 0f) ApplyTimeScale(_timeScale);
        }

        private void UpdateCards(float dt)
        {
            if (_cardTimer <= 0f) return;
            _cardTimer -= dt;
            // The timer is nudged just above zero so EndCard's running-card check passes and the
            // restore actually happens.
            if (_cardTimer <= 0f) { _cardTimer = 0.0001f; EndCard(); }
        }

        /// <summary>
        /// Records current global gravity and the menu time scale, not the live Time.timeScale, so
        /// a slow zone or fast forward in effect isn't captured.
        /// </summary>
        private void SaveCustomCard()
        {
            _customGravity = UnityEngine.Physics.gravity;
            _customTime = _timeScale;
            _hasCustomCard = true;
            LoggerInstance.Msg($"Card 5 saved: gravity {_customGravity}, time scale {_customTime:0.00}");
        }

        // -------------------------
        //   Learnable quick buttons (user gets to choose their own on their controller)
        // -------------------------
        private void RunExtra(string action)
        {
            // "tk" and "tkL" have no case here; their bindings are read by UpdateTkSlot.
            switch (action)
            {
                case "ff": StartFastForward(); break;
                case "rewind": StartRewind(); break;
                case "break": StartBreak(); break;
                case "jump": SuperJump(); break;
                case "take": SaveTake(); break;
                case "retake": Retake(); break;
                case "reset": ResetReality(); break;
                case "fireL":
                    if (!_dualHands) break;                // only with both hands on
                    FireRemoteFrom(AimSource.LeftHand, _leftMode);
                    break;
                case "modeL": CycleLeftMode(); break;
            }
        }

        // -------------------------
        //   Personal powers (always about YOU)
        // -------------------------
        private System.Collections.Generic.List<UnityEngine.Rigidbody> PlayerBodies()
        {
            // Rescans at most once per real second. Kinematic parts are left out, since AddForce
            // and velocity changes have no effect on kinematic bodies.
            if (UnityEngine.Time.unscaledTime >= _nextBodyRefresh)
            {
                _nextBodyRefresh = UnityEngine.Time.unscaledTime + 1f;
                _playerBodies.Clear(); _handBodies.Clear();
                Il2CppSLZ.Marrow.RigManager rig = BoneLib.Player.RigManager;
                if (rig != null)
                {
                    foreach (var b in rig.GetComponentsInChildren<UnityEngine.Rigidbody>())
                    {
                        if (b == null || b.isKinematic) continue;
                        _playerBodies.Add(b);
                        // Hand bodies are found by name, so a rig whose bodies never contain
                        // "hand" gives strength and hand aiming nothing to work with.
                        if (b.name.ToLower().Contains("hand")) _handBodies.Add(b);
                    }
                }
            }
            return _playerBodies;
        }

        /// <summary>
        /// Adds the same upward speed to every player body: 8 at five stars is 8 × 2 = 16 m/s, and
        /// never more than 40.
        /// </summary>
        private void SuperJump()
        {
            foreach (var b in PlayerBodies())
            {
                if (b != null) b.velocity += UnityEngine.Vector3.up * UnityEngine.Mathf.Min(_jumpBoost * Boost(0.2f), 40f);
            }
            UsePower("SuperJump");
        }

        /// <summary>
        /// Only the countdown lives here; the push itself is applied per physics step in
        /// FixedPlayerPowers.
        /// </summary>
        private void UpdatePlayerPowers(float dt)
        {
            if (_boostTimer > 0f) _boostTimer -= dt;
        }

        // Physics-style work (your gravity, horizontal boost) runs on the fixed
        // physics timestep, so every physics step applies its full share.
        private void FixedPlayerPowers()
        {
            // Values within 0.001 of 1 count as normal gravity, so nothing is applied.
            bool wantGravity = _playerGravMult < 0.999f;
            bool wantBoost = _boostTimer > 0f;
            if (!wantGravity && !wantBoost) return;

            UnityEngine.Vector3 gravity = UnityEngine.Physics.gravity;
            foreach (var b in PlayerBodies())
            {
                if (b == null) continue;
                // Cancels the missing share of gravity each step; at 0.3, 70% of gravity is added
                // upward.
                if (wantGravity)
                    b.AddForce(-gravity * (1f - _playerGravMult), UnityEngine.ForceMode.Acceleration);

                if (wantBoost)
                {
                    // push along the way you're already moving
                    UnityEngine.Vector3 v = b.velocity; v.y = 0f;
                    float speed = v.magnitude;
                    // Only horizontal motion between 0.5 and 15 m/s is pushed, so standing still
                    // or already moving fast gets nothing. At strength 2 with no stars the push is
                    // 8 m/s² along the direction of travel.
                    if (speed > 0.5f && speed < 15f)
                        b.AddForce(v / speed * (_boostMult - 1f) * Boost(0.2f) * 8f, UnityEngine.ForceMode.Acceleration);
                }
            }
        }

        // At most one punch per object every 0.25s, so multiple hand bodies or physics
        // ticks brushing past can't stack into a launch.
        private bool CanPunch(UnityEngine.Rigidbody rb)
        {
            // Scaled game time, so during slow-mo the 0.25 s cooldown lasts longer in real time.
            float now = UnityEngine.Time.time;
            float last;
            if (_punchTimes.TryGetValue(rb, out last) && now - last < 0.25f) return false;
            // Past 300 entries the whole table is dropped to keep it small, which also resets
            // every cooldown.
            if (_punchTimes.Count > 300) _punchTimes.Clear();
            _punchTimes[rb] = now;
            return true;
        }

        /// <summary>
        /// Puts every lightened body back to its recorded mass and forgets them all.
        /// </summary>
        private void RestoreGrip()
        {
            foreach (var kv in _gripOrig)
                if (kv.Key != null) kv.Key.mass = kv.Value;
            _gripOrig.Clear();
        }

        // Rating Strength: with enough rating, a fast-moving hand punches what it touches,
        // and what your hands touch gets lighter so throws go further.
        private void FixedStrength()
        {
            float mult = PowerMult;
            // Active from PowerMult 1.05, which is 0.1 stars at strength 1; below that, any
            // lightened masses are restored.
            if (!_strengthOn || mult < 1.05f)
            {
                if (_gripOrig.Count > 0) RestoreGrip();
                return;
            }
            PlayerBodies();
            if (_handBodies.Count == 0)
            {
                if (!_loggedHands)
                {
                    _loggedHands = true;
                    System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                    foreach (var b in _playerBodies) if (b != null) names.Add(b.name);
                    LoggerInstance.Warning("Rating Strength: no hand bodies found. Player body names: " + string.Join(", ", names));
                }
                return;
            }
            System.Collections.Generic.HashSet<UnityEngine.Rigidbody> touching = new System.Collections.Generic.HashSet<UnityEngine.Rigidbody>();
            foreach (var h in _handBodies)
            {
                if (h == null) continue;
                UnityEngine.Vector3 hv = h.velocity;
                float speed = hv.magnitude;
                // Each hand checks a 30 cm sphere. A body touched by several hands at once is
                // punched at most once per cooldown.
                foreach (var col in UnityEngine.Physics.OverlapSphere(h.position, 0.3f))
                {
                    UnityEngine.Rigidbody rb = col.attachedRigidbody;
                    if (rb == null || rb.isKinematic) continue;
                    if (IsPlayerBody(rb.transform)) continue;
                    touching.Add(rb);
                    // Punch along the hand's motion: a hand at 6 m/s with PowerMult 2 gives min(6
                    // × 1 × 1.5, 40) = 9 m/s.
                    if (speed > 4f && CanPunch(rb))
                        rb.AddForce(hv / speed * UnityEngine.Mathf.Min(speed * (mult - 1f) * 1.5f, 40f), UnityEngine.ForceMode.VelocityChange);
                }
            }
            foreach (var rb in touching)
            {
                // Mass is divided once, on first touch, and never goes below 0.05; a mass of 10 at
                // PowerMult 3.5 becomes about 2.86.
                if (!_gripOrig.ContainsKey(rb))
                {
                    _gripOrig[rb] = rb.mass;
                    rb.mass = UnityEngine.Mathf.Max(rb.mass / mult, 0.05f);
                }
            }
            // Anything no longer touched, or destroyed, gets its mass back and leaves the table.
            _gripTmp.Clear();
            foreach (var kv in _gripOrig)
                if (kv.Key == null || !touching.Contains(kv.Key)) _gripTmp.Add(kv.Key);
            foreach (var rb in _gripTmp)
            {
                if (rb != null) rb.mass = _gripOrig[rb];
                _gripOrig.Remove(rb);
            }
        }

        // ==============================================================
        //  Aiming
        // ==============================================================
        // Aim comes from the controller's own transform if it has one, otherwise from the
        // player's hand body found by name, otherwise from the head.

        private UnityEngine.Transform ControllerTransform(object ctrl)
        {
            // Reads a public "transform" property by reflection; returns null when the controller
            // has none or the read fails.
            if (ctrl == null) return null;
            try
            {
                var prop = ctrl.GetType().GetProperty("transform");
                return prop != null ? prop.GetValue(ctrl) as UnityEngine.Transform : null;
            }
            catch { return null; }
        }

        // Where this remote is aimed FROM: the controller, or else the hand body by name.
        private UnityEngine.Transform AimTransform(AimSource src)
        {
            // The hand body fallback needs a left or right word in the body name; if neither path
            // finds anything the caller falls back to the head.
            object ctrl = src == AimSource.RightHand ? BoneLib.Player.RightController : BoneLib.Player.LeftController;
            UnityEngine.Transform t = ControllerTransform(ctrl);
            if (t != null) return t;

            PlayerBodies();
            string word = src == AimSource.RightHand ? "right" : "left";
            foreach (var h in _handBodies)
                if (h != null && h.name.ToLower().Contains(word)) return h.transform;

            return null;
        }

        // Which local axis of the transform points where you aim (set in the menu).
        private UnityEngine.Vector3 AxisDir(UnityEngine.Transform t)
        {
            // Maps the menu axis to a world direction of the transform; forward is the default
            // case.
            switch (_aimAxis)
            {
                case AimAxis.Up: return t.up;
                case AimAxis.Right: return t.right;
                case AimAxis.Back: return -t.forward;
                case AimAxis.Down: return -t.up;
                case AimAxis.Left: return -t.right;
                default: return t.forward;
            }
        }

        /// <summary>
        /// Aims from the menu's Aim From source.
        /// </summary>
        private bool GetAimRay(out UnityEngine.Vector3 origin, out UnityEngine.Vector3 dir)
        {
            return GetAimRayFrom(_aimSource, out origin, out dir);
        }

        /// <summary>
        /// Hand sources use the hand transform and axis plus the pitch tweak. If no hand transform
        /// is found, or the source is Head, the main camera is used instead, and the method returns
        /// false only when that camera is missing.
        /// </summary>
        private bool GetAimRayFrom(AimSource src, out UnityEngine.Vector3 origin, out UnityEngine.Vector3 dir)
        {
            origin = UnityEngine.Vector3.zero;
            dir = UnityEngine.Vector3.forward;

            if (src != AimSource.Head)
            {
                UnityEngine.Transform t = AimTransform(src);
                if (t != null)
                {
                    origin = t.position;
                    UnityEngine.Vector3 a = AxisDir(t);
                    if (UnityEngine.Mathf.Abs(_aimPitch) > 0.01f)
                    {
                        // Tilts about the horizontal axis across the aim. The angle is negated so
                        // positive values raise the aim; +10 points 10° higher. Aiming straight up
                        // leaves no horizontal axis, so the transform's right is used.
                        UnityEngine.Vector3 side = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, a);
                        if (side.sqrMagnitude < 0.0001f) side = t.right;
                        a = UnityEngine.Quaternion.AngleAxis(-_aimPitch, side.normalized) * a;
                    }
                    dir = a.normalized;
                    return true;
                }
                if (!_loggedAim)
                {
                    _loggedAim = true;
                    LoggerInstance.Warning("Couldn't find your hand to aim from, using your head instead.");
                }
            }

            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return false;
            origin = cam.transform.position;
            dir = cam.transform.forward;
            return true;
        }

        // Nearest body along the aim ray, and how far away it is.
        private bool AimPick(AimSource hand, out UnityEngine.Rigidbody rb, out float dist)
        {
            // Nearest non-player hit within RangeNow. It fails when that nearest hit has no rigid
            // body, so a wall in front of a crate blocks the grab.
            rb = null; dist = 0f;
            UnityEngine.Vector3 origin, dir;
            if (!GetAimRayFrom(hand, out origin, out dir)) return false;

            float best = float.MaxValue;
            foreach (var hit in UnityEngine.Physics.RaycastAll(origin, dir, RangeNow))
            {
                if (hit.collider == null || IsPlayerBody(hit.collider.transform)) continue;
                if (hit.distance >= best) continue;
                best = hit.distance;
                rb = hit.rigidbody;
            }
            dist = best;
            return best != float.MaxValue && rb != null;
        }

        // A point where you're aiming for things to place: just short of what the ray hits, or 5 m out.
        private UnityEngine.Vector3 LookPoint()
        {
            return AimPoint(_placeSource);
        }

        private UnityEngine.Vector3 AimPoint(AimSource src)
        {
            UnityEngine.Vector3 origin, dir;
            if (!GetAimRayFrom(src, out origin, out dir)) return UnityEngine.Vector3.zero;
            float dist = 5f;
            float best = float.MaxValue;
            foreach (var hit in UnityEngine.Physics.RaycastAll(origin, dir, 30f))
            {
                if (hit.collider == null || IsPlayerBody(hit.collider.transform)) continue;
                if (hit.distance < best) best = hit.distance;
            }
            // Stops 0.3 m short of the nearest hit within 30 m, but never closer than 1 m: a wall
            // at 4 m gives 3.7 m, a wall at 0.8 m gives 1 m. With no hit it is 5 m out, and with
            // no aim at all the world origin.
            if (best < 30f) dist = UnityEngine.Mathf.Max(1f, best - 0.3f);
            return origin + dir * dist;
        }

        /// <summary>
        /// Writes the transform and the rigid body together so the pose applies immediately, stops
        /// the body, and wakes it so physics carries on from there.
        /// </summary>
        private void MoveBody(UnityEngine.Rigidbody rb, UnityEngine.Vector3 pos, UnityEngine.Quaternion rot)
        {
            rb.transform.SetPositionAndRotation(pos, rot);
            rb.position = pos;
            rb.rotation = rot;
            rb.velocity = UnityEngine.Vector3.zero;
            rb.angularVelocity = UnityEngine.Vector3.zero;
            rb.WakeUp();
        }

        // Puts one body back to the oldest recorded pose within the rewind length.
        private void RewindObject(UnityEngine.Rigidbody rb)
        {
            // Nothing is recorded yet right after start-up or a scene load.
            if (_worldHistory.Count == 0)
            {
                LoggerInstance.Msg("Object rewind: nothing recorded yet. Give it a second, then try again.");
                return;
            }
            int id = rb.GetInstanceID();
            // Snapshots to look back: 5 s gives 50.
            int steps = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(_rewindSeconds * 10f), 1, MaxSnapshots);
            // Scans from the oldest snapshot in the window forward, so the first match is the
            // earliest pose available. Bodies are matched by instance ID.
            for (int i = UnityEngine.Mathf.Max(0, _worldHistory.Count - steps); i < _worldHistory.Count; i++)
            {
                foreach (var kv in _worldHistory[i])
                {
                    if (kv.Key == null || kv.Key.GetInstanceID() != id) continue;
                    UnityEngine.Vector3 before = rb.position;
                    MoveBody(rb, kv.Value.Item1, kv.Value.Item2);
                    // Age of the matched snapshot: with 100 snapshots and a match at index 50 it
                    // is 5.0 s ago.
                    float ago = (_worldHistory.Count - i) * RecordInterval;
                    float moved = UnityEngine.Vector3.Distance(before, kv.Value.Item1);
                    // The move has already happened by now; this only changes the message.
                    if (moved < 0.05f)
                    {
                        LoggerInstance.Msg($"Object rewind: '{rb.name}' hasn't moved in the last {ago:0.0}s, so there was nothing to undo. Move it first, then rewind it.");
                        return;
                    }
                    LoggerInstance.Msg($"Object rewind: sent '{rb.name}' back {moved:0.0} m to where it was {ago:0.0}s ago");
                    return;
                }
            }
            LoggerInstance.Msg($"Object rewind: '{rb.name}' wasn't in the recording for the last {steps / 10f:0.0}s (it may be too far from you, or held in place).");
        }

        // ==============================================================
        //  Laser pointers
        // ==============================================================
        private void UpdateLaser()
        {
            // Slot 0 is the main remote's hand, so the main laser follows Aim From until both
            // hands are on.
            UpdateOneLaser(ref _laser, AimSourceFor(0), _laserOn, "PuzzlevisionLaser");
            // the left hand only when both hands are actually in use
            UpdateOneLaser(ref _laserL, AimSource.LeftHand, _laserOn && _dualHands, "PuzzlevisionLaserL");
        }

        /// <summary>
        /// Hides the laser when off. Otherwise it runs from 0.1 m past the aim origin to the
        /// nearest non-player hit or the end of RangeNow, green over a rigid body and red
        /// elsewhere. The ref parameter lets the lazily made object land in the caller's field.
        /// </summary>
        private void UpdateOneLaser(ref UnityEngine.GameObject laser, AimSource hand, bool on, string name)
        {
            if (!on)
            {
                if (laser != null) laser.SetActive(false);
                return;
            }
            UnityEngine.Vector3 origin, dir;
            if (!GetAimRayFrom(hand, out origin, out dir)) return;

            if (laser == null)
            {
                laser = MakePrim(UnityEngine.PrimitiveType.Cube, name,
                    new UnityEngine.Vector3(0.006f, 0.006f, 1f), UnityEngine.Color.red);
            }
            laser.SetActive(true);

            float range = RangeNow;
            float best = float.MaxValue;
            bool onBody = false;
            UnityEngine.Vector3 end = origin + dir * range;
            foreach (var hit in UnityEngine.Physics.RaycastAll(origin, dir, range))
            {
                if (hit.collider == null || IsPlayerBody(hit.collider.transform)) continue;
                if (hit.distance >= best) continue;
                best = hit.distance;
                end = hit.point;
                onBody = hit.rigidbody != null;
            }

            UnityEngine.Vector3 from = origin + dir * 0.1f;
            UnityEngine.Vector3 d = end - from;
            float len = d.magnitude;
            // Too short to orient with LookRotation, so the laser keeps last frame's pose.
            if (len < 0.05f) return;
            laser.transform.position = from + d * 0.5f;
            laser.transform.rotation = UnityEngine.Quaternion.LookRotation(d);
            laser.transform.localScale = new UnityEngine.Vector3(0.006f, 0.006f, len);
            UnityEngine.Renderer r = laser.GetComponent<UnityEngine.Renderer>();
            if (r != null) r.material.color = onBody ? UnityEngine.Color.green : UnityEngine.Color.red;
        }

        // ==============================================================
        //  Fusion
        // ==============================================================
        // Optional: if LabFusion isn't installed nothing here loads.

        private void TryLoadFusion()
        {
            try
            {
                // Looks the Fusion melon up by name and author. Any exception from this or from
                // loading the bridge is caught and leaves sharing off.
                var fusion = MelonLoader.MelonBase.FindMelon("LabFusion", "Lakatrazz");
                if (fusion == null) { LoggerInstance.Msg("Fusion isn't installed, so multiplayer sharing is off."); return; }

                LoadFusionBridge();
            }
            catch (System.Exception e)
            {
                LoggerInstance.Warning("Fusion support couldn't load (the mod still works without it): " + e.Message);
            }
        }

        // Separate method so the Fusion-specific methods only JIT when Fusion exists.
        private void LoadFusionBridge()
        {
            FusionBridge.Register();
            _fusionLoaded = true;
            LoggerInstance.Msg("Fusion support loaded: your effects are shared with other players.");
        }

        /// <summary>
        /// Reports whether the bridge registered and whether outgoing sharing is on.
        /// </summary>
        private void LogFusionStatus()
        {
            LoggerInstance.Msg("Fusion support: " + (_fusionLoaded ? "loaded" : "not loaded") + ", sharing my effects: " + _fusionSync);
        }

        /// <summary>
        /// Set only after the bridge registered; Fx and the status log read it.
        /// </summary>
        private bool _fusionLoaded = false;

        // ==============================================================
        //  Effects
        // ==============================================================

        private bool _spotWasOn = false;        // an "on" update went out, so switching off sends one "off"
        private float _spotSendTimer = 0f;      // spotlight updates are non-reliable; repeat while on

        /// <summary>
        /// Sends only when Fusion is loaded and sharing is on. SendFx may still be unset, which the
        /// null-conditional call skips; the first send failure is logged once.
        /// </summary>
        private void Fx(FxEvent e)
        {
            if (!_fusionLoaded || !_fusionSync) return;
            try { SendFx?.Invoke(e); }
            catch (System.Exception ex) { if (_featureErrors.Add("FusionSend")) LoggerInstance.Warning("Fusion send failed: " + ex.Message); }
        }

        // Called from the FusionBridge whenever another player does one of these.
        // Queued and handled in OnUpdate so it runs where it belongs.
        private static readonly System.Collections.Concurrent.ConcurrentQueue<System.Collections.Generic.KeyValuePair<string, FxEvent>> _fxQueue = new System.Collections.Concurrent.ConcurrentQueue<System.Collections.Generic.KeyValuePair<string, FxEvent>>();
        /// <summary>
        /// Outgoing hook for effects; Fx invokes it when it is set.
        /// </summary>
        public static System.Action<FxEvent> SendFx;

        /// <summary>
        /// Static and backed by a concurrent queue, so it can be called from any thread. A null
        /// sender is stored as "?" so that every event has a key.
        /// </summary>
        public static void ReceiveFx(string who, FxEvent e)
        {
            if (e == null) return;
            _fxQueue.Enqueue(new System.Collections.Generic.KeyValuePair<string, FxEvent>(who ?? "?", e));
        }

        /// <summary>
        /// Drains at most 50 events a frame; the rest wait for later frames.
        /// </summary>
        private void ProcessFxQueue()
        {
            int guard = 0;
            System.Collections.Generic.KeyValuePair<string, FxEvent> kv;
            while (guard++ < 50 && _fxQueue.TryDequeue(out kv))
                HandleRemoteFx(kv.Key, kv.Value);
        }

        /// <summary>
        /// Rejects NaN and infinite components, which would otherwise end up as object positions.
        /// </summary>
        private static bool IsFinite(UnityEngine.Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        /// <summary>
        /// Rebuilds another player's effect from its FxEvent. A and B carry positions or
        /// directions, F and F2 sizes, N which portal, and On whether the effect starts or stops.
        /// </summary>
        private void HandleRemoteFx(string who, FxEvent e)
        {
            // Ignore broken numbers; counts are capped so a flood of events can't pile up objects.
            if (!IsFinite(e.A) || !IsFinite(e.B) || float.IsNaN(e.F) || float.IsNaN(e.F2)) return;

            switch (e.Kind)
            {
                case FxKind.Zap:
                {
                    if (_remoteTimed.Count >= 40) break;   // a flood of zaps mustn't leak
                    SpawnBeam(e.A, e.B);
                    UnityEngine.GameObject orb = MakeOrb();
                    orb.transform.position = e.B;
                    TimedOrb t = new TimedOrb();
                    t.Obj = orb;
                    // Clamp also bounds infinite F and F2 values, which the NaN check above lets
                    // through.
                    t.Duration = UnityEngine.Mathf.Clamp(e.F, 0.5f, 15f); t.Radius = UnityEngine.Mathf.Clamp(e.F2, 0.5f, 3f);
                    _remoteTimed.Add(t);
                    break;
                }
                case FxKind.TvWall:
                {
                    RemoteWall old;
                    if (_remoteWalls.TryGetValue(who, out old))
                    {
                        foreach (var tv in old.Tvs) if (tv != null) UnityEngine.Object.Destroy(tv);
                        _remoteWalls.Remove(who);
                    }
                    // Turning on replaces the sender's old wall, with at most 8 senders holding
                    // walls. The TVs get their positions in UpdateRemoteFx.
                    if (e.On && _remoteWalls.Count < 8)
                    {
                        RemoteWall w = new RemoteWall();
                        w.Center = e.A;
                        for (int i = 0; i < 8; i++)
                            w.Tvs.Add(MakePrim(UnityEngine.PrimitiveType.Cube, "RemoteWallTV",
                                new UnityEngine.Vector3(1.2f, 0.7f, 0.1f), UnityEngine.Color.magenta));
                        _remoteWalls[who] = w;
                    }
                    break;
                }
                case FxKind.Portal:
                {
                    UnityEngine.GameObject[] pair;
                    if (!_remotePortals.TryGetValue(who, out pair))
                    {
                        // A new sender gets a pair only while fewer than 8 exist. A pair can be
                        // half filled.
                        if (_remotePortals.Count >= 8) break;
                        pair = new UnityEngine.GameObject[2];
                        _remotePortals[who] = pair;
                    }
                    if (!e.On)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            if (pair[i] != null) UnityEngine.Object.Destroy(pair[i]);
                            pair[i] = null;
                        }
                        break;
                    }
                    // N picks portal 0 or 1, clamped so any value lands on one of the two.
                    int which = UnityEngine.Mathf.Clamp((int)e.N, 0, 1);
                    if (pair[which] != null) UnityEngine.Object.Destroy(pair[which]);
                    UnityEngine.GameObject portal = MakePrim(UnityEngine.PrimitiveType.Cube, "RemotePortal",
                        new UnityEngine.Vector3(1.2f, 1.8f, 0.15f), which == 0 ? UnityEngine.Color.cyan : new UnityEngine.Color(1f, 0.5f, 0f));
                    // A is the floor point. The 1.8 m tall portal sits 0.9 m up so its base rests
                    // on the floor, and it faces along B.
                    portal.transform.position = e.A + UnityEngine.Vector3.up * 0.9f;
                    if (e.B.sqrMagnitude > 0.0001f) portal.transform.rotation = UnityEngine.Quaternion.LookRotation(e.B);
                    pair[which] = portal;
                    break;
                }
                case FxKind.Spot:
                {
                    if (!e.On)
                    {
                        RemoteSpot off;
                        if (_remoteSpots.TryGetValue(who, out off))
                        {
                            if (off.Obj != null) UnityEngine.Object.Destroy(off.Obj);
                            _remoteSpots.Remove(who);
                        }
                        break;
                    }
                    RemoteSpot s;
                    // A fresh light is made for a new sender, or when the old light object was
                    // destroyed.
                    if (!_remoteSpots.TryGetValue(who, out s) || s.Obj == null)
                    {
                        if (_remoteSpots.Count >= 8) break;
                        s = new RemoteSpot();
                        s.Obj = new UnityEngine.GameObject("RemoteSpot");
                        s.Light = s.Obj.AddComponent<UnityEngine.Light>();
                        s.Light.type = UnityEngine.LightType.Spot;
                        s.Light.shadows = UnityEngine.LightShadows.None;    // every spotlight's shadow map is a frame-rate tax
                        s.Light.range = 35f;
                        s.Light.color = new UnityEngine.Color(1f, 0.93f, 0.78f);
                        _remoteSpots[who] = s;
                    }
                    s.Light.spotAngle = UnityEngine.Mathf.Clamp(e.F, 10f, 120f);
                    s.Light.intensity = UnityEngine.Mathf.Clamp(e.F2, 1f, 20f);
                    s.Obj.transform.position = e.A;
                    if (e.B.sqrMagnitude > 0.0001f) s.Obj.transform.rotation = UnityEngine.Quaternion.LookRotation(e.B);
                    // Each update refreshes LastSeen; a sender re-sends every 0.15 s while its
                    // light is on.
                    s.LastSeen = UnityEngine.Time.unscaledTime;
                    break;
                }
            }
        }

        // Remote TV walls, zap orbs and spotlights animate locally; a spotlight not heard from for 2s goes away.
        private void UpdateRemoteFx(float dt)
        {
            foreach (var kv in _remoteWalls)
            {
                RemoteWall w = kv.Value;
                // 15° a second. The TVs sit evenly around a 3 m circle, 45° apart for eight, bob
                // by up to 0.2 m and face the centre.
                w.Angle += dt * 15f;
                for (int i = 0; i < w.Tvs.Count; i++)
                {
                    UnityEngine.GameObject tv = w.Tvs[i];
                    if (tv == null) continue;
                    float a = (w.Angle + i * (360f / w.Tvs.Count)) * UnityEngine.Mathf.Deg2Rad;
                    UnityEngine.Vector3 pos = w.Center + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a), 0f, UnityEngine.Mathf.Sin(a)) * 3f
                        + UnityEngine.Vector3.up * UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime + i) * 0.2f;
                    tv.transform.position = pos;
                    UnityEngine.Vector3 dir = w.Center - pos;
                    if (dir.sqrMagnitude > 0.01f) tv.transform.rotation = UnityEngine.Quaternion.LookRotation(dir);
                    UnityEngine.Renderer r = tv.GetComponent<UnityEngine.Renderer>();
                    if (r != null)
                    {
                        float pulse = 0.5f + 0.5f * UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 10f + i * 1.3f);
                        r.material.color = UnityEngine.Color.Lerp(UnityEngine.Color.magenta, UnityEngine.Color.cyan, pulse);
                    }
                }
            }
            for (int i = _remoteTimed.Count - 1; i >= 0; i--)
            {
                TimedOrb t = _remoteTimed[i];
                t.Age += dt;
                if (t.Obj == null || t.Age >= t.Duration)
                {
                    if (t.Obj != null) UnityEngine.Object.Destroy(t.Obj);
                    _remoteTimed.RemoveAt(i);
                    continue;
                }
                float prog = t.Age / t.Duration;
                float pulse = 1f + 0.08f * UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 12f);
                t.Obj.transform.localScale = UnityEngine.Vector3.one * t.Radius * 2f * pulse * UnityEngine.Mathf.Lerp(1f, 0.75f, prog);
                UnityEngine.Renderer r = t.Obj.GetComponent<UnityEngine.Renderer>();
                if (r != null) r.material.color = new UnityEngine.Color(0.65f, 0.1f, 1f, UnityEngine.Mathf.Lerp(0.35f, 0.85f, prog));
            }
            System.Collections.Generic.List<string> deadSpots = null;
            foreach (var kv in _remoteSpots)
            {
                // Expired spots are collected first and removed afterwards, since the dictionary
                // can't change while it is enumerated.
                if (kv.Value.Obj == null || UnityEngine.Time.unscaledTime - kv.Value.LastSeen > 2f)
                {
                    if (deadSpots == null) deadSpots = new System.Collections.Generic.List<string>();
                    deadSpots.Add(kv.Key);
                }
            }
            if (deadSpots != null)
            {
                foreach (string key in deadSpots)
                {
                    RemoteSpot s = _remoteSpots[key];
                    if (s.Obj != null) UnityEngine.Object.Destroy(s.Obj);
                    _remoteSpots.Remove(key);
                }
            }
        }

        // PascalCase -> "PASCAL CASE" for the mode label.
        private static string Pretty(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A space goes before each capital after the first, so "PurpleZap" becomes "PURPLE
                // ZAP".
                if (i > 0 && char.IsUpper(s[i])) sb.Append(' ');
                sb.Append(char.ToUpper(s[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates the label object with a TextMesh; the first built-in font found supplies both
        /// the glyphs and the renderer's material.
        /// </summary>
        private void BuildLabel()
        {
            _labelRoot = new UnityEngine.GameObject("PuzzlevisionModeLabel");
            _labelMesh = _labelRoot.AddComponent<UnityEngine.TextMesh>();

            // Use a built-in font if one can be found; without one the text may not show.
            UnityEngine.Font font = null;
            try { font = UnityEngine.Resources.GetBuiltinResource<UnityEngine.Font>("Arial.ttf"); } catch { }
            if (font == null) { try { font = UnityEngine.Resources.GetBuiltinResource<UnityEngine.Font>("LegacyRuntime.ttf"); } catch { } }
            if (font != null)
            {
                _labelMesh.font = font;
                UnityEngine.MeshRenderer rend = _labelRoot.GetComponent<UnityEngine.MeshRenderer>();
                if (rend != null) rend.material = font.material;
            }
            else if (!_loggedLabel)
            {
                LoggerInstance.Warning("Mode label: couldn't find a built-in font, the text may not show.");
                _loggedLabel = true;
            }
            _labelMesh.fontSize = 48;
            _labelMesh.characterSize = 0.012f;
            _labelMesh.anchor = UnityEngine.TextAnchor.MiddleCenter;
            _labelMesh.alignment = UnityEngine.TextAlignment.Center;
            _labelMesh.color = UnityEngine.Color.white;
        }

        // Floating label in front of your view showing the remote mode(s).
        private void UpdateModeLabel()
        {
            if (!_labelOn)
            {
                if (_labelRoot != null) _labelRoot.SetActive(false);
                return;
            }
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return;
            if (_labelRoot == null || _labelMesh == null)
            {
                try { BuildLabel(); }
                catch (System.Exception e)
                {
                    LoggerInstance.Error("Mode label failed, turning it off: " + e.Message);
                    _labelOn = false;
                    return;
                }
            }   // gone after a scene change
            _labelRoot.SetActive(true);
            // 0.9 m in front of the camera and 0.21 m up, just below the ratings meter at 0.28 m.
            _labelRoot.transform.position = cam.transform.position + cam.transform.forward * 0.9f + cam.transform.up * 0.21f;
            _labelRoot.transform.rotation = UnityEngine.Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
            // With both hands on, both modes are shown, left first.
            string txt = _dualHands ? "L: " + Pretty(_leftMode.ToString()) + "   R: " + Pretty(_mode.ToString()) : Pretty(_mode.ToString());
            if (_labelMesh.text != txt) _labelMesh.text = txt;
        }

        // ==============================================================
        //  Commercial break
        // ==============================================================
        // Freezes every loose object around you for a while.

        private void StartBreak()
        {
            // Ends the previous break first so its bodies are released before new ones are taken.
            EndBreak();
            UnityEngine.Vector3 center;
            if (!BurstOrigin(out center)) return;
            // Reach is _breakRadius × Boost(0.3); 40 m becomes 100 m at five stars.
            foreach (var col in UnityEngine.Physics.OverlapSphere(center, _breakRadius * Boost(0.3f)))
            {
                UnityEngine.Rigidbody rb = col.attachedRigidbody;
                if (rb == null || rb.isKinematic || IsPlayerBody(rb.transform)) continue;
                // A body with several colliders appears several times, but the set admits it only
                // once.
                if (!_breakBodies.Add(rb)) continue;
                rb.velocity = UnityEngine.Vector3.zero;
                rb.angularVelocity = UnityEngine.Vector3.zero;
                rb.isKinematic = true;
            }
            _breakTimer = _breakDuration * DurationMult;
            AddRating(0.3f);
            LoggerInstance.Msg($"Commercial break! Froze {_breakBodies.Count} objects.");
        }

        /// <summary>
        /// Bodies frozen by the remote stay frozen; every other body taken by the break becomes
        /// dynamic again.
        /// </summary>
        private void EndBreak()
        {
            foreach (var rb in _breakBodies)
            {
                if (rb != null && !_frozen.Contains(rb)) rb.isKinematic = false;
            }
            _breakBodies.Clear();
            _breakTimer = 0f;
        }

        private void UpdateBreak(float dt)
        {
            if (_breakTimer <= 0f) return;
            _breakTimer -= dt;
            if (_breakTimer <= 0f)
            {
                EndBreak();
                LoggerInstance.Msg("We're back!");
            }
        }

        // ---- Power helpers -------------------------------------------------
        // Where burst powers are centred: the camera, or the rig if there's no camera.
        private bool BurstOrigin(out UnityEngine.Vector3 origin)
        {
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam != null)
            {
                origin = cam.transform.position;
                return true;
            }
            Il2CppSLZ.Marrow.RigManager rig = BoneLib.Player.RigManager;
            if (rig != null)
            {
                origin = rig.transform.position;
                return true;
            }
            origin = UnityEngine.Vector3.zero;
            return false;
        }

        /// <summary>
        /// Loose bodies within the radius, each listed once, leaving out kinematic bodies and the
        /// player's own.
        /// </summary>
        private System.Collections.Generic.List<UnityEngine.Rigidbody> NearbyBodies(UnityEngine.Vector3 center, float radius)
        {
            System.Collections.Generic.List<UnityEngine.Rigidbody> list = new System.Collections.Generic.List<UnityEngine.Rigidbody>();
            System.Collections.Generic.HashSet<UnityEngine.Rigidbody> seen = new System.Collections.Generic.HashSet<UnityEngine.Rigidbody>();
            foreach (var col in UnityEngine.Physics.OverlapSphere(center, radius))
            {
                UnityEngine.Rigidbody rb = col.attachedRigidbody;
                if (rb == null || rb.isKinematic || IsPlayerBody(rb.transform)) continue;
                if (seen.Add(rb)) list.Add(rb);
            }
            return list;
        }

        private void PlotTwist()
        {
            UnityEngine.Vector3 center;
            if (!BurstOrigin(out center)) return;
            var bodies = NearbyBodies(center, BurstRadiusNow);
            foreach (var rb in bodies)
            {
                // Random push of 8 × strength × PowerMult plus 3 m/s upward, capped at 50 m/s,
                // together with a random spin.
                UnityEngine.Vector3 kick = UnityEngine.Random.onUnitSphere * 8f * _burstStrength * PowerMult + UnityEngine.Vector3.up * 3f;
                rb.AddForce(UnityEngine.Vector3.ClampMagnitude(kick, 50f), UnityEngine.ForceMode.VelocityChange);
                rb.angularVelocity = UnityEngine.Random.onUnitSphere * 6f;
            }
            LoggerInstance.Msg($"Plot twist! Shook up {bodies.Count} objects.");
            AddRating(0.3f);
        }

        private void Shockwave()
        {
            UnityEngine.Vector3 center;
            if (!BurstOrigin(out center)) return;
            var bodies = NearbyBodies(center, BurstRadiusNow);
            foreach (var rb in bodies)
            {
                UnityEngine.Vector3 outward = rb.position - center;
                float dist = outward.magnitude;
                outward = dist > 0.01f ? outward / dist : UnityEngine.Vector3.up;
                // Closer bodies are hit harder. Radius 15 m and distance 6 m give a falloff of
                // 0.6, so at strength 1 with no stars the kick is 12 m/s outward and slightly up.
                float falloff = UnityEngine.Mathf.Clamp(1f - dist / BurstRadiusNow, 0.2f, 1f);
                UnityEngine.Vector3 kick = (outward + UnityEngine.Vector3.up * 0.3f).normalized * 20f * _burstStrength * PowerMult * falloff;
                rb.AddForce(UnityEngine.Vector3.ClampMagnitude(kick, 50f), UnityEngine.ForceMode.VelocityChange);
            }
            LoggerInstance.Msg($"Shockwave hit {bodies.Count} objects.");
            AddRating(0.3f);
        }

        private void Vacuum()
        {
            UnityEngine.Vector3 center;
            if (!BurstOrigin(out center)) return;
            var bodies = NearbyBodies(center, BurstRadiusNow);
            foreach (var rb in bodies)
            {
                UnityEngine.Vector3 toward = center - rb.position;
                float dist = toward.magnitude;
                if (dist < 0.01f) continue;
                // Speed grows with distance at 1.5 per metre within 3–20 m/s, is then scaled, and
                // is capped at 40; a body 10 m away is pulled at 15 m/s.
                float speed = UnityEngine.Mathf.Min(UnityEngine.Mathf.Clamp(dist * 1.5f, 3f, 20f) * _burstStrength * PowerMult, 40f);
                rb.velocity = toward / dist * speed;
            }
            LoggerInstance.Msg($"Vacuum pulled {bodies.Count} objects.");
            AddRating(0.3f);
        }

        private void CueFloating()
        {
            UnityEngine.Vector3 center;
            if (!BurstOrigin(out center)) return;
            // A new cue replaces the old one, so the previous set gets its gravity back first.
            EndCue();
            foreach (var rb in NearbyBodies(center, BurstRadiusNow))
            {
                // Bodies already without gravity are left out, so EndCue doesn't turn gravity on
                // for them.
                if (!rb.useGravity) continue;
                _cueBodies.Add(rb);
                rb.useGravity = false;
                rb.AddForce(UnityEngine.Vector3.up * 1.5f + UnityEngine.Random.onUnitSphere * 0.5f, UnityEngine.ForceMode.VelocityChange);
            }
            _cueTimer = _burstDuration * DurationMult;
            LoggerInstance.Msg($"Cue the floating! {_cueBodies.Count} objects.");
            AddRating(0.3f);
        }

        private void EndCue()
        {
            foreach (var rb in _cueBodies)
            {
                if (rb != null && !_floating.Contains(rb)) rb.useGravity = true;
            }
            _cueBodies.Clear();
            _cueTimer = 0f;
        }

        private void ScriptRewrite()
        {
            UnityEngine.Vector3 center;
            if (!BurstOrigin(out center)) return;
            var bodies = NearbyBodies(center, BurstRadiusNow);
            foreach (var rb in bodies)
            {
                if (!_rewriteScales.ContainsKey(rb)) _rewriteScales[rb] = rb.transform.localScale;
                // Each rewrite picks 0.4–2.2 times the original scale, not the current one.
                rb.transform.localScale = _rewriteScales[rb] * UnityEngine.Random.Range(0.4f, 2.2f);
            }
            _rewriteTimer = _burstDuration * DurationMult;
            LoggerInstance.Msg($"Script rewrite! Resized {bodies.Count} objects.");
            AddRating(0.3f);
        }

        private void EndScriptRewrite()
        {
            foreach (var kv in _rewriteScales)
            {
                if (kv.Key != null) kv.Key.transform.localScale = kv.Value;
            }
            _rewriteScales.Clear();
            _rewriteTimer = 0f;
        }

        private void UpdateBursts(float dt)
        {
            if (_cueTimer > 0f)
            {
                _cueTimer -= dt;
                if (_cueTimer <= 0f) EndCue();
            }
            if (_rewriteTimer > 0f)
            {
                _rewriteTimer -= dt;
                if (_rewriteTimer <= 0f) EndScriptRewrite();
            }
        }

        /// <summary>
        /// 2.5× time for 3 s × DurationMult of real time.
        /// </summary>
        private void StartFastForward()
        {
            _ffTimer = FfDuration * DurationMult;
            UnityEngine.Time.timeScale = FfScale;
            AddRating(0.2f);
        }

        /// <summary>
        /// When it ends, the menu time scale comes back.
        /// </summary>
        private void UpdateFastForward(float dt)
        {
            if (_ffTimer <= 0f) return;
            _ffTimer -= dt;
            if (_ffTimer <= 0f) ApplyTimeScale(_timeScale);
        }

        // -------------------------
        //   Rewind (back to a point on YOUR timeline, not everything's)
        // -------------------------
        private void RecordHistory(float dt)
        {
            // Every 0.1 real seconds, the player's feet and the pose of every loose body within
            // _rewindRadius of the camera are stored; past 100 snapshots the oldest is dropped.
            if (_rewinding) return;
            _recordTimer += dt;
            if (_recordTimer < RecordInterval) return;
            _recordTimer = 0f;

            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null || BoneLib.Player.RigManager == null) return;

            // Each snapshot keeps where your feet were and the poses of the loose bodies around you.
            UnityEngine.Vector3 feet = PlayerFeet();

            var snap = new System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, System.ValueTuple<UnityEngine.Vector3, UnityEngine.Quaternion>>();
            foreach (var col in UnityEngine.Physics.OverlapSphere(cam.transform.position, _rewindRadius))
            {
                UnityEngine.Rigidbody rb = col.attachedRigidbody;
                // Kinematic bodies are skipped, so bodies held frozen by the remote or a break
                // aren't recorded.
                if (rb == null || rb.isKinematic || snap.ContainsKey(rb)) continue;
                snap[rb] = new System.ValueTuple<UnityEngine.Vector3, UnityEngine.Quaternion>(rb.position, rb.rotation);
            }

            _playerHistory.Add(feet);
            _worldHistory.Add(snap);
            if (_playerHistory.Count > MaxSnapshots)
            {
                _playerHistory.RemoveAt(0);
                _worldHistory.RemoveAt(0);
            }
        }

        /// <summary>
        /// Jumps straight to the snapshot _rewindSeconds back, or to the oldest one, then deletes
        /// it and everything newer, so the next rewind goes further back from there.
        /// </summary>
        private void StartRewind()
        {
            if (_playerHistory.Count < 2)
            {
                LoggerInstance.Msg("Rewind: not enough history recorded yet. Give it a few seconds.");
                return;
            }
            // With 5 s and 100 snapshots: n = 50, idx = 50, and 50 entries are removed, reported
            // as 5.0 s.
            int n = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(_rewindSeconds * 10f), 1, _playerHistory.Count);
            int idx = UnityEngine.Mathf.Max(0, _playerHistory.Count - n);

            UnityEngine.Vector3 target = _playerHistory[idx];
            try { BoneLib.Player.RigManager.Teleport(target, true); }
            catch (System.Exception e) { LoggerInstance.Error("Rewind teleport failed: " + e.Message); return; }

            if (_rewindObjects)
            {
                foreach (var kv in _worldHistory[idx])
                {
                    UnityEngine.Rigidbody b = kv.Key;
                    if (b == null) continue;
                    MoveBody(b, kv.Value.Item1, kv.Value.Item2);
                }
            }

            int count = _playerHistory.Count - idx;
            _playerHistory.RemoveRange(idx, count);
            _worldHistory.RemoveRange(idx, count);
            // Recording restarts a full interval later.
            _recordTimer = 0f;
            _rewinding = false;
            LoggerInstance.Msg("Rewind: sent you back to where you were " + (count * RecordInterval).ToString("0.0") + "s ago");
            AddRating(0.5f);
        }

        private void UpdateRewind(float dt)
        {
            if (!_rewinding) return;
            _rewindTimer += dt;
            if (_rewindTimer < 0.03f) return;
            _rewindTimer = 0f;
            if (_playerHistory.Count == 0) { _rewinding = false; return; }

            int i = _playerHistory.Count - 1;
            foreach (var kv in _worldHistory[i])
            {
                UnityEngine.Rigidbody b = kv.Key;
                if (b == null) continue;
                b.position = kv.Value.Item1;
                b.rotation = kv.Value.Item2;
                b.velocity = UnityEngine.Vector3.zero;
                b.angularVelocity = UnityEngine.Vector3.zero;
            }
            try { BoneLib.Player.RigManager.Teleport(_playerHistory[i], true); }
            catch (System.Exception e) { LoggerInstance.Error(e.Message); }

            _playerHistory.RemoveAt(i);
            _worldHistory.RemoveAt(i);
            _rewindSteps++;
            if (_rewindSteps >= StepsToRewind || _playerHistory.Count == 0) _rewinding = false;
        }

        /// <summary>
        /// Every 45th rendered frame gravity points in a random direction at 9.81, so how often it
        /// changes depends on frame rate: twice a second at 90 fps.
        /// </summary>
        private void UpdateWarp(float dt)
        {
            if (_warpTimer <= 0f) return;
            _warpTimer -= dt;
            if (UnityEngine.Time.frameCount % 45 == 0)
                UnityEngine.Physics.gravity = UnityEngine.Random.onUnitSphere * 9.81f;
            if (_warpTimer <= 0f)
                UnityEngine.Physics.gravity = _normalGravity;
        }

        /// <summary>
        /// Undoes every lasting effect: card, glitch, time, audio, break, floating, rewrite, zaps,
        /// colours, cuts, masses, magnets, pins, telekinesis, zones and player gravity. Spins in
        /// progress are dropped where they are.
        /// </summary>
        private void ResetReality()
        {
            // EndCard restores the card's saved gravity, which the lines below then replace with
            // the scene's normal gravity.
            EndCard();
            _warpTimer = 0f;
            UnityEngine.Physics.gravity = _normalGravity;

            _ffTimer = 0f;
            _timeScale = 1f;
            ApplyTimeScale(1f);

            _muted = false;
            _volume = 1f;
            UnityEngine.AudioListener.volume = 1f;

            EndBreak();
            EndCue();
            EndScriptRewrite();
            RestoreZapped();
            RestoreColors();
            _spins.Clear();
            RestoreCuts();
            ResetMasses();
            ReleaseMagnetsAndPins();
            TkReleaseAll();
            RemoveSlowZone();
            RemoveMuteZone();
            _boostTimer = 0f;

            _playerGravMult = 1f;
            RemoveZone();

            foreach (var rb in _frozen)
                if (rb != null) rb.isKinematic = false;
            _frozen.Clear();

            foreach (var rb in _floating)
                if (rb != null) rb.useGravity = true;
            _floating.Clear();
        }

        // -------------------------
        //   Gravity zone (counteracts world gravity within a radius, layering on top of global gravity)
        // -------------------------
        private void FixedZone()
        {
            if (!_zoneActive) return;
            UnityEngine.Vector3 wanted = new UnityEngine.Vector3(0f, -_zoneGravity, 0f);
            // The difference between the wanted and the world gravity is added as acceleration, so
            // the net is the wanted value. With world -9.81 and zone 0, 9.81 is added upward for
            // weightlessness; with zone 20, another 10.19 is added downward.
            UnityEngine.Vector3 delta = wanted - UnityEngine.Physics.gravity;
            System.Collections.Generic.HashSet<UnityEngine.Rigidbody> done = new System.Collections.Generic.HashSet<UnityEngine.Rigidbody>();
            foreach (var col in UnityEngine.Physics.OverlapSphere(_zoneCenter, _zoneRadius))
            {
                UnityEngine.Rigidbody rb = col.attachedRigidbody;
                // Only bodies that use gravity, each once per step.
                if (rb == null || rb.isKinematic || !rb.useGravity) continue;
                if (!done.Add(rb)) continue;
                rb.AddForce(delta, UnityEngine.ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Places the zone at LookPoint, reusing the marker sphere after the first time.
        /// </summary>
        private void PlaceZone()
        {
            if (UnityEngine.Camera.main == null) return;
            _zoneCenter = LookPoint();
            _zoneActive = true;
            if (_zoneMarker == null)
                _zoneMarker = MakePrim(UnityEngine.PrimitiveType.Sphere, "PuzzlevisionZone", new UnityEngine.Vector3(0.25f, 0.25f, 0.25f), UnityEngine.Color.cyan);
            _zoneMarker.SetActive(true);
            _zoneMarker.transform.position = _zoneCenter;
            AddRating(0.2f);
        }

        private void RemoveZone()
        {
            _zoneActive = false;
            if (_zoneMarker != null) _zoneMarker.SetActive(false);
        }

        // -------------------------
        //   Ratings meter (5 stars, floats in front while on)
        // -------------------------
        private void SetMeter(bool on)
        {
            // Hiding happens here; showing happens in UpdateMeter, which builds the meter if
            // needed.
            _showMeter = on;
            if (_meterRoot != null) _meterRoot.SetActive(on);
        }

        /// <summary>
        /// Built once by GetStarMesh and shared by all five stars.
        /// </summary>
        private UnityEngine.Mesh _starMesh = null;

        /// <summary>
        /// Builds once and caches. Vertex 0 is the centre, and the 10 rim vertices alternate
        /// between radius 1 (points) and 0.4 (notches), 36° apart, starting at the top.
        /// </summary>
        private UnityEngine.Mesh GetStarMesh()
        {
            if (_starMesh != null) return _starMesh;
            const int points = 5;
            UnityEngine.Vector3[] vts = new UnityEngine.Vector3[points * 2 + 1];
            vts[0] = UnityEngine.Vector3.zero;
            for (int i = 0; i < points * 2; i++)
            {
                float angle = (90f + i * (360f / (points * 2))) * UnityEngine.Mathf.Deg2Rad;
                float r = (i % 2 == 0) ? 1f : 0.4f;
                vts[i + 1] = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle) * r, UnityEngine.Mathf.Sin(angle) * r, 0f);
            }
            int[] tris = new int[points * 12];
            int ti = 0;
            // Each triangle in both windings so the star shows from either side.
            for (int i = 0; i < points * 2; i++)
            {
                int a = i + 1;
                // b wraps back to vertex 1 after the last rim vertex, closing the fan.
                int b = (i + 1) % (points * 2) + 1;
                tris[ti++] = 0; tris[ti++] = b; tris[ti++] = a;
                tris[ti++] = 0; tris[ti++] = a; tris[ti++] = b;
            }
            UnityEngine.Mesh mesh = new UnityEngine.Mesh();
            mesh.name = "PuzzleStar";
            mesh.vertices = vts;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            // HideAndDontSave keeps the cached mesh from being unloaded as an unused asset when
            // scenes change.
            mesh.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            _starMesh = mesh;
            return mesh;
        }

        /// <summary>
        /// Creates a star object sharing the cached mesh, using the first of three shaders that
        /// exists.
        /// </summary>
        private UnityEngine.GameObject MakeStar(string name, float size, UnityEngine.Color color)
        {
            UnityEngine.GameObject obj = new UnityEngine.GameObject(name);
            obj.AddComponent<UnityEngine.MeshFilter>().sharedMesh = GetStarMesh();
            UnityEngine.MeshRenderer r = obj.AddComponent<UnityEngine.MeshRenderer>();
            UnityEngine.Shader sh = null;
            foreach (string s in new string[] { "Sprites/Default", "Unlit/Color", "UI/Default" })
            {
                sh = UnityEngine.Shader.Find(s);
                if (sh != null) break;
            }
            if (sh != null) r.material = new UnityEngine.Material(sh);
            else LoggerInstance.Warning("Stars: couldn't find a usable shader, they may not be visible.");
            r.material.color = color;
            obj.transform.localScale = UnityEngine.Vector3.one * size;
            return obj;
        }

        /// <summary>
        /// Five stars 0.11 m apart, centred on the root, with x running from -0.22 to 0.22.
        /// </summary>
        private void BuildMeter()
        {
            _meterRoot = new UnityEngine.GameObject("PuzzlevisionRatings");
            for (int i = 0; i < 5; i++)
            {
                UnityEngine.GameObject star = MakeStar("Star" + i, 0.045f, UnityEngine.Color.gray);
                star.transform.SetParent(_meterRoot.transform, false);
                star.transform.localPosition = new UnityEngine.Vector3((i - 2) * 0.11f, 0f, 0f);
                _starRenderers[i] = star.GetComponent<UnityEngine.Renderer>();
            }
        }

        private void UpdateMeter()
        {
            if (!_showMeter) return;
            if (_meterRoot == null) BuildMeter();
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null || _meterRoot == null) return;
            _meterRoot.SetActive(true);
            _meterRoot.transform.position = cam.transform.position + cam.transform.forward * 0.9f + cam.transform.up * 0.28f;
            _meterRoot.transform.rotation = UnityEngine.Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
            UnityEngine.Color gold = new UnityEngine.Color(1f, 0.85f, 0.1f);
            for (int i = 0; i < 5; i++)
            {
                UnityEngine.Renderer r = _starRenderers[i];
                if (r == null) continue;
                // Each star fills by its own share: 2.4 stars gives two full gold stars, a third
                // at 40% and two grey ones.
                float fill = UnityEngine.Mathf.Clamp01(_stars - i);
                UnityEngine.Color c = UnityEngine.Color.Lerp(UnityEngine.Color.gray, gold, fill);
                // At five stars, all of them pulse between gold and magenta instead.
                if (Is5Star) c = UnityEngine.Color.Lerp(gold, UnityEngine.Color.magenta, 0.5f + 0.5f * UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 8f));
                r.material.color = c;
            }
        }

        // -------------------------
        //   TV in front of you (code-built, no assets)
        // -------------------------
        private void ToggleTv()
        {
            // The TV is created once and then only shown, hidden and moved 2.5 m in front of the
            // camera each time it is turned on.
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return;
            if (_tv == null)
            {
                _tv = MakePrim(UnityEngine.PrimitiveType.Cube, "PuzzlevisionTV", new UnityEngine.Vector3(1.6f, 0.9f, 0.12f), UnityEngine.Color.magenta);
            }
            _tvOn = !_tvOn;
            _tv.SetActive(_tvOn);
            if (_tvOn)
            {
                _tv.transform.position = cam.transform.position + cam.transform.forward * 2.5f;
                _tv.transform.LookAt(cam.transform.position);
                _tv.transform.Rotate(0f, 180f, 0f); // face you
            }
        }

        /// <summary>
        /// Colour cycles between magenta and cyan; the phase advances 12 radians per real second.
        /// </summary>
        private void UpdateTv(float dt)
        {
            if (!_tvOn || _tv == null) return;
            _tvFlicker += dt * 12f;
            UnityEngine.Renderer r = _tv.GetComponent<UnityEngine.Renderer>();
            if (r != null)
            {
                float pulse = 0.5f + 0.5f * UnityEngine.Mathf.Sin(_tvFlicker);
                r.material.color = UnityEngine.Color.Lerp(UnityEngine.Color.magenta, UnityEngine.Color.cyan, pulse);
            }
        }

        /// <summary>
        /// Lands 0.2 m above the TV's centre.
        /// </summary>
        private void TeleportToTv()
        {
            if (!_tvOn || _tv == null) return;
            try { BoneLib.Player.RigManager.Teleport(_tv.transform.position + UnityEngine.Vector3.up * 0.2f, true); }
            catch (System.Exception e) { LoggerInstance.Error(e.Message); }
        }

        // ==============================================================
        //  Slow zones
        // ==============================================================
        // Loose bodies inside are slowed and nearly weightless; you get slow-mo while inside.
        private void PlaceSlowZone()
        {
            _slowCenter = LookPoint();
            _slowActive = true;
            // Resetting the count makes the first fixed step after placing log how many objects
            // are inside.
            _lastSlowCount = -1;
            if (_slowMarker == null)
                _slowMarker = MakePrim(UnityEngine.PrimitiveType.Sphere, "PuzzlevisionSlowZone", new UnityEngine.Vector3(0.3f, 0.3f, 0.3f), SlowColor);
            _slowMarker.SetActive(true);
            _slowMarker.transform.position = _slowCenter;
            RebuildRing(_slowRing, _slowCenter, _slowRadius, SlowColor, "PuzzleSlowRing");
            LoggerInstance.Msg("Slow zone placed.");
            UsePower("SlowZone");
        }

        /// <summary>
        /// If the player was inside, the halved time scale is replaced by what the rest of the code
        /// wants right now.
        /// </summary>
        private void RemoveSlowZone()
        {
            _slowActive = false;
            if (_slowMarker != null) _slowMarker.SetActive(false);
            ClearRing(_slowRing);
            if (_slowInside) { _slowInside = false; ApplyTimeScale(DesiredTimeScale()); }
        }

        // The time scale everything else wants right now (fast forward, then a cue card, then the menu value).
        private float DesiredTimeScale()
        {
            if (_ffTimer > 0f) return FfScale;
            if (_cardTimer > 0f && _cardTime > 0f) return _cardTime;
            return _timeScale;
        }

        /// <summary>
        /// Checks the camera position against each zone's sphere every frame and applies or undoes
        /// the player effect.
        /// </summary>
        private void UpdateZonePlayerEffects()
        {
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return;
            UnityEngine.Vector3 head = cam.transform.position;

            bool inSlow = _slowActive && _slowAffectsMe && (head - _slowCenter).sqrMagnitude <= _slowRadius * _slowRadius;
            if (inSlow)
            {
                // Half of whatever else wants: 0.5 normally, 1.25 during fast forward, 0.175
                // during card 3.
                float want = DesiredTimeScale() * 0.5f;
                if (!UnityEngine.Mathf.Approximately(UnityEngine.Time.timeScale, want)) ApplyTimeScale(want);
            }
            else if (_slowInside) ApplyTimeScale(DesiredTimeScale());
            // The flag changes after the undo above, so on the exit frame _slowInside is still
            // true and the restore happens.
            if (inSlow != _slowInside)
            {
                _slowInside = inSlow;
                LoggerInstance.Msg(inSlow ? "You entered the slow zone (slow-mo)." : "You left the slow zone.");
            }

            bool inMute = _muteActive && _muteAffectsMe && (head - _muteCenter).sqrMagnitude <= _muteRadius * _muteRadius;
            // Silence inside overrides the menu volume without changing it, so ApplyAudio can
            // restore the menu value on exit.
            if (inMute) UnityEngine.AudioListener.volume = 0f;
            else if (_muteInside) ApplyAudio();
            if (inMute != _muteInside)
            {
                _muteInside = inMute;
                LoggerInstance.Msg(inMute ? "You entered the mute zone (silence)." : "You left the mute zone.");
            }
        }

        /// <summary>
        /// On each physics step every loose body inside keeps 88% of its speed and gets 90% of
        /// gravity cancelled. At 50 steps a second, speed falls to about 0.17% within one second.
        /// </summary>
        private void FixedSlowZone()
        {
            if (!_slowActive) return;
            System.Collections.Generic.HashSet<UnityEngine.Rigidbody> inside = new System.Collections.Generic.HashSet<UnityEngine.Rigidbody>();
            foreach (var col in UnityEngine.Physics.OverlapSphere(_slowCenter, _slowRadius))
            {
                UnityEngine.Rigidbody rb = col.attachedRigidbody;
                if (rb == null || rb.isKinematic || IsPlayerBody(rb.transform)) continue;
                if (!inside.Add(rb)) continue;
                rb.velocity *= 0.88f;
                rb.angularVelocity *= 0.88f;
                if (rb.useGravity) rb.AddForce(-UnityEngine.Physics.gravity * 0.9f, UnityEngine.ForceMode.Acceleration);
            }
            if (inside.Count != _lastSlowCount)
            {
                _lastSlowCount = inside.Count;
                LoggerInstance.Msg($"Slow zone: {inside.Count} objects inside");
            }
        }

        // ==============================================================
        //  Mute zones
        // ==============================================================
        // Silences the audio that comes from inside the zone: sources on bodies inside it,
        // and any source in the scene within the radius. Sources that leave (or when the
        // zone is removed) get their volume back.
        private void PlaceMuteZone()
        {
            _muteCenter = LookPoint();
            _muteActive = true;
            // The timer is zeroed so the first scan runs on the next frame.
            _muteScanTimer = 0f;
            _lastMuteCount = -1;
            if (_muteMarker == null)
                _muteMarker = MakePrim(UnityEngine.PrimitiveType.Sphere, "PuzzlevisionMuteZone", new UnityEngine.Vector3(0.3f, 0.3f, 0.3f), MuteColor);
            _muteMarker.SetActive(true);
            _muteMarker.transform.position = _muteCenter;
            RebuildRing(_muteRing, _muteCenter, _muteRadius, MuteColor, "PuzzleMuteRing");
            LoggerInstance.Msg("Mute zone placed.");
            UsePower("MuteZone");
        }

        /// <summary>
        /// Restores every silenced source and, if the player was inside, the listener volume.
        /// </summary>
        private void RemoveMuteZone()
        {
            _muteActive = false;
            if (_muteMarker != null) _muteMarker.SetActive(false);
            ClearRing(_muteRing);
            UnmuteZone();
            if (_muteInside) { _muteInside = false; ApplyAudio(); }
        }

        /// <summary>
        /// Sources are restored before the bookkeeping is cleared, because RestoreSource reads the
        /// saved volume and pre-mute state.
        /// </summary>
        private void UnmuteZone()
        {
            foreach (var a in _zoneMuted) RestoreSource(a);
            _zoneMuted.Clear();
            _zoneVolumes.Clear();
            _zonePreMuted.Clear();
        }

        private void UpdateMuteZone(float dt)
        {
            if (!_muteActive) return;
            _muteScanTimer -= dt;
            if (_muteScanTimer > 0f) return;
            // Scans ten times a real second rather than every frame.
            _muteScanTimer = 0.1f;

            System.Collections.Generic.HashSet<UnityEngine.AudioSource> now = new System.Collections.Generic.HashSet<UnityEngine.AudioSource>();
            float rz = _muteRadius * _muteRadius;
            // Bodies inside the radius: every audio source on them is muted.
            foreach (var col in UnityEngine.Physics.OverlapSphere(_muteCenter, _muteRadius))
            {
                // A body counts when any of its colliders overlaps the zone, and then all of its
                // sources are silenced, even ones outside the radius.
                UnityEngine.Rigidbody rb = col.attachedRigidbody;
                if (rb == null) continue;
                foreach (var s in rb.GetComponentsInChildren<UnityEngine.AudioSource>())
                {
                    // The mod's own sound source is never muted.
                    if (s == null || s == _sfx) continue;
                    now.Add(s);
                }
            }
            // Not everything that emits sound is a physics object (ambience, radio), so also
            // sweep every AudioSource in the scene. This only runs while the zone is up.
            try
            {
                foreach (var s in UnityEngine.Object.FindObjectsOfType<UnityEngine.AudioSource>())
                {
                    if (s == null || s == _sfx) continue;
                    UnityEngine.Vector3 to = s.transform.position - _muteCenter;
                    if (to.sqrMagnitude <= rz) now.Add(s);
                }
            }
            catch (System.Exception ex)
            {
                if (!_loggedMuteError)
                {
                    _loggedMuteError = true;
                    LoggerInstance.Warning("Mute zone: scene-wide audio scan unavailable (" + ex.Message + "), using nearby objects only.");
                }
            }

            foreach (var s in now)
            {
                // A source the zone finds already muted (by the remote's Mute mode, say) stays muted
                // when RestoreSource gives it back.
                if (s.mute && !_zoneVolumes.ContainsKey(s)) _zonePreMuted.Add(s);
                // Only the first volume seen is kept; later scans find volume 0 and must not
                // overwrite it.
                if (!_zoneVolumes.ContainsKey(s)) _zoneVolumes[s] = s.volume;
                s.mute = true;
                s.volume = 0f;      // some ambient AudioSources ignore the mute flag, volume 0 doesn't.
                _zoneMuted.Add(s);
            }

            // restore anything muted that left the radius (or was destroyed)
            System.Collections.Generic.List<UnityEngine.AudioSource> gone = new System.Collections.Generic.List<UnityEngine.AudioSource>();
            // Sources not found this scan, or destroyed, get their volume and mute flag back and
            // leave all three records.
            foreach (var s in _zoneMuted)
            {
                if (s == null || !now.Contains(s)) gone.Add(s);
            }
            foreach (var s in gone)
            {
                RestoreSource(s);
                _zoneMuted.Remove(s);
                _zoneVolumes.Remove(s);
                _zonePreMuted.Remove(s);
            }

            if (_zoneMuted.Count != _lastMuteCount)
            {
                _lastMuteCount = _zoneMuted.Count;
                LoggerInstance.Msg($"Mute zone: {_zoneMuted.Count} audio sources silenced");
            }
        }

        /// <summary>
        /// Mute goes back to whether the zone found the source already muted, and the volume to the
        /// value saved on first capture.
        /// </summary>
        private void RestoreSource(UnityEngine.AudioSource src)
        {
            if (src == null) return;
            src.mute = _zonePreMuted.Contains(src);
            float prev;
            if (_zoneVolumes.TryGetValue(src, out prev)) src.volume = prev;
        }

        // -------------------------
        //   Product placement: a rotating wall of TV screens
        // -------------------------
        private void BuildWall()
        {
            // Eight TVs without colliders; UpdateTvWall positions them every frame.
            _tvWall.Clear();
            for (int i = 0; i < 8; i++)
                _tvWall.Add(MakePrim(UnityEngine.PrimitiveType.Cube, "PuzzleWallTV" + i, new UnityEngine.Vector3(1.2f, 0.7f, 0.1f), UnityEngine.Color.magenta));
        }

        /// <summary>
        /// Turning on fixes the centre 1.5 m above the ground under the aim point or the feet;
        /// turning off only hides the TVs. Both states are sent to other players.
        /// </summary>
        private void ToggleTvWall()
        {
            _wallOn = !_wallOn;
            if (_wallOn)
            {
                UnityEngine.Vector3 at = _wallAtAim ? LookPoint() : PlayerFeet();
                // With no ground within reach, the point itself is used.
                _wallCenter = GroundBelow(at, at) + UnityEngine.Vector3.up * 1.5f;
                _wallCenterSet = true;
                if (_tvWall.Count == 0 || _tvWall[0] == null) BuildWall();
                UsePower("TVWall");
            }
            foreach (var tv in _tvWall)
                if (tv != null) tv.SetActive(_wallOn);
            Fx(new FxEvent { Kind = FxKind.TvWall, On = _wallOn, A = _wallCenter });
        }

        /// <summary>
        /// Rebuilds the TVs if they were lost, then turns the ring 15° a real second, with the TVs
        /// spread evenly around a 3 m circle, bobbing and facing the centre.
        /// </summary>
        private void UpdateTvWall(float dt)
        {
            if (!_wallOn || !_wallCenterSet) return;
            if (_tvWall.Count == 0 || _tvWall[0] == null) BuildWall();
            _wallAngle += dt * 15f;
            UnityEngine.Vector3 center = _wallCenter;
            for (int i = 0; i < _tvWall.Count; i++)
            {
                UnityEngine.GameObject tv = _tvWall[i];
                if (tv == null) continue;
                tv.SetActive(true);
                float a = (_wallAngle + i * (360f / _tvWall.Count)) * UnityEngine.Mathf.Deg2Rad;
                UnityEngine.Vector3 pos = center + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a), 0f, UnityEngine.Mathf.Sin(a)) * 3f
                    + UnityEngine.Vector3.up * UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime + i) * 0.2f;
                tv.transform.position = pos;
                UnityEngine.Vector3 dir = center - pos;
                if (dir.sqrMagnitude > 0.01f) tv.transform.rotation = UnityEngine.Quaternion.LookRotation(dir);
                UnityEngine.Renderer r = tv.GetComponent<UnityEngine.Renderer>();
                if (r != null)
                {
                    float pulse = 0.5f + 0.5f * UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 10f + i * 1.3f);
                    r.material.color = UnityEngine.Color.Lerp(UnityEngine.Color.magenta, UnityEngine.Color.cyan, pulse);
                }
            }
        }

        // -------------------------
        //   Product placement: two portal TVs that walk you to each other
        // -------------------------
        private void PlacePortal()
        {
            // Alternates between A and B on each use, moving the portal whose turn it is to the
            // floor under the aim point, turned to face the player horizontally.
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return;
            UnityEngine.Vector3 floor = GroundBelow(LookPoint());

            bool onA = _portalNext == 0;
            UnityEngine.GameObject portal = onA ? _portalA : _portalB;
            if (portal == null)
            {
                portal = MakePrim(UnityEngine.PrimitiveType.Cube, onA ? "PuzzlePortalA" : "PuzzlePortalB",
                    new UnityEngine.Vector3(1.2f, 1.8f, 0.15f), onA ? UnityEngine.Color.cyan : new UnityEngine.Color(1f, 0.5f, 0f));
                if (onA) _portalA = portal; else _portalB = portal;
            }
            portal.SetActive(true);
            // 0.9 m up is half the 1.8 m height, so the portal stands on the floor.
            portal.transform.position = floor + UnityEngine.Vector3.up * 0.9f;
            UnityEngine.Vector3 toward = PlayerFeet() - floor;   // portal faces you
            toward.y = 0f;
            // Placing it where the player stands leaves no horizontal direction, so it faces back
            // along the camera instead.
            if (toward.sqrMagnitude < 0.01f) toward = -cam.transform.forward;
            portal.transform.rotation = UnityEngine.Quaternion.LookRotation(toward.normalized);

            if (onA) _portalFloorA = floor; else _portalFloorB = floor;
            _portalNext = 1 - _portalNext;
            // A one-second pause before portals can teleport.
            _portalCooldown = 1f;
            // Other players receive which portal it is (N), its floor point and its facing.
            Fx(new FxEvent { Kind = FxKind.Portal, On = true, N = (byte)(onA ? 0 : 1), A = floor, B = portal.transform.forward });
            UsePower("Portal");
        }

        /// <summary>
        /// Hides both portals and starts the next placement from A again; other players are told to
        /// remove theirs.
        /// </summary>
        private void RemovePortals()
        {
            if (_portalA != null) _portalA.SetActive(false);
            if (_portalB != null) _portalB.SetActive(false);
            _portalNext = 0;
            Fx(new FxEvent { Kind = FxKind.Portal, On = false });
        }

        /// <summary>
        /// Within 0.8 m horizontally and 1.4 m vertically of the portal's centre.
        /// </summary>
        private bool NearPortal(UnityEngine.Vector3 head, UnityEngine.GameObject portal)
        {
            UnityEngine.Vector3 p = head - portal.transform.position;
            float height = UnityEngine.Mathf.Abs(p.y);
            p.y = 0f;
            return p.magnitude < 0.8f && height < 1.4f;
        }

        /// <summary>
        /// Needs both portals placed and visible. Stepping into one sends the player 1.2 m in front
        /// of the other's floor point, on the side that faced the player when it was placed and
        /// outside its 0.8 m reach.
        /// </summary>
        private void UpdatePortals(float dt)
        {
            _portalCooldown -= dt;
            if (_portalCooldown > 0f) return;
            if (_portalA == null || _portalB == null || !_portalA.activeSelf || !_portalB.activeSelf) return;
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return;
            UnityEngine.Vector3 head = cam.transform.position;
            UnityEngine.GameObject other = null;
            UnityEngine.Vector3 otherFloor = UnityEngine.Vector3.zero;
            if (NearPortal(head, _portalA)) { other = _portalB; otherFloor = _portalFloorB; }
            else if (NearPortal(head, _portalB)) { other = _portalA; otherFloor = _portalFloorA; }
            if (other == null) return;
            try
            {
                BoneLib.Player.RigManager.Teleport(otherFloor + other.transform.forward * 1.2f, true);
                // A 1.5 s cooldown, so arriving doesn't trigger the way back.
                _portalCooldown = 1.5f;
            }
            catch (System.Exception e) { LoggerInstance.Error("Portal teleport failed: " + e.Message); }
        }

        // -------------------------
        //   Spotlight (scene lighting from your aim)
        // -------------------------
        private void UpdateSpot()
        {
            // When switched off the light is hidden and a single "off" message goes out; when on,
            // the light is made once, placed from the chosen mode each frame, and rebroadcast
            // every 0.15 s.
            if (!_spotOn)
            {
                if (_spotObj != null) _spotObj.SetActive(false);
                if (_spotWasOn)
                {
                    _spotWasOn = false;
                    Fx(new FxEvent { Kind = FxKind.Spot, On = false });
                }
                return;
            }
            if (_spotObj == null)
            {
                _spotObj = new UnityEngine.GameObject("PuzzlevisionSpot");
                _spotLight = _spotObj.AddComponent<UnityEngine.Light>();
                _spotLight.type = UnityEngine.LightType.Spot;
                _spotLight.shadows = UnityEngine.LightShadows.None;    // every spotlight's shadow map is a frame-rate tax
                _spotLight.color = new UnityEngine.Color(1f, 0.93f, 0.78f);
            }
            _spotObj.SetActive(true);
            _spotLight.intensity = _spotIntensity;
            _spotLight.spotAngle = _spotAngle;
            UnityEngine.Vector3 pos, dir;
            bool smooth = false;
            switch (_spotMode)
            {
                case SpotMode.Musical:
                    // Parked above your head, pointing straight down.
                    pos = PlayerFeet() + UnityEngine.Vector3.up * _spotHeight;
                    dir = UnityEngine.Vector3.down;
                    // The range reaches 4 m past the height of the light.
                    _spotLight.range = _spotHeight + 4f;
                    smooth = true;
                    break;
                case SpotMode.Headlamp:
                    UnityEngine.Camera cam = UnityEngine.Camera.main;
                    if (cam == null) return;
                    pos = cam.transform.position;
                    dir = cam.transform.forward;
                    _spotLight.range = 35f;
                    break;
                case SpotMode.LeftHand:
                    if (!GetAimRayFrom(AimSource.LeftHand, out pos, out dir)) return;
                    _spotLight.range = 35f;
                    break;
                case SpotMode.RightHand:
                    if (!GetAimRayFrom(AimSource.RightHand, out pos, out dir)) return;
                    _spotLight.range = 35f;
                    break;
                default:
                    if (!GetAimRay(out pos, out dir)) return;
                    _spotLight.range = 35f;
                    break;
            }
            if (smooth)
            {
                float dt = UnityEngine.Time.unscaledDeltaTime;
                // ease toward the spot above you so it doesn't jitter
                float k = 1f - UnityEngine.Mathf.Exp(-6f * dt);
                pos = UnityEngine.Vector3.Lerp(_spotObj.transform.position, pos, k);
            }
            _spotObj.transform.position = pos;
            _spotObj.transform.rotation = UnityEngine.Quaternion.LookRotation(dir);

            _spotSendTimer -= UnityEngine.Time.unscaledDeltaTime;
            if (_spotSendTimer <= 0f)
            {
                _spotSendTimer = 0.15f;     // non-reliable updates, so keep re-sending while it's on
                _spotWasOn = true;
                Fx(new FxEvent { Kind = FxKind.Spot, On = true, A = pos, B = dir, F = _spotAngle, F2 = _spotIntensity, Unreliable = true });
            }
        }

        // -------------------------
        //   Props department
        // -------------------------
        private void SpawnProp(UnityEngine.PrimitiveType type, UnityEngine.Vector3 scale, float mass, UnityEngine.Color color)
        {
            // Creates a primitive with a rigid body 1.5 m in front of the camera and 0.2 m up, at
            // a random rotation, on the layer of a loose body nearby.
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null)
            {
                LoggerInstance.Warning("Props: no camera found");
                return;
            }
            try
            {
                UnityEngine.GameObject obj = UnityEngine.GameObject.CreatePrimitive(type);
                obj.name = "PuzzleProp";
                obj.transform.localScale = scale;
                obj.transform.position = cam.transform.position + cam.transform.forward * 1.5f + UnityEngine.Vector3.up * 0.2f;
                obj.transform.rotation = UnityEngine.Random.rotation;
                // match what's around it in the scene, so it behaves like the scene's own objects
                obj.layer = PropLayer();
                UnityEngine.Renderer r = obj.GetComponent<UnityEngine.Renderer>();
                if (r != null)
                {
                    UnityEngine.Shader sh = UnityEngine.Shader.Find("Unlit/Color");
                    if (sh == null) sh = UnityEngine.Shader.Find("Sprites/Default");
                    if (sh != null) r.material = new UnityEngine.Material(sh);
                    r.material.color = color;
                    r.enabled = true;
                }
                UnityEngine.Rigidbody rb = obj.AddComponent<UnityEngine.Rigidbody>();
                rb.mass = mass;
                rb.useGravity = true;
                rb.isKinematic = false;
                // Continuous dynamic collision helps a fast-thrown prop avoid passing through thin
                // geometry.
                rb.collisionDetectionMode = UnityEngine.CollisionDetectionMode.ContinuousDynamic;
                _props.Add(obj);
                LoggerInstance.Msg("Spawned " + type + " prop (layer " + obj.layer + ")");
            }
            catch (System.Exception e) { LoggerInstance.Error("Prop spawn failed: " + e); }
        }

        private void ClearProps()
        {
            foreach (var p in _props)
                if (p != null) UnityEngine.Object.Destroy(p);
            _props.Clear();
        }

        /// <summary>
        /// Plays only while the sound effect is on.
        /// </summary>
        private void Groan()
        {
            PlaySfx(false, false);
        }

        // Player's feet: the ground under the camera, or 1.6 m below it.
        private UnityEngine.Vector3 PlayerFeet()
        {
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null)
            {
                Il2CppSLZ.Marrow.RigManager rig = BoneLib.Player.RigManager;
                return rig == null ? UnityEngine.Vector3.zero : rig.transform.position;
            }
            UnityEngine.Vector3 head = cam.transform.position;
            // The ray starts 0.2 m above the head and runs 8 m down, so it finds floor up to 7.8 m
            // below the head.
            return GroundBelow(head, head + UnityEngine.Vector3.down * 1.6f);
        }

        private UnityEngine.Vector3 GroundBelow(UnityEngine.Vector3 p)
        {
            return GroundBelow(p, p);
        }

        // Nearest ground under p; the fallback when there's nothing to stand on there is
        // the caller's own choice.
        private UnityEngine.Vector3 GroundBelow(UnityEngine.Vector3 p, UnityEngine.Vector3 fallback)
        {
            float best = float.MaxValue;
            UnityEngine.Vector3 point = fallback;
            // Nearest hit below, ignoring the player's own colliders.
            foreach (var hit in UnityEngine.Physics.RaycastAll(p + UnityEngine.Vector3.up * 0.2f, UnityEngine.Vector3.down, 8f))
            {
                if (hit.collider == null || IsPlayerBody(hit.collider.transform)) continue;
                if (hit.distance >= best) continue;
                best = hit.distance;
                point = hit.point;
            }
            return point;
        }

        // Layer of a loose body near you, for spawned props; 0 if there is none.
        private int PropLayer()
        {
            UnityEngine.Vector3 center;
            if (BurstOrigin(out center))
            {
                foreach (var rb in NearbyBodies(center, 30f))
                {
                    if (rb != null) return rb.gameObject.layer;
                }
            }
            return 0;
        }

        /// <summary>
        /// 24 small cubes without colliders, 15° apart on a horizontal circle at the centre's
        /// height; the old ring is removed first.
        /// </summary>
        private void RebuildRing(System.Collections.Generic.List<UnityEngine.GameObject> ring, UnityEngine.Vector3 center, float radius, UnityEngine.Color color, string name)
        {
            ClearRing(ring);
            const int segments = 24;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * UnityEngine.Mathf.PI * 2f / segments;
                UnityEngine.GameObject seg = MakePrim(UnityEngine.PrimitiveType.Cube, name, UnityEngine.Vector3.one * 0.12f, color);
                seg.transform.position = center + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0f, UnityEngine.Mathf.Sin(angle)) * radius;
                ring.Add(seg);
            }
        }

        private void ClearRing(System.Collections.Generic.List<UnityEngine.GameObject> ring)
        {
            foreach (var seg in ring)
                if (seg != null) UnityEngine.Object.Destroy(seg);
            ring.Clear();
        }

        // -------------------------
        //   Sound files
        // -------------------------
        // Drop WAVs into <game>/UserData/Puzzlevision/ and they replace the generated sounds.
        // Reads plain 16-bit PCM / 32-bit float WAV by hand.
        private UnityEngine.AudioClip LoadWav(string path)
        {
            byte[] data = System.IO.File.ReadAllBytes(path);
            // Anything under 44 bytes is rejected outright.
            if (data.Length < 44) return null;

            int format = 0, channels = 0, rate = 0, bits = 0;
            int dataOff = -1, dataLen = 0;
            // Chunks start after the 12-byte RIFF header; each is a 4-character id, a 32-bit size
            // and then the payload.
            int pos = 12;
            while (pos + 8 <= data.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(data, pos, 4);
                int size = System.BitConverter.ToInt32(data, pos + 4);
                // A negative size can't be skipped, so a damaged chunk ends the scan.
                if (size < 0) break;
                int start = pos + 8;
                if (id == "fmt ")
                {
                    format = System.BitConverter.ToInt16(data, start);
                    channels = System.BitConverter.ToInt16(data, start + 2);
                    rate = System.BitConverter.ToInt32(data, start + 4);
                    // Format tag at offset 0, channels at 2, sample rate at 4 and bits per sample
                    // at 14 of the fmt chunk.
                    bits = System.BitConverter.ToInt16(data, start + 14);
                }
                else if (id == "data")
                {
                    dataOff = start;
                    // The data length is cut to the bytes actually present in the file.
                    dataLen = System.Math.Min(size, data.Length - start);
                    break;
                }
                // Chunks are padded to an even length, so an odd size skips one extra byte.
                pos = start + size + (size & 1);
            }
            // Nothing is usable without a data chunk, a channel count and a rate.
            if (dataOff < 0 || channels < 1 || rate <= 0) return null;

            float[] samples;
            if (format == 1 && bits == 16)
            {
                // 16-bit samples are divided by 32768 to land in -1 to 1.
                int n = dataLen / 2;
                samples = new float[n];
                for (int i = 0; i < n; i++)
                    samples[i] = System.BitConverter.ToInt16(data, dataOff + i * 2) / 32768f;
            }
            else if (format == 3 && bits == 32)
            {
                int n = dataLen / 4;
                samples = new float[n];
                for (int i = 0; i < n; i++)
                    samples[i] = System.BitConverter.ToSingle(data, dataOff + i * 4);
            }
            else
            {
                LoggerInstance.Warning($"Sound file {path}: only 16-bit PCM or 32-bit float WAV is supported (found format {format}, {bits}-bit).");
                return null;
            }

            // Samples are interleaved, so frames are the samples per channel; 88200 stereo samples
            // make 44100 frames.
            int frames = samples.Length / channels;
            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(path), frames, channels, rate, false);
            clip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(samples), 0);
            return clip;
        }

        // Load the first file it finds: laugh.wav / applause.wav / cheer.wav for applause, groan.wav / boo.wav for the groan.
        private UnityEngine.AudioClip TryLoadSfxFile(string[] names)
        {
            // The first listed file that exists and decodes wins; a file that fails to decode
            // falls through to the next name.
            if (string.IsNullOrEmpty(_sfxDir)) return null;
            foreach (string n in names)
            {
                string p = System.IO.Path.Combine(_sfxDir, n);
                if (System.IO.File.Exists(p))
                {
                    UnityEngine.AudioClip c = LoadWav(p);
                    if (c != null)
                    {
                        LoggerInstance.Msg("Loaded custom sound: " + p);
                        return c;
                    }
                }
            }
            return null;
        }

        // -------------------------
        //   Sound effects (generated, no asset files needed)
        // -------------------------
        private UnityEngine.AudioClip MakeCheerClip()
        {
            // ~1.4s of noisy applause: sharp attack, long tail off.
            const int sr = 44100;
            // 61740 mono samples at 44.1 kHz.
            int n = (int)(sr * 1.4f);
            float[] d = new float[n];
            // Fixed seed, so the noise comes out the same every time.
            System.Random rnd = new System.Random(7);
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // Linear rise over the first 5% (70 ms), then a curved fall to silence.
                float env = t < 0.05f ? t / 0.05f : UnityEngine.Mathf.Pow(1f - (t - 0.05f) / 0.95f, 1.3f);
                float warble = 0.6f + 0.4f * UnityEngine.Mathf.Sin(i * 0.0015f);
                d[i] = (float)(rnd.NextDouble() * 2 - 1) * env * warble * 0.9f;
            }
            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create("cheer", n, 1, sr, false);
            clip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(d), 0);
            return clip;
        }

        private UnityEngine.AudioClip MakeGroanClip()
        {
            // ~0.9s low descending growl rather than a soft tone.
            const int sr = 44100;
            // 39690 mono samples at 44.1 kHz.
            int n = (int)(sr * 0.9f);
            float[] d = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float freq = UnityEngine.Mathf.Lerp(220f, 80f, t);
                // Phase is accumulated, so the pitch can slide from 220 to 80 Hz without jumps in
                // the wave.
                phase += 2f * UnityEngine.Mathf.PI * freq / sr;
                // A second harmonic at half strength on top of the base tone.
                float wave = UnityEngine.Mathf.Sin(phase) + 0.5f * UnityEngine.Mathf.Sin(phase * 2f);
                d[i] = wave * (1f - t) * 0.6f * (0.8f + 0.2f * UnityEngine.Mathf.Sin(i * 0.01f));
            }
            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create("groan", n, 1, sr, false);
            clip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(d), 0);
            return clip;
        }

        private bool EnsureSfxSource()
        {
            if (_sfx != null) return true;
            // Own little host object, so audio never depends on a game component being present.
            UnityEngine.GameObject host = new UnityEngine.GameObject("PuzzlevisionSFX");
            // Kept across scene loads, which is why the scene reset leaves _sfx alone.
            UnityEngine.Object.DontDestroyOnLoad(host);
            _sfx = host.AddComponent<UnityEngine.AudioSource>();
            _sfx.playOnAwake = false;
            // Fully 2D, so it plays at the same loudness wherever the player is.
            _sfx.spatialBlend = 0f;
            _sfx.volume = 1f;
            // Priority 0 is the highest, so it is the last to be dropped when many sources play.
            _sfx.priority = 0;
            return _sfx != null;
        }

        /// <summary>
        /// force comes from the test buttons: it plays even with the effect off and logs what
        /// played. Files are looked up once per kind; otherwise the generated clip is built once
        /// and reused.
        /// </summary>
        private void PlaySfx(bool cheer, bool force)
        {
            if (!force && !_sfxOn) return;
            try
            {
                if (!EnsureSfxSource())
                {
                    LoggerInstance.Warning("Sound: couldn't create an audio source");
                    return;
                }

                UnityEngine.AudioClip clip;
                string source;
                if (cheer)
                {
                    if (!_triedCheerFile) { _triedCheerFile = true; _cheerFile = TryLoadSfxFile(new string[] { "laugh.wav", "applause.wav", "cheer.wav" }); }
                    if (_cheerFile != null) { clip = _cheerFile; source = "from file"; }
                    else { if (_applauseClip == null) _applauseClip = MakeCheerClip(); clip = _applauseClip; source = "generated"; }
                }
                else
                {
                    if (!_triedGroanFile) { _triedGroanFile = true; _groanFile = TryLoadSfxFile(new string[] { "groan.wav", "boo.wav" }); }
                    if (_groanFile != null) { clip = _groanFile; source = "from file"; }
                    else { if (_groanClip == null) _groanClip = MakeGroanClip(); clip = _groanClip; source = "generated"; }
                }
                _sfx.PlayOneShot(clip, 1f);
                if (force) LoggerInstance.Msg("Played " + (cheer ? "cheer" : "groan") + " sound (" + source + ", " + clip.length.ToString("0.0") + "s)");
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged.
                if (!_loggedSfxError) { _loggedSfxError = true; LoggerInstance.Error("Sound failed: " + e); }
            }
        }

        // The whole object a body belongs to; a small group counts as just the body itself.
        private UnityEngine.GameObject CharacterRoot(UnityEngine.Rigidbody rb)
        {
            UnityEngine.GameObject root = ZapRoot(rb);
            // Fewer than 6 bodies under the candidate root means only the hit body's own object is
            // used; a 20-part ragdoll gives the ragdoll root.
            if (root.GetComponentsInChildren<UnityEngine.Rigidbody>().Length < 6) return rb.gameObject;
            return root;
        }

        // ==============================================================
        //  Colour swap
        // ==============================================================
        private void TintRenderer(UnityEngine.Renderer r, UnityEngine.Color c)
        {
            // Saves the shared materials on the first tint only, so restore returns to the real
            // originals. Reading materials gives per-renderer copies, tinted through _BaseColor
            // and _Color; a copy with neither is replaced by a flat-colour material, and only then
            // is the array written back.
            if (r == null) return;
            if (!_origMats.ContainsKey(r)) _origMats[r] = r.sharedMaterials;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Material> mats = r.materials;
            bool any = false;
            for (int i = 0; i < mats.Length; i++)
            {
                UnityEngine.Material m = mats[i];
                if (m == null) continue;
                bool didTint = false;
                if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", c); didTint = true; }
                if (m.HasProperty("_Color")) { m.SetColor("_Color", c); didTint = true; }
                if (!didTint)
                {
                    // No recognised colour property - swap the whole material for a flat colour,
                    // and put the original back on restore.
                    if (_flatShader == null)
                    {
                        _flatShader = UnityEngine.Shader.Find("Unlit/Color");
                        if (_flatShader == null) _flatShader = UnityEngine.Shader.Find("Sprites/Default");
                    }
                    if (_flatShader != null)
                    {
                        UnityEngine.Material nm = new UnityEngine.Material(_flatShader);
                        nm.color = c;
                        mats[i] = nm;
                        any = true;
                    }
                }
            }
            if (any) r.materials = mats;
        }

        /// <summary>
        /// Gives each renderer its saved shared materials and forgets them all.
        /// </summary>
        private void RestoreColors()
        {
            foreach (var kv in _origMats)
            {
                if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            }
            _origMats.Clear();
        }

        // ==============================================================
        //  Spin
        // ==============================================================
        // Turns the whole object one full turn around its centre, then leaves it where it ended up.
        private void StartSpin(UnityEngine.Rigidbody rb)
        {
            // An object already spinning is ignored; the centre is fixed at start and doesn't
            // follow the object.
            UnityEngine.GameObject root = CharacterRoot(rb);
            foreach (var s in _spins) if (s.Root == root) return;

            Unfreeze(rb);
            SpinRec rec = new SpinRec { Root = root, Duration = UnityEngine.Mathf.Max(0.2f, _spinTime) };
            // The centre is the average position of all its bodies.
            UnityEngine.Vector3 sum = UnityEngine.Vector3.zero;
            foreach (var b in root.GetComponentsInChildren<UnityEngine.Rigidbody>())
            {
                if (b == null) continue;
                rec.Bodies.Add(b);
                sum += b.position;
            }
            if (rec.Bodies.Count == 0) rec.Bodies.Add(rb);
            if (sum == UnityEngine.Vector3.zero) sum = rb.position * rec.Bodies.Count;   // lone body is its own center
            rec.Center = sum / rec.Bodies.Count;
            _spins.Add(rec);
        }

        /// <summary>
        /// Each frame turns every body by its share of 360° about the vertical through the centre;
        /// 0.8 s at 60 fps is 7.5° a frame.
        /// </summary>
        private void UpdateSpins(float dt)
        {
            for (int i = _spins.Count - 1; i >= 0; i--)
            {
                SpinRec s = _spins[i];
                if (s.Root == null) { _spins.RemoveAt(i); continue; }
                float step = 360f * dt / s.Duration;
                // The last step is trimmed so the total comes to exactly 360°.
                if (s.Done + step > 360f) step = 360f - s.Done;
                UnityEngine.Quaternion rot = UnityEngine.Quaternion.AngleAxis(step, UnityEngine.Vector3.up);
                foreach (var b in s.Bodies)
                {
                    if (b == null) continue;
                    b.position = s.Center + rot * (b.position - s.Center);
                    b.rotation = rot * b.rotation;
                    b.velocity = UnityEngine.Vector3.zero;
                    b.angularVelocity = UnityEngine.Vector3.zero;
                }
                s.Done += step;
                // A small tolerance for the float sum.
                if (s.Done >= 359.99f)
                    _spins.RemoveAt(i);
            }
        }

        // ==============================================================
        //  Hold-to-telekinesis
        // ==============================================================

        // True while a learned button is down (a ...Down method is read through its held form when there is one).
        private bool BindingHeld(string bind)
        {
            object ctrl = bind[0] == 'L' ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
            if (ctrl == null) return false;
            string method = bind.Substring(2);
            // "R:GetPrimaryInteractionButtonDown" is read as GetPrimaryInteractionButton when that
            // method exists; otherwise the Down method itself is read.
            if (method.EndsWith("Down")) { string held = method.Substring(0, method.Length - 4); if (ctrl.GetType().GetMethod(held, System.Type.EmptyTypes) != null) method = held; }
            return ReadBool(ctrl, method);
        }

        // ---- both hands ----
        // With both hands in use, right is the main remote and left is the second one
        // (its own mode, its own grab).

        // ---- which hand each piece of machinery fires from ----
        private AimSource AimSourceFor(int slot)
        {
            // Slot 1 is always the left hand; slot 0 follows FireRemote's rule.
            if (slot == 1) return AimSource.LeftHand;
            return _dualHands ? AimSource.RightHand : _aimSource;
        }

        /// <summary>
        /// Left mode for slot 1, main mode for slot 0.
        /// </summary>
        private RemoteMode ModeFor(int slot)
        {
            return slot == 1 ? _leftMode : _mode;
        }

        /// <summary>
        /// Same wrap-around as CycleMode, applied to the left remote's mode.
        /// </summary>
        private void CycleLeftMode()
        {
            _leftMode = (RemoteMode)(((int)_leftMode + 1) % System.Enum.GetValues(typeof(RemoteMode)).Length);
            LoggerInstance.Msg("Left remote mode: " + _leftMode);
        }

        // ---- arming a grab ----
        // Grab on press, release on release.
        private void TkGrab(int slot, UnityEngine.Rigidbody rb, float dist)
        {
            Unfreeze(rb);                       // a frozen body can't be moved
            _magnets.Remove(rb);                // telekinesis takes over from the magnet
            _tk[slot].Target = rb;
            _tk[slot].Dist = dist;
        }

        /// <summary>
        /// Clears the target and the held flag together, so the next press can grab again.
        /// </summary>
        private void TkRelease(int slot)
        {
            _tk[slot].Target = null;
            _tk[slot].HeldByInput = false;
        }

        /// <summary>
        /// Used by the menu, scene load and Reset Reality.
        /// </summary>
        private void TkReleaseAll() { TkRelease(0); TkRelease(1); }

        // Held trigger on the hand this slot aims from.
        private bool TriggerHeld(int slot)
        {
            object ctrl = AimSourceFor(slot) == AimSource.LeftHand ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
            if (ctrl == null) return false;
            return ReadBool(ctrl, "GetPrimaryInteractionButton");
        }

        // ---- starting / stopping the grab ----
        private void UpdateTelekinesisInput()
        {
            // Slot 1 is handled only with both hands on.
            UpdateTkSlot(0, "tk");
            if (_dualHands) UpdateTkSlot(1, "tkL");
            else if (_tk[1].Target != null || _tk[1].HeldByInput) TkRelease(1);   // one hand turned off mid-hold
        }

        /// <summary>
        /// A slot is active when its mode is Telekinesis (held with the primary button) or its
        /// quick button is learned (held with that button). Holding grabs the nearest body along
        /// the aim once, at its distance clamped to 1–25 m; letting go releases it.
        /// </summary>
        private void UpdateTkSlot(int slot, string quickAction)
        {
            TkSlot tk = _tk[slot];
            bool can = false, held = false;
            if (ModeFor(slot) == RemoteMode.Telekinesis) { can = true; held = TriggerHeld(slot); }
            string bind;
            if (_extraBinds.TryGetValue(quickAction, out bind) && bind.Length > 0)     // learned quick button
            {
                can = true;
                held |= BindingHeld(bind);
            }
            // Not held, or not allowed: a grab made by input ends here.
            if (!can || !held) { if (tk.HeldByInput) TkRelease(slot); return; }
            UnityEngine.Rigidbody rb;
            float dist;
            if (tk.Target == null && AimPick(AimSourceFor(slot), out rb, out dist))
            {
                TkGrab(slot, rb, UnityEngine.Mathf.Clamp(dist, 1f, 25f));
                tk.HeldByInput = true;
            }
        }

        // ---- holding it near (+ where you aim) ----
        private void FixedTelekinesis()
        {
            // Each step sets the held body's velocity toward its point on the aim ray at 12 times
            // the offset, so 0.5 m away gives 6 m/s. The cap is 30 m/s, rising to 52.5 at five
            // stars.
            for (int slot = 0; slot < 2; slot++)
            {
                TkSlot tk = _tk[slot];
                if (tk.Target == null) continue;
                // An inactive target, such as a zapped object, is dropped.
                if (!tk.Target.gameObject.activeInHierarchy) { tk.Target = null; continue; }
                UnityEngine.Vector3 origin, dir;
                if (!GetAimRayFrom(AimSourceFor(slot), out origin, out dir)) continue;
                UnityEngine.Vector3 to = origin + dir * tk.Dist - tk.Target.position;
                float maxSpeed = 30f * UnityEngine.Mathf.Max(1f, PowerMult * 0.5f);
                tk.Target.velocity = UnityEngine.Vector3.ClampMagnitude(to * 12f, maxSpeed);
                tk.Target.angularVelocity *= 0.9f;
            }
        }
    }
}

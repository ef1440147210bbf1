/*
 * Declares each tunable setting of the plugin as a BepInEx ConfigEntry and creates them all in one
 * pass through Bind. Each property starts out null. Bind gives it its entry by calling
 * ConfigFile.Bind with a section, a key, a default and a description. Most number entries also get
 * an AcceptableValueRange, and the monitor side gets an AcceptableValueList, which BepInEx uses to
 * keep stored values within bounds. Readers get the live value through an entry's Value, so Bind
 * has to run before any entry is read. Dev is the only member that copes with Bind not having run
 * yet.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace UniversalCartHitch.Configuration
{
    /// <summary>
    /// The setters are private, so Bind below is the only place where the entries are assigned. If
    /// Bind were called again, each property would be pointed at whatever entry the given
    /// ConfigFile hands back.
    /// </summary>
    internal static class PluginConfig
    {
        /// <summary>
        /// Bound as Debug/LogDetectedObjectsKey, not under this property's name, with F6 as the
        /// default. Its description marks it as developer-mode only.
        /// </summary>
        internal static ConfigEntry<KeyCode> DebugLogKey { get; private set; }
        /// <summary>
        /// Bound as Debug/DeveloperMode, default false. It is the one entry that Dev reads behind a
        /// null check, so asking Dev before Bind gives false rather than an exception.
        /// </summary>
        internal static ConfigEntry<bool> DeveloperMode { get; private set; }
        /// <summary>
        /// Debug/VerboseLogging, default false. It is a plain bool with no validator, so the only
        /// stored values are true or false.
        /// </summary>
        internal static ConfigEntry<bool> VerboseLogging { get; private set; }
        // Every developer/testing key checks this so normal players never trigger them.
        internal static bool Dev => DeveloperMode != null && DeveloperMode.Value;

        // --- Hitch ---
        internal static ConfigEntry<KeyCode>   HitchKey           { get; private set; }
        /// <summary>
        /// Connection distance in metres, 0.5 to 5, default 1.5. The two ends of the selected
        /// objects must be this close before a hitch can be made.
        /// </summary>
        internal static ConfigEntry<float>     ConnectRange       { get; private set; }
        /// <summary>
        /// Pointing reach, 1.5 to 12 m, default 4. Its floor equals ConnectRange's default, but the
        /// two are clamped separately, so ConnectRange can be set larger than this.
        /// </summary>
        internal static ConfigEntry<float>     InteractionRange   { get; private set; }
        /// <summary>
        /// Starting collider gap for a new hitch, 0.1 to 2 m, default 0.4. It is not checked
        /// against MaxHitchSpacing, whose floor is 0.5 m. A HitchGap of 1.5 can therefore be stored
        /// next to a MaxSpacing of 0.5.
        /// </summary>
        internal static ConfigEntry<float>     HitchGap           { get; private set; }
        /// <summary>
        /// Self-release distance, 2 to 20 m, default 4. The descriptions measure it between the two
        /// hitch points, while HitchGap is measured between colliders.
        /// </summary>
        internal static ConfigEntry<float>     BreakDistance      { get; private set; }

        // --- Hitch spacing adjustment ---
        // Hold a modifier while aiming at a hitch and scroll; the gap then
        // slides smoothly to its new length.
        internal static ConfigEntry<KeyCode>   SpacingModifierKey { get; private set; }
        /// <summary>
        /// Metres per scroll notch, 0.01 to 0.5, default 0.10. Example: lengthening a default 0.4 m
        /// gap to the default 2 m maximum takes 16 notches (1.6 / 0.1).
        /// </summary>
        internal static ConfigEntry<float>     SpacingStep        { get; private set; }
        /// <summary>
        /// Upper limit for a scrolled gap, 0.5 to 4 m, default 2. The description warns that long
        /// hitches swing more.
        /// </summary>
        internal static ConfigEntry<float>     MaxHitchSpacing    { get; private set; }
        /// <summary>
        /// Slide speed toward the new length, 0.1 to 3 m/s, default 0.6. One default 0.1 m notch
        /// therefore plays out in about 0.17 s (0.1 / 0.6).
        /// </summary>
        internal static ConfigEntry<float>     SpacingAdjustSpeed { get; private set; }

        // --- Debug test spawns ---
        internal static ConfigEntry<KeyCode>   StackerTestSpawnKey   { get; private set; }
        /// <summary>
        /// Debug/SpawnTestCubeKey, default F8. Across the spawn and test keys each of F2 to F12 is
        /// used once as a default: F2 kit, F3 test viewer, F4 test camera, F5 Huntsman, F6 log, F7
        /// stacker, F8 cube, F9 and F10 carts, F11 belt, F12 audio isolation.
        /// </summary>
        internal static ConfigEntry<KeyCode>   TestCubeSpawnKey      { get; private set; }
        /// <summary>
        /// Debug/CartCamAudioIsolationKey, default F12. The mode it cycles is described as lasting
        /// only for the session, and no entry in this class stores that mode.
        /// </summary>
        internal static ConfigEntry<KeyCode>   CamAudioIsolationKey  { get; private set; }
        /// <summary>
        /// Debug/SpawnBeltConnectorKey, default F11. Setting KeyCode.None is the documented way to
        /// switch this key off, and the same holds for the other spawn keys.
        /// </summary>
        internal static ConfigEntry<KeyCode>   BeltTestSpawnKey      { get; private set; }

        // --- Belt Connector shop ---
        internal static ConfigEntry<float> BeltPriceMin             { get; private set; }
        /// <summary>
        /// Prices are in thousands of dollars, so the defaults 9 and 18 give a band of $9,000 to
        /// $18,000. Min and max are each clamped to 1 to 200 on their own, and this class never
        /// checks that the minimum stays at or below the maximum.
        /// </summary>
        internal static ConfigEntry<float> BeltPriceMax             { get; private set; }
        /// <summary>
        /// Percent, 0 to 100, default 35. Per its description, the game's own rule for unaffordable
        /// items is applied before this chance.
        /// </summary>
        internal static ConfigEntry<float> BeltShopChance           { get; private set; }

        // --- Body-worn tow belt ---
        internal static ConfigEntry<float> BeltRemoveHoldTime       { get; private set; }
        /// <summary>
        /// Cosmetic offset, -0.3 to 0.3 m, default 0, measured from the harness's fitted waist
        /// position. The description says it only changes the local view.
        /// </summary>
        internal static ConfigEntry<float> BeltHarnessHeight        { get; private set; }
        /// <summary>
        /// Bound under the key HarnessSize. It is a scale against the fitted harness, 0.7 to 1.5,
        /// default 1.
        /// </summary>
        internal static ConfigEntry<float> BeltHarnessRadius        { get; private set; }
        /// <summary>
        /// Initial rope length, 0.5 to 10 m, default 2.5. Per the description the rope never starts
        /// shorter than the gap at hook-on, so hooking on at a 4 m gap gives a 4 m rope even with
        /// this default.
        /// </summary>
        internal static ConfigEntry<float> BeltRopeLength           { get; private set; }
        /// <summary>
        /// Shortest scrollable rope, 0.3 to 5 m, default 1.0.
        /// </summary>
        internal static ConfigEntry<float> BeltRopeMin              { get; private set; }
        /// <summary>
        /// Longest scrollable rope, 1 to 15 m, default 6. Min, max and starting length are clamped
        /// independently. A config can therefore hold RopeMinLength 5 with RopeMaxLength 1, or a
        /// RopeLength of 10 above a max of 6.
        /// </summary>
        internal static ConfigEntry<float> BeltRopeMax              { get; private set; }
        /// <summary>
        /// Metres per scroll notch, 0.05 to 1, default 0.25. Going from the default 1 m minimum to
        /// the default 6 m maximum takes 20 notches.
        /// </summary>
        internal static ConfigEntry<float> BeltRopeStep             { get; private set; }
        /// <summary>
        /// Per-second rate at which an overstretched rope closes the extra gap, 0.5 to 20, default
        /// 4. Higher values feel like a stiffer rope, and the host's value counts.
        /// </summary>
        internal static ConfigEntry<float> BeltPullStiffness        { get; private set; }
        /// <summary>
        /// Acceleration cap, 1 to 60 m/s per second, default 15. It limits how hard the rope can
        /// speed up the towed object, and the host's value counts.
        /// </summary>
        internal static ConfigEntry<float> BeltMaxPullAcceleration  { get; private set; }
        /// <summary>
        /// Bound as AutoUnhookDistance, measured in metres beyond the rope length, 1 to 30, default
        /// 5. With the default 2.5 m rope, the rope unhooks once the object is 7.5 m away, and the
        /// belt stays worn.
        /// </summary>
        internal static ConfigEntry<float> BeltBreakSlack           { get; private set; }
        /// <summary>
        /// Speed fraction lost per towed kilogram while the rope is tight, 0 to 0.5, default 0.04
        /// (4% per kg before strength upgrades). A value of 0 removes the weight slowdown.
        /// </summary>
        internal static ConfigEntry<float> BeltSlowdownPerKg        { get; private set; }
        /// <summary>
        /// Floor on the wearer's speed fraction, 0.1 to 1, default 0.45. Set to 1, the floor is
        /// normal speed, so SlowdownPerKg can no longer slow the wearer at all.
        /// </summary>
        internal static ConfigEntry<float> BeltMinSpeed             { get; private set; }
        // Height (m above feet) the rope leaves the wearer at when
        // the harness cannot be used - your own body in first
        // person, or an unloaded model.
        internal static ConfigEntry<float> BeltWaistHeight          { get; private set; }
        // How far ahead (s) the host guesses another player's
        // position when their rope pulls, to make up for network
        // delay. Host only.
        internal static ConfigEntry<float> BeltPredictionTime       { get; private set; }
        /// <summary>
        /// Debug/SpawnLargeCartKey, default F9. Its description limits it to the host or
        /// singleplayer.
        /// </summary>
        internal static ConfigEntry<KeyCode>   TestLargeCartSpawnKey { get; private set; }
        /// <summary>
        /// Debug/SpawnHuntsmanKey, default F5, for the host. It spawns a few metres in front of the
        /// player.
        /// </summary>
        internal static ConfigEntry<KeyCode>   TestHuntsmanSpawnKey  { get; private set; }

        // --- Huntsman head hanging ---
        internal static ConfigEntry<bool>      HangEnabled           { get; private set; }
        /// <summary>
        /// Metres above the floor, 1.5 to 15, default 6. A ceiling found higher than this counts as
        /// outdoors, and the head drops normally.
        /// </summary>
        internal static ConfigEntry<float>     HangMaxCeilingDistance { get; private set; }
        /// <summary>
        /// Height the hanging head is held at, 0.6 to 2.2 m above the floor, default 1.5. The
        /// description asks to keep it within a standing teammate's reach.
        /// </summary>
        internal static ConfigEntry<float>     HangHeadHeight        { get; private set; }
        /// <summary>
        /// Bound as Debug/HangingHeadMarkers, default false. Its description does not tie it to
        /// DeveloperMode, and a change shows on the next hanging head.
        /// </summary>
        internal static ConfigEntry<bool>      HangDebugVisuals      { get; private set; }

        // --- Cart CAM ---
        internal static ConfigEntry<int>   CamWidth        { get; private set; }
        /// <summary>
        /// Pixels, 48 to 768, default 240. Both range ends are 4:3 (64x48, 1024x768), as is the
        /// 320x240 default of 76,800 pixels. Width and height are clamped independently, though, so
        /// other aspect ratios can be stored.
        /// </summary>
        internal static ConfigEntry<int>   CamHeight       { get; private set; }
        /// <summary>
        /// Updates per second for a watched camera, 1 to 60, default 15, which is one update about
        /// every 67 ms.
        /// </summary>
        internal static ConfigEntry<float> CamViewerFps    { get; private set; }
        /// <summary>
        /// Bound as WideFieldOfView, 50 to 150 degrees, default 110. This is measured before the
        /// bulge crops the edges.
        /// </summary>
        internal static ConfigEntry<float> CamFieldOfView  { get; private set; }
        /// <summary>
        /// Bound as CrystalBallBulge, 0 (flat) to 100, default 70. The description puts the game's
        /// normal view at 30.
        /// </summary>
        internal static ConfigEntry<float> CamFisheye      { get; private set; }
        /// <summary>
        /// Bound as FisheyeZoom, 0.5 to 2, default 1. Above 1 hides the curved edges, below 1 shows
        /// more of them.
        /// </summary>
        internal static ConfigEntry<float> CamFisheyeScale { get; private set; }
        /// <summary>
        /// Bound as MonitorAudio, default true. Its description says only the local viewer hears
        /// this sound.
        /// </summary>
        internal static ConfigEntry<bool>  CamAudio        { get; private set; }
        /// <summary>
        /// Volume from 0 to 1.5, default 0.8. The range reaches above 1, so camera sound can be
        /// boosted, and 0 mutes it.
        /// </summary>
        internal static ConfigEntry<float> CamAudioVolume  { get; private set; }
        /// <summary>
        /// Radius in metres, 2 to 60, default 25. Each sound's own falloff still applies inside it.
        /// </summary>
        internal static ConfigEntry<float> CamAudioRange   { get; private set; }
        /// <summary>
        /// Integer cap, 1 to 64, default 24. When more sounds are in range, the nearest ones are
        /// kept.
        /// </summary>
        internal static ConfigEntry<int>   CamAudioMaxSounds { get; private set; }
        /// <summary>
        /// Bound as MonitorVoices, default true. Per the description the listener's own voice is
        /// never played back.
        /// </summary>
        internal static ConfigEntry<bool>  CamVoice        { get; private set; }
        /// <summary>
        /// Voice volume, 0 to 2, default 1. It is applied on top of MonitorVolume and the game's
        /// voice volume.
        /// </summary>
        internal static ConfigEntry<float> CamVoiceVolume  { get; private set; }
        /// <summary>
        /// Metres, 3 to 40, default 20. That is five metres shorter than MonitorRange's default.
        /// </summary>
        internal static ConfigEntry<float> CamVoiceRange   { get; private set; }
        /// <summary>
        /// Bound as CheapMicSound, default true. The Mic settings below set the shape of that
        /// effect.
        /// </summary>
        internal static ConfigEntry<bool>  CamMicEffect    { get; private set; }

        // --- Built world and the shop ---
        internal static ConfigEntry<float> KitPriceMin      { get; private set; }
        /// <summary>
        /// Thousands of dollars, so the defaults 25 and 40 give $25,000 to $40,000. As with the
        /// other shop items, min and max are each clamped to 1 to 200 without being compared.
        /// </summary>
        internal static ConfigEntry<float> KitPriceMax      { get; private set; }
        /// <summary>
        /// Percent, 0 to 100, default 25. At most one kit is offered per shop visit.
        /// </summary>
        internal static ConfigEntry<float> KitShopChance    { get; private set; }
        /// <summary>
        /// Metres, 1 to 4, default 2. This is how far away a held camera can be mounted on a
        /// surface.
        /// </summary>
        internal static ConfigEntry<float> KitMountReach    { get; private set; }
        /// <summary>
        /// Shelf box scale, 0.5 to 3, default 2.5. At 2.5 the 23 x 19 x 5 cm box becomes 57.5 x
        /// 47.5 x 12.5 cm, and the camera and tablet are not scaled.
        /// </summary>
        internal static ConfigEntry<float> KitPackageScale  { get; private set; }
        /// <summary>
        /// Debug/SpawnCartCamKitKey, default F2. Its description says the spawned kit is owned like
        /// a bought one.
        /// </summary>
        internal static ConfigEntry<KeyCode> KitSpawnKey    { get; private set; }

        /// <summary>
        /// High-pass corner, 20 to 1000 Hz, default 280. Its ceiling of 1000 lies below
        /// MicHighCut's floor of 1500, so whatever the config holds, the low cut always stays under
        /// the high cut.
        /// </summary>
        internal static ConfigEntry<float> CamMicLowCut     { get; private set; }
        /// <summary>
        /// Low-pass corner, 1500 to 12000 Hz, default 3400. With the defaults the camera audio
        /// keeps roughly 280 to 3400 Hz.
        /// </summary>
        internal static ConfigEntry<float> CamMicHighCut    { get; private set; }
        /// <summary>
        /// Boost in decibels around 1.8 kHz, 0 to 10, default 4. 1.8 kHz falls inside the default
        /// 280 to 3400 Hz band.
        /// </summary>
        internal static ConfigEntry<float> CamMicTinny      { get; private set; }
        /// <summary>
        /// Evening-out of loud and quiet sounds, 0 (none) to 1 (strong), default 0.5.
        /// </summary>
        internal static ConfigEntry<float> CamMicCompression { get; private set; }
        /// <summary>
        /// Grainy edge on louder sounds, 0 (clean) to 1 (rough), default 0.3.
        /// </summary>
        internal static ConfigEntry<float> CamMicGrit       { get; private set; }
        /// <summary>
        /// Background hiss level, 0 (none) to 1, default 0.15. The description calls it very quiet.
        /// </summary>
        internal static ConfigEntry<float> CamMicHiss       { get; private set; }

        // --- BodyCAM & CART camera control ---
        internal static ConfigEntry<KeyCode> BodyCamKey {
            // CartCam/BodyCamKey, default LeftAlt, the same default as SpacingModifierKey. The
            // descriptions keep them apart by context: holding a CartCam for one second versus
            // aiming at a hitch and scrolling. Scrolling also cancels the BodyCam hold.
            get;
            private set;
        }

        /// <summary>
        /// CartCam/CamPowerKey, default F. Per its description it acts only on a held CartCam or a
        /// worn BodyCam, and it stands aside when a game control uses the same key.
        /// </summary>
        internal static ConfigEntry<KeyCode> CamPowerKey {
            get;
            private set;
        }

        // --- Van monitor placement ---
        internal static ConfigEntry<float> VanMonitorScale {
            // Scale against the first 35 x 26 cm screen, 0.75 to 3, default 1.75. At 1.75 the
            // screen is about 61 x 45.5 cm.
            get;
            private set;
        }

        /// <summary>
        /// String restricted by AcceptableValueList to Auto, Right, Left, Above or Below. It is
        /// only a fallback for when neither the custom WallAnchor nor the built-in spot finds a
        /// wall.
        /// </summary>
        internal static ConfigEntry<string> VanMonitorSide {
            get;
            private set;
        }

        /// <summary>
        /// Metres along the wall, -2 to 2, default 0. Positive is to the right as seen from inside
        /// the van.
        /// </summary>
        internal static ConfigEntry<float> VanMonitorOffsetRight   { get; private set; }
        /// <summary>
        /// Metres up or down along the wall, -2 to 2, default 0.
        /// </summary>
        internal static ConfigEntry<float> VanMonitorOffsetUp {
            get;
            private set;
        }

        /// <summary>
        /// Metres out from the wall, -0.2 to 0.3, default 0. The short negative end limits how far
        /// the monitor can sink into the wall.
        /// </summary>
        internal static ConfigEntry<float> VanMonitorOffsetOut {
            get;
            private set;
        }

        /// <summary>
        /// A free string with no validator, holding six numbers relative to the van. The place-here
        /// key writes it, and hand edits are not format-checked when bound.
        /// </summary>
        internal static ConfigEntry<string> VanMonitorWallAnchor {
            get;
            private set;
        }

        /// <summary>
        /// Debug/VanMonitorPlaceHereKey, default Insert. Unlike the developer keys, its description
        /// says it works without DeveloperMode and needs Ctrl held with it, on the host or in
        /// singleplayer.
        /// </summary>
        internal static ConfigEntry<KeyCode> VanMonitorPlaceKey {
            get;
            private set;
        }

        /// <summary>
        /// Fallback forward offset, -0.2 to 0.6 m, default 0.16. It is used only when the
        /// character's body could not be measured.
        /// </summary>
        internal static ConfigEntry<float> BodyCamForward { get; private set; }
        /// <summary>
        /// Base plate offset from the measured chest surface, -0.05 to 0.05 m, default -0.004. The
        /// small negative default lets the flat plate's edges meet the curved chest.
        /// </summary>
        internal static ConfigEntry<float> BodyCamContact { get; private set; }
        /// <summary>
        /// Fraction along the torso, -0.5 to 0.85, default 0.45. 0 is the middle of the torso and
        /// 0.85 is near its top.
        /// </summary>
        internal static ConfigEntry<float> BodyCamChestHeight { get; private set; }
        /// <summary>
        /// Extra metres, -0.5 to 0.5, default 0, added on top of the BodyCamChestHeight placement.
        /// </summary>
        internal static ConfigEntry<float> BodyCamHeight { get; private set; }
        /// <summary>
        /// Downward lens tilt in degrees, -30 to 45, default 6. Since positive points down,
        /// negative values point the lens up.
        /// </summary>
        internal static ConfigEntry<float> BodyCamTilt { get; private set; }
        /// <summary>
        /// Contrast of the black-and-white picture, -100 to 100, default 30.
        /// </summary>
        internal static ConfigEntry<float> CamContrast {
            get;
            private set;
        }

        /// <summary>
        /// Brightness of the black-and-white picture, -100 to 100, default 20.
        /// </summary>
        internal static ConfigEntry<float> CamBrightness {
            get;
            private set;
        }

        /// <summary>
        /// Film grain, 0 (none) to 1, default 0.35.
        /// </summary>
        internal static ConfigEntry<float> CamGrain {
            get;
            private set;
        }

        /// <summary>
        /// Dark-corner strength, 0 (none) to 1, default 0.4.
        /// </summary>
        internal static ConfigEntry<float> CamVignette {
            get;
            private set;
        }

        /// <summary>
        /// Lamp intensity, 0 to 8, default 1.6. Per its description the lamp lights only the
        /// camera's own picture.
        /// </summary>
        internal static ConfigEntry<float> CamLampIntensity {
            get;
            private set;
        }

        /// <summary>
        /// Lamp reach, 1 to 40 m, default 12.
        /// </summary>
        internal static ConfigEntry<float> CamLampRange {
            get;
            private set;
        }

        /// <summary>
        /// Bound as DrawDistance, 5 to 200 m, default 30. The default 12 m lamp reach falls well
        /// inside it, so at the defaults the picture draws further than the lamp lights.
        /// </summary>
        internal static ConfigEntry<float> CamMaxDistance {
            get;
            private set;
        }

        // --- Test CartCam prototypes ---
        internal static ConfigEntry<KeyCode> CamPrototypePlaceKey {
            // Debug/CartCamTestPlaceKey, default F4. Shift with the key removes the test camera,
            // and the effect stays local to one game.
            get;
            private set;
        }

        /// <summary>
        /// Debug/CartCamTestViewKey, default F3. It opens or closes the test viewer.
        /// </summary>
        internal static ConfigEntry<KeyCode> CamPrototypeViewKey {
            get;
            private set;
        }

        // --- Cart Stacker ---
        internal static ConfigEntry<KeyCode>   TestPocketCartSpawnKey { get; private set; }
        /// <summary>
        /// Thousands of dollars, 1 to 200, default 20. Each stacker in the shop gets a random price
        /// between this and PriceMax, read once when a run starts.
        /// </summary>
        internal static ConfigEntry<float> StackerPriceMin {
            get;
            private set;
        }

        /// <summary>
        /// 1 to 200, default 35, which gives $20,000 to $35,000 at the defaults. It is not compared
        /// with PriceMin here.
        /// </summary>
        internal static ConfigEntry<float> StackerPriceMax {
            get;
            private set;
        }

        /// <summary>
        /// Percent, default 25. Its description adds that the stacker stops appearing once the team
        /// owns two.
        /// </summary>
        internal static ConfigEntry<float> StackerShopChance {
            get;
            private set;
        }

        /// <summary>
        /// Side-by-side gap, 0.1 to 2 m, default 0.6, within which a released cart is loaded onto
        /// the stacker.
        /// </summary>
        internal static ConfigEntry<float> StackerSnapRange {
            get;
            private set;
        }

        /// <summary>
        /// Speed limit, 0.1 to 10 m/s, default 1. The lower cart must be slower than this before a
        /// stacked cart can be released.
        /// </summary>
        internal static ConfigEntry<float> StackerReleaseMaxSpeed {
            get;
            private set;
        }

        /// <summary>
        /// Seconds, 0.2 to 5, default 1, that the hitch key is held on a stacker's bracket. The
        /// belt's RemoveHoldTime uses the Interact key instead.
        /// </summary>
        internal static ConfigEntry<float> StackerRemoveHoldTime {
            get;
            private set;
        }

        /// <summary>
        /// Metres, 0 to 0.6, default 0.04, measured from the top of the lower cart's handle, or
        /// from its rim when SlideClearOfHandle is on.
        /// </summary>
        internal static ConfigEntry<float> StackerVerticalGap {
            get;
            private set;
        }

        /// <summary>
        /// -0.3 to 0.6 m, default 0, added to VerticalGap for Large C.A.R.T. stacks only. Example:
        /// a 0.04 gap plus a 0.1 adjust gives 0.14 m.
        /// </summary>
        internal static ConfigEntry<float> StackerLargeHeightAdjust {
            get;
            private set;
        }

        /// <summary>
        /// The same range and adding rule as the large-cart adjust, applied to Pocket C.A.R.T.
        /// stacks only.
        /// </summary>
        internal static ConfigEntry<float> StackerPocketHeightAdjust {
            get;
            private set;
        }

        /// <summary>
        /// Space left between the upper basket and the lower handle when the upper cart is slid
        /// along, 0 to 0.3 m, default 0.03.
        /// </summary>
        internal static ConfigEntry<float> StackerHandleClearance {
            get;
            private set;
        }

        /// <summary>
        /// Default false. Off keeps the upper cart centred above the handle. On slides it
        /// off-centre to rim height, which also changes where VerticalGap is measured from.
        /// </summary>
        internal static ConfigEntry<bool> StackerSlideClearOfHandle {
            get;
            private set;
        }

        /// <summary>
        /// 0 to 0.8, default 0.35. 0 makes a stack handle like a single cart, and the holder's
        /// strength upgrades reduce the effect.
        /// </summary>
        internal static ConfigEntry<float> StackerWeightResistance {
            get;
            private set;
        }

        /// <summary>
        /// 0 to 2, default 1. 1 adds the upper cart's full weight to the lower cart and 0 adds
        /// none, so values above 1 add more than the upper cart weighs.
        /// </summary>
        internal static ConfigEntry<float> StackerWeightShare {
            get;
            private set;
        }

        // --- Physics ---
        internal static ConfigEntry<float>     JointSpring        { get; private set; }
        /// <summary>
        /// Bounce resistance, 0 to 500, default 40. The description suggests raising it if
        /// connected carts oscillate.
        /// </summary>
        internal static ConfigEntry<float>     JointDamper        { get; private set; }
        /// <summary>
        /// Used instead of JointSpring on any hitch with a Scout or Hauler on either end. It has
        /// the same 0 to 5000 range and 400 default.
        /// </summary>
        internal static ConfigEntry<float>     VehicleJointSpring { get; private set; }
        /// <summary>
        /// Vehicle counterpart of JointDamper, 0 to 500, default 40.
        /// </summary>
        internal static ConfigEntry<float>     VehicleJointDamper { get; private set; }
        /// <summary>
        /// Free play before the spring pulls, 0 to 0.5 m, default 0.02.
        /// </summary>
        internal static ConfigEntry<float>     JointSlack         { get; private set; }
        /// <summary>
        /// Pull-together speed of a new hitch, 0.1 to 5 m/s, default 1. At the default, closing a 1
        /// m gap takes about a second.
        /// </summary>
        internal static ConfigEntry<float>     ReelInSpeed        { get; private set; }
        /// <summary>
        /// Sideways grip of a towed cart, 0 to 25, default 6. 0 lets it slide like on ice.
        /// </summary>
        internal static ConfigEntry<float>     LateralGrip        { get; private set; }
        /// <summary>
        /// Straightening strength, 0 to 30, default 4. 0 leaves the hitch swivelling freely.
        /// </summary>
        internal static ConfigEntry<float>     AlignStrength      { get; private set; }
        /// <summary>
        /// Swivel damping against fishtailing, 0 to 15, default 1.5.
        /// </summary>
        internal static ConfigEntry<float>     AlignDamping       { get; private set; }

        // --- Visuals ---
        internal static ConfigEntry<bool>      ShowHitchVisuals   { get; private set; }

        // --- Visuals: where the hook is bolted on ---
        internal static ConfigEntry<float> LargeCartMountHeight { get; private set; }
        /// <summary>
        /// Front hook depth, -0.5 to 0.5 m, default 0. It moves the hook in (-) or out (+) from the
        /// surface where it was found.
        /// </summary>
        internal static ConfigEntry<float> LargeCartFrontDepth { get; private set; }
        /// <summary>
        /// Rear-end counterpart of the front depth, with the same ±0.5 m range.
        /// </summary>
        internal static ConfigEntry<float> LargeCartRearDepth { get; private set; }
        /// <summary>
        /// Pocket, Scout and Hauler hooks use relative nudges around 0, limited to ±0.3 m. The
        /// large cart instead has an absolute height measured from its origin.
        /// </summary>
        internal static ConfigEntry<float> PocketCartHeightAdjust { get; private set; }
        internal static ConfigEntry<float> PocketCartFrontAdjust { get; private set; }
        internal static ConfigEntry<float> PocketCartRearAdjust { get; private set; }
        /// <summary>
        /// Scout, like Hauler below, gets its own height, front and rear nudges, all limited to
        /// ±0.3 m.
        /// </summary>
        internal static ConfigEntry<float> ScoutHeightAdjust { get; private set; }
        internal static ConfigEntry<float> ScoutFrontAdjust { get; private set; }
        internal static ConfigEntry<float> ScoutRearAdjust { get; private set; }
        /// <summary>
        /// Hauler height nudge, default 0. It is visual only and applies to connections made
        /// afterwards.
        /// </summary>
        internal static ConfigEntry<float> HaulerHeightAdjust { get; private set; }
        internal static ConfigEntry<float> HaulerFrontAdjust { get; private set; }
        internal static ConfigEntry<float> HaulerRearAdjust { get; private set; }

        // --- Preview ---
        internal static ConfigEntry<bool>      ShowHitchPreview   { get; private set; }
        /// <summary>
        /// 0.1 to 1, default 0.45. The 0.1 floor keeps the preview from turning fully invisible,
        /// and ShowHitchPreview is the switch that hides it.
        /// </summary>
        internal static ConfigEntry<float>     PreviewOpacity     { get; private set; }
        /// <summary>
        /// 0 to 1, default 0.6. 0 turns off the tint and marking of the first selected object.
        /// </summary>
        internal static ConfigEntry<float>     SelectionHighlightStrength { get; private set; }

        /// <summary>
        /// Creates every entry on the given ConfigFile and stores it in its property. Run it once
        /// before any entry other than Dev is read. BepInEx finds saved values by section plus key
        /// string, so renaming a key string (not the property) drops a player's saved value back to
        /// the default. Entries given a bare string description carry no value validator.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Bound with a bare string description, so, like the other bool and KeyCode entries,
            // it has no AcceptableValues attached.
            ShowHitchVisuals = config.Bind("Visuals", "ShowHitchVisuals", true,
                "Show the tow bar and couplings between connected objects. Purely cosmetic; applies to new connections.");

            // Section name shared by the twelve hook-position entries below.
            const string MountCategory = "Visuals.Mounting";
            // MountMin and MountMax bound only the large cart's absolute hook height. The depth
            // and box ranges have their own limits.
            const float MountMin  = -1.0f;
            const float MountMax  =  1.5f;
            // Each range object is built once and passed to every entry that uses those limits.
            var MountHeightRange   = new AcceptableValueRange<float>(MountMin, MountMax);
            var MountDepthRange    = new AcceptableValueRange<float>(-0.5f, 0.5f);

            // The default -0.16 m puts the large cart's hook 16 cm below the object's origin.
            LargeCartMountHeight = config.Bind(MountCategory, "LargeCartHeight",
                -0.16f,
                new ConfigDescription(
                    "Height (metres, from the object's origin) at which the hook is bolted on. Visual only; applies to new connections.",
                    MountHeightRange));
            // Front and rear depths share the ±0.5 m range, and 0 leaves the hook on the surface
            // where it was found.
            LargeCartFrontDepth = config.Bind(MountCategory, "LargeCartFrontDepth", 0f,
                new ConfigDescription(
                    "Moves the hook at this end in (-) or out (+) from the surface it was found on, in metres. Visual only; applies to new connections.",
                    MountDepthRange));
            LargeCartRearDepth = config.Bind(MountCategory, "LargeCartRearDepth", 0f,
                new ConfigDescription(
                    "Moves the hook at this end in (-) or out (+) from the surface it was found on, in metres. Visual only; applies to new connections.",
                    MountDepthRange));

            // Narrower ±0.3 m limits for the Pocket, Scout and Hauler nudges.
            const float BoxMountMin  = -0.3f;
            const float BoxMountMax  =  0.3f;
            var  BoxMountRange   = new AcceptableValueRange<float>(BoxMountMin, BoxMountMax);
            // All nine Pocket, Scout and Hauler adjustments default to 0, which means no nudge.
            PocketCartHeightAdjust = config.Bind(MountCategory, "PocketCartHeightAdjust", 0f,
                new ConfigDescription(
                    "Raises (+) or lowers (-) the hooks on this object, in metres. Visual only; applies to new connections.",
                    BoxMountRange));
            PocketCartFrontAdjust = config.Bind(MountCategory, "PocketCartFrontAdjust", 0f,
                new ConfigDescription(
                    "Moves the front hook out from (+) or into (-) the body, in metres. Visual only; applies to new connections.",
                    BoxMountRange));
            PocketCartRearAdjust = config.Bind(MountCategory, "PocketCartRearAdjust", 0f,
                new ConfigDescription(
                    "Moves the rear hook out from (+) or into (-) the body, in metres. Visual only; applies to new connections.",
                    BoxMountRange));
            ScoutHeightAdjust = config.Bind(MountCategory, "ScoutHeightAdjust", 0f,
                new ConfigDescription(
                    "Raises (+) or lowers (-) the hooks on this object, in metres. Visual only; applies to new connections.",
                    BoxMountRange));
            ScoutFrontAdjust = config.Bind(MountCategory, "ScoutFrontAdjust", 0f,
                new ConfigDescription(
                    "Moves the front hook out from (+) or into (-) the body, in metres. Visual only; applies to new connections.",
                    BoxMountRange));
            ScoutRearAdjust = config.Bind(MountCategory, "ScoutRearAdjust", 0f,
                new ConfigDescription(
                    "Moves the rear hook out from (+) or into (-) the body, in metres. Visual only; applies to new connections.",
                    BoxMountRange));
            HaulerHeightAdjust = config.Bind(MountCategory, "HaulerHeightAdjust", 0f,
                new ConfigDescription(
                    "Raises (+) or lowers (-) the hooks on this object, in metres. Visual only; applies to new connections.",
                    BoxMountRange));
            HaulerFrontAdjust = config.Bind(MountCategory, "HaulerFrontAdjust", 0f,
                new ConfigDescription(
                    "Moves the front hook out from (+) or into (-) the body, in metres. Visual only; applies to new connections.",
                    BoxMountRange));
            HaulerRearAdjust = config.Bind(MountCategory, "HaulerRearAdjust", 0f,
                new ConfigDescription(
                    "Moves the rear hook out from (+) or into (-) the body, in metres. Visual only; applies to new connections.",
                    BoxMountRange));

            // Switches the see-through hitch shown after the first object is selected.
            ShowHitchPreview = config.Bind("Preview", "ShowHitchPreview", true,
                "After selecting the first object, show a see-through hitch where the connection would be made.");

            PreviewOpacity = config.Bind("Preview", "PreviewOpacity", 0.45f,
                new ConfigDescription(
                    "How solid the see-through hitch preview looks (0.1 = faint, 1 = solid).",
                    new AcceptableValueRange<float>(0.1f, 1f)));

            SelectionHighlightStrength = config.Bind("Preview", "SelectionHighlightStrength", 0.6f,
                new ConfigDescription(
                    "How strongly the first selected object is tinted and marked (0 = no highlight).",
                    new AcceptableValueRange<float>(0f, 1f)));

            DeveloperMode = config.Bind("Debug", "DeveloperMode", false,
                "OFF for normal play. ON turns on the development and testing keys below (item/cart/Huntsman spawners, test camera, F6 report, camera audio test). They do nothing while this is off.");

            VerboseLogging = config.Bind("Debug", "VerboseLogging", false,
                "OFF for normal play: only warnings, errors and the startup line are logged. ON writes detailed logs of what the mod is doing (hitches, cameras, networking, audio, van monitor placement) - useful for bug reports. DeveloperMode turns this on too.");

            DebugLogKey = config.Bind("Debug", "LogDetectedObjectsKey", KeyCode.F6,
                "DEVELOPER MODE ONLY. Logs every detected cart and vehicle, all active hitches and the CartCam state.");

            // One key covers three actions, depending on what is aimed at: select a first object,
            // hitch it to a second, or disconnect an existing hitch.
            HitchKey = config.Bind("Hitch", "HitchKey", KeyCode.H,
                "Aim at a cart or vehicle and press to select it, then aim at a second one and press again to hitch them. Aim at a hitch and press to disconnect it.");

            // The range and default are repeated here. The declaration comments above list what
            // each value means.
            ConnectRange = config.Bind("Hitch", "ConnectRange", 1.5f,
                new ConfigDescription(
                    "How close (metres) the ends of the two selected objects must be before they can be connected.",
                    new AcceptableValueRange<float>(0.5f, 5f)));

            InteractionRange = config.Bind("Hitch", "InteractionRange", 4f,
                new ConfigDescription(
                    "How far away (metres) you can point at a cart, vehicle or hitch and interact with it.",
                    new AcceptableValueRange<float>(1.5f, 12f)));

            HitchGap = config.Bind("Hitch", "HitchGap", 0.4f,
                new ConfigDescription(
                    "Starting gap (metres) between the colliders of two newly connected objects. Each hitch can then be adjusted in-game (see the Spacing section).",
                    new AcceptableValueRange<float>(0.1f, 2f)));

            BreakDistance = config.Bind("Hitch", "BreakDistance", 4f,
                new ConfigDescription(
                    "Safety release: a hitch disconnects itself if its two hitch points get this far apart (metres).",
                    new AcceptableValueRange<float>(2f, 20f)));

            // Bound as Spacing/ModifierKey, default LeftAlt. Scrolling up shortens the hitch and
            // scrolling down lengthens it.
            SpacingModifierKey = config.Bind("Spacing", "ModifierKey", KeyCode.LeftAlt,
                "Hold this key while aiming at a hitch, then scroll: up shortens the hitch, down lengthens it.");

            // Bound as Spacing/StepSize.
            SpacingStep = config.Bind("Spacing", "StepSize", 0.10f,
                new ConfigDescription(
                    "How much one scroll step changes the gap between the two objects (metres).",
                    new AcceptableValueRange<float>(0.01f, 0.5f)));

            // Bound as Spacing/MaxSpacing.
            MaxHitchSpacing = config.Bind("Spacing", "MaxSpacing", 2f,
                new ConfigDescription(
                    "The largest gap (metres) a hitch can be extended to. Very long hitches swing more and are less stable.",
                    new AcceptableValueRange<float>(0.5f, 4f)));

            // Bound as Spacing/AdjustSpeed.
            SpacingAdjustSpeed = config.Bind("Spacing", "AdjustSpeed", 0.6f,
                new ConfigDescription(
                    "How fast (metres/second) a hitch moves to its new length after you scroll.",
                    new AcceptableValueRange<float>(0.1f, 3f)));

            // Placed between the spacing and Huntsman entries although it belongs to Debug. The
            // section comes from the string argument, not from where the call sits in this method.
            CamAudioIsolationKey = config.Bind("Debug", "CartCamAudioIsolationKey", KeyCode.F12,
                "DEVELOPER MODE ONLY. Test aid: cycles the camera audio between normal / voices only / environment only / no cheap-mic effect, for this session only (never saved).");

            TestCubeSpawnKey = config.Bind("Debug", "SpawnTestCubeKey", KeyCode.F8,
                "DEVELOPER MODE ONLY. Testing aid: drops a white cube worth $50,000 that weighs almost nothing (host or singleplayer only). Set to None to turn it off.");
            TestHuntsmanSpawnKey = config.Bind("Debug", "SpawnHuntsmanKey", KeyCode.F5,
                "DEVELOPER MODE ONLY. Testing only (host): spawns a Huntsman a few metres in front of you. None to turn off.");

            // Section "Huntsman Head Hanging", default true. Per the description the host's
            // setting counts.
            HangEnabled = config.Bind("Huntsman Head Hanging", "EnableHuntsmanHeadHanging", true,
                "When the Huntsman kills a player indoors, their head hangs from the ceiling by a rope until a teammate grabs it. The host's setting counts.");

            HangMaxCeilingDistance = config.Bind("Huntsman Head Hanging", "MaxCeilingSearchDistance", 6f,
                new ConfigDescription(
                    "How far above the floor (metres) a ceiling may be and still be used. Higher ceilings count as outdoors and the head drops normally.",
                    new AcceptableValueRange<float>(1.5f, 15f)));

            HangHeadHeight = config.Bind("Huntsman Head Hanging", "HeadHeightAboveFloor", 1.5f,
                new ConfigDescription(
                    "Height (metres above the floor) the hanging head is held at. Keep it within a standing teammate's reach.",
                    new AcceptableValueRange<float>(0.6f, 2.2f)));

            // Goes into Debug by its section string, even though the other hanging settings are in
            // "Huntsman Head Hanging".
            HangDebugVisuals = config.Bind("Debug", "HangingHeadMarkers", false,
                "Testing only: shows small coloured markers on hanging heads (red = loop centre, yellow = knot, blue = ceiling knot). Takes effect for the next hanging head.");

            // The two resolution entries are the only int ranges apart from MonitorMaxSounds, and
            // they use AcceptableValueRange<int>.
            CamWidth = config.Bind("CartCam", "ResolutionWidth", 320,
                new ConfigDescription(
                    "Width of the camera picture in pixels. Lower is faster. Takes effect for cameras placed afterwards.",
                    new AcceptableValueRange<int>(64, 1024)));

            CamHeight = config.Bind("CartCam", "ResolutionHeight", 240,
                new ConfigDescription(
                    "Height of the camera picture in pixels.",
                    new AcceptableValueRange<int>(48, 768)));

            CamViewerFps = config.Bind("CartCam", "ViewerFps", 15f,
                new ConfigDescription(
                    "How many times a second a watched camera updates. Lower is faster.",
                    new AcceptableValueRange<float>(1f, 60f)));

            CamFieldOfView = config.Bind("CartCam", "WideFieldOfView", 110f,
                new ConfigDescription(
                    "How wide the camera sees, in degrees, before the bulge. The bulge crops the edges, so a strong bulge needs a wide view.",
                    new AcceptableValueRange<float>(50f, 150f)));

            // Bound under CrystalBallBulge. Its description says the bulge is steady and never
            // animated.
            CamFisheye = config.Bind("CartCam", "CrystalBallBulge", 70f,
                new ConfigDescription(
                    "Steady bubble/fisheye strength (never animated). The game's normal view uses 30 and the Crystal Ball about 70. 0 = flat, 100 = maximum.",
                    new AcceptableValueRange<float>(0f, 100f)));

            CamFisheyeScale = config.Bind("CartCam", "FisheyeZoom", 1f,
                new ConfigDescription(
                    "Zoom applied with the fisheye. Above 1 hides the curved edges, below 1 shows more of them.",
                    new AcceptableValueRange<float>(0.5f, 2f)));

            CamContrast = config.Bind("CartCam", "Contrast", 30f,
                new ConfigDescription(
                    "Black-and-white picture contrast.",
                    new AcceptableValueRange<float>(-100f, 100f)));

            CamBrightness = config.Bind("CartCam", "Brightness", 20f,
                new ConfigDescription(
                    "Black-and-white picture brightness.",
                    new AcceptableValueRange<float>(-100f, 100f)));

            CamGrain = config.Bind("CartCam", "Grain", 0.35f,
                new ConfigDescription(
                    "Film grain on the picture (0 = none).",
                    new AcceptableValueRange<float>(0f, 1f)));

            CamVignette = config.Bind("CartCam", "Vignette", 0.4f,
                new ConfigDescription(
                    "Dark corners on the picture (0 = none).",
                    new AcceptableValueRange<float>(0f, 1f)));

            CamLampIntensity = config.Bind("CartCam", "LampIntensity", 1.6f,
                new ConfigDescription(
                    "The camera's own lamp, which lights only its own picture (never the real game).",
                    new AcceptableValueRange<float>(0f, 8f)));

            CamLampRange = config.Bind("CartCam", "LampRange", 12f,
                new ConfigDescription(
                    "How far the camera's lamp reaches, in metres.",
                    new AcceptableValueRange<float>(1f, 40f)));

            CamMaxDistance = config.Bind("CartCam", "DrawDistance", 30f,
                new ConfigDescription(
                    "How far the camera draws, in metres. Lower is faster.",
                    new AcceptableValueRange<float>(5f, 200f)));

            // Plain bool with a string description, like the other on/off camera entries.
            CamAudio = config.Bind("CartCam", "MonitorAudio", true,
                "Hear the game sounds near a camera while you watch it (one-way: nobody can talk through a camera). Only you hear it.");

            CamAudioVolume = config.Bind("CartCam", "MonitorVolume", 0.8f,
                new ConfigDescription(
                    "Volume of the sounds heard through a camera. 0 = muted.",
                    new AcceptableValueRange<float>(0f, 1.5f)));

            CamAudioRange = config.Bind("CartCam", "MonitorRange", 25f,
                new ConfigDescription(
                    "How far from the camera sounds can be heard, in metres (each sound's own falloff still applies).",
                    new AcceptableValueRange<float>(2f, 60f)));
            CamVoice = config.Bind("CartCam", "MonitorVoices", true,
                "Hear other players speaking near a camera while you watch it (one-way, with the cheap-mic sound; nobody can talk back through a camera). Your own voice is never played back.");

            CamVoiceVolume = config.Bind("CartCam", "MonitorVoiceVolume", 1f,
                new ConfigDescription(
                    "Volume of voices heard through a camera (on top of MonitorVolume and the game's voice volume).",
                    new AcceptableValueRange<float>(0f, 2f)));

            CamVoiceRange = config.Bind("CartCam", "MonitorVoiceRange", 20f,
                new ConfigDescription(
                    "How far from a camera a voice can be heard through it, in metres.",
                    new AcceptableValueRange<float>(3f, 40f)));

            CamAudioMaxSounds = config.Bind("CartCam", "MonitorMaxSounds", 24,
                new ConfigDescription(
                    "Most sounds heard through a camera at once (the nearest win). Lower is faster.",
                    new AcceptableValueRange<int>(1, 64)));

            // On/off for the cheap-mic effect. The six Mic values bound next set its shape.
            CamMicEffect = config.Bind("CartCam", "CheapMicSound", true,
                "Makes sounds heard through a camera sound like a cheap security-camera microphone. Only affects the camera audio, never the normal game sound.");

            CamMicLowCut = config.Bind("CartCam", "MicLowCut", 280f,
                new ConfigDescription(
                    "Bass below this many Hz is removed from camera audio. Higher = thinner.",
                    new AcceptableValueRange<float>(20f, 1000f)));

            CamMicHighCut = config.Bind("CartCam", "MicHighCut", 3400f,
                new ConfigDescription(
                    "Treble above this many Hz is removed from camera audio. Lower = more muffled.",
                    new AcceptableValueRange<float>(1500f, 12000f)));

            CamMicTinny = config.Bind("CartCam", "MicTinny", 4f,
                new ConfigDescription(
                    "Boost in decibels around 1.8 kHz, for a small-speaker \"tinny\" sound. 0 = none.",
                    new AcceptableValueRange<float>(0f, 10f)));

            CamMicCompression = config.Bind("CartCam", "MicCompression", 0.5f,
                new ConfigDescription(
                    "How much loud and quiet sounds are evened out. 0 = none, 1 = strong.",
                    new AcceptableValueRange<float>(0f, 1f)));

            CamMicGrit = config.Bind("CartCam", "MicGrit", 0.3f,
                new ConfigDescription(
                    "Slight grainy edge on louder sounds. 0 = clean, 1 = rough.",
                    new AcceptableValueRange<float>(0f, 1f)));

            CamMicHiss = config.Bind("CartCam", "MicHiss", 0.15f,
                new ConfigDescription(
                    "Very quiet background microphone hiss. 0 = none.",
                    new AcceptableValueRange<float>(0f, 1f)));

            VanMonitorScale = config.Bind("CartCam Van Monitor", "Scale", 1.75f,
                new ConfigDescription(
                    "Size of the van's security monitor (1 = the first, small version: 35 x 26 cm screen).",
                    new AcceptableValueRange<float>(0.75f, 3f)));

            // AcceptableValueList restricts the text. BepInEx replaces any value not in the list,
            // including differently cased text, with the first element, Auto.
            VanMonitorSide = config.Bind("CartCam Van Monitor", "Side", "Auto",
                new ConfigDescription(
                    "Backup only: if neither a custom WallAnchor nor the built-in default spot has a van wall behind it (e.g. after a game update), which side of the chat screen to search for a wall. Auto prefers the right (Above/Below behave like Auto).",
                    new AcceptableValueList<string>(new[] { "Auto", "Right", "Left", "Above", "Below" })));

            VanMonitorOffsetRight = config.Bind("CartCam Van Monitor", "OffsetRight", 0f,
                new ConfigDescription(
                    "Fine-tune: move it along its wall, to the right (+) or left (-) as seen from inside the van, in metres.",
                    new AcceptableValueRange<float>(-2f, 2f)));

            VanMonitorOffsetUp = config.Bind("CartCam Van Monitor", "OffsetUp", 0f,
                new ConfigDescription(
                    "Fine-tune: move it up (+) or down (-) along its wall, in metres.",
                    new AcceptableValueRange<float>(-2f, 2f)));

            VanMonitorOffsetOut = config.Bind("CartCam Van Monitor", "OffsetOut", 0f,
                new ConfigDescription(
                    "Fine-tune: move it out from the wall (+) or into it (-), in metres.",
                    new AcceptableValueRange<float>(-0.2f, 0.3f)));

            // Plain string entry. Per the description, when hosting, everyone sees the host's
            // custom spot.
            VanMonitorWallAnchor = config.Bind("CartCam Van Monitor", "WallAnchor", "",
                "CUSTOM spot on the van wall (set by the place-here debug key; six numbers, relative to the van). Empty = the built-in default spot (upright wall panel under the cable, beside the big screen). When you host, everyone sees your custom spot.");

            // Placed in the Debug section, but unlike the developer keys it needs Ctrl and not
            // DeveloperMode.
            VanMonitorPlaceKey = config.Bind("Debug", "VanMonitorPlaceHereKey", KeyCode.Insert,
                "Host / singleplayer: look at a spot on the van wall and press Ctrl + this key to move the security monitor there and save it as your custom WallAnchor (everyone sees the host's spot). Works without DeveloperMode; Ctrl is required so it cannot happen by accident. None = off.");

            CamPowerKey = config.Bind("CartCam", "CamPowerKey", KeyCode.F,
                "Switches the CartCam you are holding, or the BodyCam you are wearing, on or off. Does nothing otherwise (and stands aside if a game control uses the same key).");

            // Same default as the spacing modifier. The two are told apart by whether a CartCam is
            // held.
            BodyCamKey = config.Bind("CartCam", "BodyCamKey", KeyCode.LeftAlt,
                "Holding a CartCam: hold this key for 1 second to wear it on your chest as a BodyCam (it switches on). Hold it again for 1 second to take it off. Scrolling or pressing another key cancels.");

            BodyCamForward = config.Bind("CartCam", "BodyCamForward", 0.16f,
                new ConfigDescription(
                    "Only used if the character's body could not be measured: how far in front of the upper-body point the BodyCam's base sits, in metres.",
                    new AcceptableValueRange<float>(-0.2f, 0.6f)));

            // BodyCamChestHeight, BodyCamContact and BodyCamHeight together set where the BodyCam
            // sits on the chest. BodyCamForward is only a fallback.
            BodyCamChestHeight = config.Bind("CartCam", "BodyCamChestHeight", 0.45f,
                new ConfigDescription(
                    "Where on the torso the BodyCam sits: 0 = the middle of the torso, 0.85 = near its top. Higher = higher on the chest.",
                    new AcceptableValueRange<float>(-0.5f, 0.85f)));

            BodyCamContact = config.Bind("CartCam", "BodyCamContact", -0.004f,
                new ConfigDescription(
                    "Where the BodyCam's base plate sits relative to the chest/clothing surface measured on the drawn model, in metres. Slightly negative (default -0.004) lets the flat plate's edges meet the curved chest; positive leaves a gap. (Replaces the old BodyCamGap.)",
                    new AcceptableValueRange<float>(-0.05f, 0.05f)));

            BodyCamHeight = config.Bind("CartCam", "BodyCamHeight", 0f,
                new ConfigDescription(
                    "Extra nudge up (+) or down (-) for the BodyCam, in metres (added to BodyCamChestHeight).",
                    new AcceptableValueRange<float>(-0.5f, 0.5f)));

            BodyCamTilt = config.Bind("CartCam", "BodyCamTilt", 6f,
                new ConfigDescription(
                    "How many degrees the BodyCam's lens points down.",
                    new AcceptableValueRange<float>(-30f, 45f)));

            // --- CartCam Kit ---
            const string KitCategory = "CartCam Kit";
            // KitCategory holds the kit's shop and mounting entries. PriceMin and ShopChance also
            // appear as keys under Belt Connector and Cart Stacker, and they stay separate entries
            // because the section is part of the lookup.
            KitPriceMin = config.Bind(KitCategory, "PriceMin", 25f,
                new ConfigDescription(
                    "Lowest shop price of a CartCam Kit (camera + linked tablet), in thousands of dollars.",
                    new AcceptableValueRange<float>(1f, 200f)));
            KitPriceMax = config.Bind(KitCategory, "PriceMax", 40f,
                new ConfigDescription(
                    "Highest shop price of a CartCam Kit, in thousands of dollars.",
                    new AcceptableValueRange<float>(1f, 200f)));
            KitShopChance = config.Bind(KitCategory, "ShopChance", 25f,
                new ConfigDescription(
                    "Chance (percent) that a CartCam Kit is on sale on a shop visit (at most one per visit).",
                    new AcceptableValueRange<float>(0f, 100f)));
            KitMountReach = config.Bind(KitCategory, "MountReach", 2f,
                new ConfigDescription(
                    "How far away (metres) a held camera can be mounted on a surface.",
                    new AcceptableValueRange<float>(1f, 4f)));

            KitPackageScale = config.Bind(KitCategory, "PackageScale", 2.5f,
                new ConfigDescription(
                    "Size of the boxed kit on the shop shelf (1 = 23 x 19 x 5 cm). Only the shop look; the camera and tablet are not affected.",
                    new AcceptableValueRange<float>(0.5f, 3f)));

            // Bound into Debug, not KitCategory, so it sits with the other spawn keys in the file.
            KitSpawnKey = config.Bind("Debug", "SpawnCartCamKitKey", KeyCode.F2,
                "DEVELOPER MODE ONLY. Testing: gives the team one CartCam Kit (camera + linked tablet) in front of you. Host or singleplayer, in a level. The kit is then owned like a bought one. None = off.");
            CamPrototypePlaceKey = config.Bind("Debug", "CartCamTestPlaceKey", KeyCode.F4,
                "DEVELOPER MODE ONLY. Testing only: places a test CartCam on what you hold or aim at (Shift + key removes it). Local to your game. None to turn off.");

            CamPrototypeViewKey = config.Bind("Debug", "CartCamTestViewKey", KeyCode.F3,
                "DEVELOPER MODE ONLY. Testing only: opens or closes the test CartCam viewer. None to turn off.");

            TestLargeCartSpawnKey = config.Bind("Debug", "SpawnLargeCartKey", KeyCode.F9,
                "DEVELOPER MODE ONLY. Testing aid: drops a Large C.A.R.T. in front of you (host or singleplayer only). Set to None to turn it off.");
            TestPocketCartSpawnKey = config.Bind("Debug", "SpawnPocketCartKey", KeyCode.F10,
                "DEVELOPER MODE ONLY. Testing aid: drops a Pocket C.A.R.T. in front of you (host or singleplayer only). Set to None to turn it off.");

            BeltTestSpawnKey = config.Bind("Debug", "SpawnBeltConnectorKey", KeyCode.F11,
                "DEVELOPER MODE ONLY. Testing aid: drops a Belt Connector in front of you without visiting the shop (host or singleplayer only). Set to None to turn it off.");

            // Per its description it is read once when a run starts, with the host's value
            // counting, so a change shows from the next run.
            BeltPriceMin = config.Bind("Belt Connector", "PriceMin", 9f,
                new ConfigDescription(
                    "Lowest shop price of the Belt Connector, in thousands of dollars. Read once when a run starts; the host's value counts.",
                    new AcceptableValueRange<float>(1f, 200f)));
            BeltPriceMax = config.Bind("Belt Connector", "PriceMax", 18f,
                new ConfigDescription(
                    "Highest shop price of the Belt Connector, in thousands of dollars.",
                    new AcceptableValueRange<float>(1f, 200f)));
            BeltShopChance = config.Bind("Belt Connector", "ShopChance", 35f,
                new ConfigDescription(
                    "Chance (percent) that a Belt Connector is put on sale when the shop is stocked. The game's own rule for items the team cannot afford still applies first (it keeps those only 1 time in 4). The host's value counts.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // Hold time for the Interact key, 0.3 to 5 s, default 1, while empty-handed and aiming
            // at nothing.
            BeltRemoveHoldTime = config.Bind("Belt Connector", "RemoveHoldTime", 1.0f,
                new ConfigDescription(
                    "How long (seconds) the Interact key must be held, empty-handed and aiming at nothing, to take the belt off.",
                    new AcceptableValueRange<float>(0.3f, 5f)));
            BeltHarnessHeight = config.Bind("Belt Connector", "HarnessHeightOffset", 0f,
                new ConfigDescription(
                    "Fine-tunes the worn harness up (positive) or down (negative), in metres, from its fitted place around the waist. Only changes how it looks on your screen.",
                    new AcceptableValueRange<float>(-0.3f, 0.3f)));
            BeltHarnessRadius = config.Bind("Belt Connector", "HarnessSize", 1f,
                new ConfigDescription(
                    "Size of the worn harness compared with its fitted size (1 = fitted). Only changes how it looks on your screen.",
                    new AcceptableValueRange<float>(0.7f, 1.5f)));

            // Bound as RopeLength. RopeMinLength and RopeMaxLength follow as the scroll limits.
            BeltRopeLength = config.Bind("Belt Connector", "RopeLength", 2.5f,
                new ConfigDescription(
                    "Length (metres) of the rope when it is first hooked on. It is never shorter than the gap at that moment, so hooking on never jolts.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            BeltRopeMin = config.Bind("Belt Connector", "RopeMinLength", 1.0f,
                new ConfigDescription(
                    "Shortest the rope can be set to (metres).",
                    new AcceptableValueRange<float>(0.3f, 5f)));
            BeltRopeMax = config.Bind("Belt Connector", "RopeMaxLength", 6.0f,
                new ConfigDescription(
                    "Longest the rope can be set to (metres).",
                    new AcceptableValueRange<float>(1f, 15f)));
            BeltRopeStep = config.Bind("Belt Connector", "RopeStep", 0.25f,
                new ConfigDescription(
                    "How much one scroll step changes the rope length (metres).",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            BeltPullStiffness = config.Bind("Belt Connector", "PullStiffness", 4.0f,
                new ConfigDescription(
                    "How firmly an overstretched rope closes the extra gap (per second). Higher feels like a stiffer rope. The host's value counts.",
                    new AcceptableValueRange<float>(0.5f, 20f)));
            BeltMaxPullAcceleration = config.Bind("Belt Connector", "MaxPullAcceleration", 15f,
                new ConfigDescription(
                    "The most the rope can speed the towed object up (metres per second, per second). Keeps the pull smooth; the host's value counts.",
                    new AcceptableValueRange<float>(1f, 60f)));
            // The key name AutoUnhookDistance differs from the property name BeltBreakSlack.
            BeltBreakSlack = config.Bind("Belt Connector", "AutoUnhookDistance", 5f,
                new ConfigDescription(
                    "If the object ends up this many metres further away than the rope's length (a teleport, a driver speeding off), the rope unhooks itself. The belt stays on.",
                    new AcceptableValueRange<float>(1f, 30f)));
            BeltSlowdownPerKg = config.Bind("Belt Connector", "SlowdownPerKg", 0.04f,
                new ConfigDescription(
                    "How much each kilogram being towed slows the wearer while the rope is tight (0.04 = 4% per kg, before strength upgrades).",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            BeltMinSpeed = config.Bind("Belt Connector", "MinSpeed", 0.45f,
                new ConfigDescription(
                    "The wearer is never slowed below this fraction of their normal speed, however heavy the load.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            // Bound as RopeWaistHeight, 0.2 to 1.5 m, default 0.79.
            BeltWaistHeight = config.Bind("Belt Connector", "RopeWaistHeight", 0.79f,
                new ConfigDescription(
                    "Height (metres above the feet) the rope leaves the wearer at, when the harness itself cannot be used for that (your own body in first person, or a character not drawn yet).",
                    new AcceptableValueRange<float>(0.2f, 1.5f)));
            // Bound as RemotePlayerPrediction, 0 to 0.2 s, default 0.10. 0 makes the rope pull
            // toward the last reported position.
            BeltPredictionTime = config.Bind("Belt Connector", "RemotePlayerPrediction", 0.10f,
                new ConfigDescription(
                    "Host only. How far ahead (seconds) the host guesses another player's position when their rope pulls, to make up for network delay. 0 turns the guess off (the rope then pulls towards their last reported position). Larger values feel snappier but can overshoot when they turn; it is always capped and paused on sharp turns or teleports.",
                    new AcceptableValueRange<float>(0f, 0.2f)));

            // Debug/SpawnCartStackerKey, default F7.
            StackerTestSpawnKey = config.Bind("Debug", "SpawnCartStackerKey", KeyCode.F7,
                "DEVELOPER MODE ONLY. Testing aid: drops a Cart Stacker in front of you without visiting the shop (host or singleplayer only). Set to None to turn it off.");

            StackerPriceMin = config.Bind("Cart Stacker", "PriceMin", 20f,
                new ConfigDescription(
                    "Lowest shop price of the Cart Stacker, in thousands of dollars. Each one in the shop gets a random price between PriceMin and PriceMax. Read once when a run starts; in multiplayer the host's value is the one that counts.",
                    new AcceptableValueRange<float>(1f, 200f)));
            StackerPriceMax = config.Bind("Cart Stacker", "PriceMax", 35f,
                new ConfigDescription(
                    "Highest shop price of the Cart Stacker, in thousands of dollars.",
                    new AcceptableValueRange<float>(1f, 200f)));
            StackerShopChance = config.Bind("Cart Stacker", "ShopChance", 25f,
                new ConfigDescription(
                    "Chance (percent) that a Cart Stacker is put on sale when the shop is stocked. The game's own rule for items the team cannot afford still applies first (it keeps those only 1 time in 4). It stops appearing once the team owns two. The host's value is the one that counts.",
                    new AcceptableValueRange<float>(0f, 100f)));
            StackerSnapRange = config.Bind("Cart Stacker", "SnapRange", 0.6f,
                new ConfigDescription(
                    "How much gap (metres) there may be between two carts side by side for the second one to be loaded onto the stacker when you let go of it.",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            StackerReleaseMaxSpeed = config.Bind("Cart Stacker", "ReleaseMaxSpeed", 1f,
                new ConfigDescription(
                    "A stacked cart can only be released while the lower cart is moving slower than this (metres/second).",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            StackerRemoveHoldTime = config.Bind("Cart Stacker", "RemoveHoldTime", 1f,
                new ConfigDescription(
                    "How long (seconds) the hitch key must be held on a stacker's bracket to take the stacker off.",
                    new AcceptableValueRange<float>(0.2f, 5f)));
            // The described reference point moves from handle top to rim when SlideClearOfHandle
            // is on.
            StackerVerticalGap = config.Bind("Cart Stacker", "VerticalGap", 0.04f,
                new ConfigDescription(
                    "Gap (metres) between the lower cart (the top of its handle, or its rim when SlideClearOfHandle is on) and the underside of the cart stacked on it. The host's value is the one that counts.",
                    new AcceptableValueRange<float>(0f, 0.6f)));
            StackerLargeHeightAdjust = config.Bind("Cart Stacker", "LargeCartHeightAdjust", 0f,
                new ConfigDescription(
                    "Extra height (metres) added to the gap for Large C.A.R.T. stacks only. Negative sits lower; far enough negative and the lower cart's handle will show through the upper cart.",
                    new AcceptableValueRange<float>(-0.3f, 0.6f)));
            StackerPocketHeightAdjust = config.Bind("Cart Stacker", "PocketCartHeightAdjust", 0f,
                new ConfigDescription(
                    "Extra height (metres) added to the gap for Pocket C.A.R.T. stacks only. Negative sits lower; far enough negative and the lower cart's handle will show through the upper cart.",
                    new AcceptableValueRange<float>(-0.3f, 0.6f)));
            StackerWeightResistance = config.Bind("Cart Stacker", "WeightResistance", 0.35f,
                new ConfigDescription(
                    "How much heavier a stack feels than a single cart: 0 = no different, higher = slower to get moving, stop and turn. Strength upgrades of the player holding it reduce the effect. The host's value is the one that counts.",
                    new AcceptableValueRange<float>(0f, 0.8f)));
            StackerWeightShare = config.Bind("Cart Stacker", "WeightShare", 1f,
                new ConfigDescription(
                    "How much of the upper cart's weight is added to the lower cart when lifting or dragging a stack: 1 = the full weight of both carts, 0 = no extra weight. The host's value is the one that counts.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Bound with a bare string description, so it has no validator, like the other bool
            // entries.
            StackerSlideClearOfHandle = config.Bind("Cart Stacker", "SlideClearOfHandle", false,
                "Off (default): the upper cart sits centred, just above the lower cart's handle. On: the upper cart is slid along until it clears the handle, so it sits lower (at rim height) but off-centre.");
            StackerHandleClearance = config.Bind("Cart Stacker", "HandleClearance", 0.03f,
                new ConfigDescription(
                    "The upper cart is slid along the lower cart so its basket clears the lower cart's handle. This is the space (metres) left between them.",
                    new AcceptableValueRange<float>(0f, 0.3f)));

            // 0 to 5000, default 400. Per the description, 0 means completely rigid, so the scale
            // is not continuous at 0: 0 is rigid, a small value is very stretchy, and larger
            // values get stiffer again.
            JointSpring = config.Bind("Physics", "JointSpring", 400f,
                new ConfigDescription(
                    "Stiffness of the hitch. Higher = more rigid tow bar, lower = stretchier. 0 = completely rigid.",
                    new AcceptableValueRange<float>(0f, 5000f)));

            JointDamper = config.Bind("Physics", "JointDamper", 40f,
                new ConfigDescription(
                    "How strongly the hitch resists bouncing. Raise this if connected carts oscillate.",
                    new AcceptableValueRange<float>(0f, 500f)));

            // Shares JointSpring's range and default. Lowering it is suggested when a trailer
            // jerks a vehicle around.
            VehicleJointSpring = config.Bind("Physics", "VehicleJointSpring", 400f,
                new ConfigDescription(
                    "Hitch stiffness for any hitch that has a Scout or Hauler on one end. Lower it if a trailer jerks the vehicle around.",
                    new AcceptableValueRange<float>(0f, 5000f)));

            VehicleJointDamper = config.Bind("Physics", "VehicleJointDamper", 40f,
                new ConfigDescription(
                    "Bounce resistance for any hitch that has a Scout or Hauler on one end.",
                    new AcceptableValueRange<float>(0f, 500f)));

            // Slack is free play measured in metres, so unlike the springs its unit is a length.
            JointSlack = config.Bind("Physics", "JointSlack", 0.02f,
                new ConfigDescription(
                    "Free play (metres) in the hitch before the spring starts pulling.",
                    new AcceptableValueRange<float>(0f, 0.5f)));

            ReelInSpeed = config.Bind("Physics", "ReelInSpeed", 1f,
                new ConfigDescription(
                    "How fast (metres/second) a new hitch pulls the two carts together after connecting.",
                    new AcceptableValueRange<float>(0.1f, 5f)));

            // Described as acting like wheels that only roll forward.
            LateralGrip = config.Bind("Physics", "LateralGrip", 6f,
                new ConfigDescription(
                    "Sideways grip of a towed cart, like wheels that only roll forward. 0 = slides like on ice.",
                    new AcceptableValueRange<float>(0f, 25f)));

            // AlignStrength pulls connected carts into a line, and AlignDamping, bound next, slows
            // the swivel against fishtailing.
            AlignStrength = config.Bind("Physics", "AlignStrength", 4f,
                new ConfigDescription(
                    "How strongly connected carts straighten out into a line. 0 = hitch swivels completely freely.",
                    new AcceptableValueRange<float>(0f, 30f)));

            AlignDamping = config.Bind("Physics", "AlignDamping", 1.5f,
                new ConfigDescription(
                    "Slows the swivel of the hitch so carts do not fishtail.",
                    new AcceptableValueRange<float>(0f, 15f)));
        }
    }
}

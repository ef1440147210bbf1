// The start: does BepInEx's part (loads the plug-in onto a GameObject with its config file and
// log) and the game's part (a run, levels, the local player, the frames), then reads commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Static command driver. Main sets up the world once. Each input line then becomes a string
    /// array for Run, which hands it to GameWorld, Input, the loopback Photon room or the
    /// inspection helpers. Labels lets a later command reach what spawn and item created.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Label lookups ignore case. Spawning again under a used label replaces the earlier
        /// object. An entry whose object was destroyed compares equal to null under Unity's ==, so
        /// Find skips it.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Labels = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each flag takes the argument after it. Any other argument is the script path, and a
        /// later one replaces an earlier one. The return value is 0 even when some commands failed.
        /// </summary>
        public static int Main(string[] args)
        {
            string configDir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            string file = null;
            // Without --seed the seed is 1, so runs repeat the same UnityEngine.Random sequence.
            int seed = 1;
            int host = 0, join = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config") configDir = args[++i];
                else if (args[i] == "--seed") seed = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--host") host = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--join") join = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else file = args[i];
            }
            // The seed is set before the plug-in and the run exist, so everything they draw from
            // UnityEngine.Random follows it.
            UnityEngine.Random.InitState(seed);

            // BepInEx's part: the config folder, a manager object that outlives scenes, the plug-in.
            BepInEx.Paths.ConfigPath = configDir;
            // Persistent data goes beside the config folder: with config at X/BepInEx/config it
            // becomes X/BepInEx/persistent, since GetFullPath resolves the "..".
            Application.persistentDataPath = Path.GetFullPath(Path.Combine(configDir, "..", "persistent"));
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            // This reads the same [BepInPlugin] attribute that the plug-in's base class reads, to
            // print a BepInEx-style load line. Without that attribute, plugin is null and the next
            // line throws NullReferenceException.
            var plugin = (BepInEx.BepInPlugin)Attribute.GetCustomAttribute(typeof(UniversalCartHitch.UniversalCartHitch), typeof(BepInEx.BepInPlugin));
            // Version prints empty when the attribute's version string did not parse.
            Console.WriteLine($"[Info   :   BepInEx] Loading [{plugin.Name} {plugin.Version}]");
            // AddComponent constructs the plug-in. BaseUnityPlugin's constructor reads
            // Paths.ConfigPath at that moment, so the path must already be set.
            manager.AddComponent<UniversalCartHitch.UniversalCartHitch>();

            // Two players: the room on this machine is open (host) or entered (join) before the run.
            if (host > 0) Photon.Pun.Loopback.Host(host);
            // Both steps happen before StartRun. When both flags are given, Host runs first.
            if (join > 0) Photon.Pun.Loopback.Join(join);

            // The game's part: a run starts on its first level.
            GameWorld.StartRun();
            // One frame passes after the run starts, before any command is read.
            EngineLoop.Frame();

            // With no file, or "-", commands come from standard input. A missing file throws
            // FileNotFoundException here, outside the per-line try.
            TextReader input = file == null || file == "-" ? Console.In : new StreamReader(file);
            string line;
            int lineNo = 0;
            while ((line = input.ReadLine()) != null)
            {
                lineNo++;
                line = line.Trim();
                // Blank lines and # lines are skipped without an echo but are still counted. That
                // way lineNo in error messages matches the script's own line numbers.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                // quit stops reading at once. The remaining lines never run, and Main returns 0.
                if (line == "quit") break;
                // Example: item box 1 0 2 "Gold Bar" splits into item, box, 1, 0, 2 and Gold Bar.
                // Empty and blank lines never reach this point, so a[0] always exists.
                try
                {
                    // A "quoted name" is one argument.
                    Run(Regex.Matches(line, "\"([^\"]*)\"|[^ ]+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray());
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is KeyNotFoundException)
                {
                    // Only parse, index, argument and missing-key errors are reported here, so one
                    // bad line leaves the rest of the script running. For example, grab with no
                    // name throws IndexOutOfRangeException on a[1]. Any other exception ends the
                    // program.
                    Console.WriteLine($"example: line {lineNo}: {e.Message}");
                }
            }
            return 0;
        }

        /// <summary>
        /// Dispatches one tokenised command. Cases that break end with one frame, so their effect
        /// is simulated before the next line. scroll, stow, wait and dump return early after
        /// running their own frames; patches returns early because it needs none.
        /// </summary>
        private static void Run(string[] a)
        {
            switch (a[0])
            {
                case "level": GameWorld.LoadLevel(); break;
                case "shop": GameWorld.LoadShop(); break;
                case "changelevel": GameWorld.ChangeLevel(); break;
                case "spawn": Spawn(a); break;
                // item g 0 1 0 Gold Bar and item g 0 1 0 "Gold Bar" both name the item Gold Bar,
                // because every token after z is joined with spaces.
                case "item":
                    // item <label> x y z <name...>
                    Label(a[1], GameWorld.SpawnItem(string.Join(" ", a.Skip(5)), Vec(a, 2)));
                    break;
                case "player": GameWorld.MovePlayer(Vec(a, 1)); break;
                // With one argument the target is the centre of the object's collider bounds, so
                // aiming at a cart hits its middle rather than its pivot. aim 1 2 3 has four
                // tokens and takes the point branch.
                case "aim": GameWorld.Aim(a.Length == 2 ? Center(Find(a[1])) : Vec(a, 1)); break;
                case "grab": GameWorld.Grab(Find(a[1])); break;
                case "letgo": GameWorld.Release(); break;
                case "press":
                    // The key is down for exactly one simulated frame, then up. Run's closing
                    // frame lets the game see the release.
                    Input.SimulateKey(Key(a[1]), true);
                    EngineLoop.Frame();
                    Input.SimulateKey(Key(a[1]), false);
                    break;
                case "hold":
                    // hold e 2 keeps E down through EngineLoop.Run(2), then releases it before the
                    // closing frame.
                    Input.SimulateKey(Key(a[1]), true);
                    EngineLoop.Run(Num(a[2]));
                    Input.SimulateKey(Key(a[1]), false);
                    break;
                // keydown and keyup change key state without extra frames, so a key can stay held
                // across other commands.
                case "keydown": Input.SimulateKey(Key(a[1]), true); break;
                case "keyup": Input.SimulateKey(Key(a[1]), false); break;
                case "scroll":
                    // Prints what the game's own input reads in that frame.
                    Input.SimulateScroll(Num(a[1]));
                    EngineLoop.Frame();
                    // Invariant formatting keeps a dot as the decimal mark on any machine culture,
                    // e.g. 0.50 rather than 0,50.
                    Console.WriteLine(FormattableString.Invariant($"scroll: the game reads {InputManager.instance.GetScrollY():F2}, pull/push {InputManager.instance.KeyPullAndPush():F2}"));
                    // This returns instead of breaking, so no second frame runs after the one
                    // these values were read in.
                    return;
                case "move": GameWorld.Move(Find(a[1]), Vec(a, 2)); break;
                case "push": GameWorld.Push(Find(a[1]), Vec(a, 2)); break;
                // GetComponent searches only the found object, not its children, so the name must
                // reach the object that carries ItemVehicle.
                case "drive": GameWorld.Drive(Find(a[1]).GetComponent<ItemVehicle>(), Num(a[2])); break;
                // Everything after buy, joined with spaces, is the name, so buy Gold Bar needs no
                // quotes.
                case "buy": Console.WriteLine("buy: " + (GameWorld.Buy(string.Join(" ", a.Skip(1))) ? "bought" : "refused")); break;
                case "stow":
                    // The game stores the item in a frame after the request: print what came of it.
                    ItemEquippable stowing = GameWorld.Stow(Find(a[1]));
                    EngineLoop.Frame();
                    // The result is checked on the component Stow returned, one frame after the
                    // request.
                    Console.WriteLine("stow: " + (GameWorld.IsStowed(stowing) ? "stowed" : "refused"));
                    return;
                // kill alone passes null. kill <name> passes the EnemyParent on that object or its
                // parents (GetComponentInParent checks the object itself too), or null when there
                // is none.
                case "kill": GameWorld.KillPlayer(a.Length > 1 ? Find(a[1]).GetComponentInParent<EnemyParent>() : null); break;
                case "revive": GameWorld.Revive(); break;
                // Any word other than open or close throws ArgumentException, which Main reports
                // with the line number.
                case "menu": GameWorld.Menu(a[1] switch { "open" => true, "close" => false, _ => throw new ArgumentException("menu open|close") }); break;
                // This returns so the waited span is not followed by Run's usual extra frame.
                case "wait": EngineLoop.Run(Num(a[1])); return;
                // The count is 1 when no number follows the name.
                case "sync": Photon.Pun.Loopback.Sync(a[1], a.Length > 2 ? int.Parse(a[2], CultureInfo.InvariantCulture) : 1); break;
                case "master": Photon.Pun.Loopback.SetMaster(int.Parse(a[1], CultureInfo.InvariantCulture)); break;
                case "say":
                    // The local player's microphone hears a tone for that long.
                    PlayerAvatar.instance.GetComponentInChildren<Photon.Voice.Unity.Recorder>().Speak(Num(a[1]));
                    // The loop runs for the same span the tone was given, so the next command
                    // starts only after that span.
                    EngineLoop.Run(Num(a[1]));
                    break;
                // With no argument every object is listed. Otherwise the rest of the line, spaces
                // kept, is the filter.
                case "dump": Dump(a.Length > 1 ? string.Join(" ", a.Skip(1)) : null); return;
                case "patches": Patches(); return;
                default: throw new ArgumentException("unknown command " + a[0]);
            }
            // Commands that break arrive here for one frame, so their change is processed before
            // the next line is read.
            EngineLoop.Frame();
        }

        /// <summary>
        /// cart and pocket both use SpawnCart and differ only in the bool they pass. yaw is 0 when
        /// token 6 is absent. Example: spawn cart c1 0 0 5 90 makes a cart labelled c1 at (0, 0, 5)
        /// with yaw 90.
        /// </summary>
        private static void Spawn(string[] a)
        {
            // spawn <kind> <label> x y z [yaw]
            Vector3 at = Vec(a, 3);
            float yaw = a.Length > 6 ? Num(a[6]) : 0f;
            Component made = a[1] switch
            {
                "cart" => GameWorld.SpawnCart(at, false, yaw),
                "pocket" => GameWorld.SpawnCart(at, true, yaw),
                "scout" => GameWorld.SpawnVehicle(at, VehicleKind.Scout, yaw),
                "hauler" => GameWorld.SpawnVehicle(at, VehicleKind.Hauler, yaw),
                "valuable" => GameWorld.SpawnValuable(at),
                "huntsman" => GameWorld.SpawnHuntsman(at, yaw),
                _ => throw new ArgumentException("unknown kind " + a[1]),
            };
            Label(a[2], made.gameObject);
        }

        /// <summary>
        /// Reusing a label rebinds it to the new object. The old object stays in the scene but can
        /// then be found only by its name.
        /// </summary>
        private static void Label(string label, GameObject go)
        {
            if (go == null) throw new ArgumentException("nothing spawned for " + label);
            Labels[label] = go;
            Console.WriteLine($"spawned {label}: {go.name} at {go.transform.position}");
        }

        /// <summary>A label given at spawn, else the first live object with that name, active ones (not prefab copies) first.</summary>
        private static GameObject Find(string name)
        {
            // A label whose object was destroyed compares equal to null under Unity's ==, so the
            // lookup falls through to the name search.
            if (Labels.TryGetValue(name, out GameObject go) && go != null) return go;
            // "NAME#2": the second object of that name.
            Match numbered = Regex.Match(name, @"^(.+)#([1-9]\d*)$");
            string plain = numbered.Success ? numbered.Groups[1].Value : name;
            // For example, crate#3 searches for crate and skips 2. crate#0 does not match the
            // pattern (no zero index), so it is searched as the literal name crate#0.
            int skip = numbered.Success ? int.Parse(numbered.Groups[2].Value) - 1 : 0;
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets outside any
            // scene. OrderBy on !activeInHierarchy puts active ones first (false sorts before
            // true), and it is stable, so ties keep Unity's order.
            return Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == plain).OrderBy(g => !g.activeInHierarchy).Skip(skip).FirstOrDefault()
                   ?? throw new ArgumentException("no object " + name);
        }

        /// <summary>
        /// This is the union of all collider bounds on the object and its active children, in world
        /// space. Colliders spanning x 0–2 and 4–6 give a centre x of 3. An object with no collider
        /// falls back to its pivot.
        /// </summary>
        private static Vector3 Center(GameObject go)
        {
            Collider[] colliders = go.GetComponentsInChildren<Collider>();
            if (colliders.Length == 0) return go.transform.position;
            // Starting from the first collider's bounds, not a default Bounds, keeps the world
            // origin out of the union.
            Bounds b = colliders[0].bounds;
            foreach (Collider c in colliders) b.Encapsulate(c.bounds);
            return b.center;
        }

        /// <summary>
        /// Prints one line per GameObject, including inactive ones and assets. The filter is a
        /// case-insensitive substring of the slash path: dump cart/handle matches
        /// Level/Cart/Handle.
        /// </summary>
        private static void Dump(string filter)
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                string path = PathOf(go.transform);
                if (filter != null && path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var sb = new StringBuilder($"{path} [{(go.activeInHierarchy ? "active" : "inactive")}] {go.transform.position}");
                foreach (Component c in go.GetComponents<Component>())
                {
                    // Every object has a Transform, and its position is already on the line.
                    if (c is Transform) continue;
                    sb.Append(' ').Append(c.GetType().Name);
                    if (c is TMPro.TMP_Text t && !string.IsNullOrEmpty(t.text)) sb.Append($" \"{t.text}\"");
                    if (c is UnityEngine.UI.Text u && !string.IsNullOrEmpty(u.text)) sb.Append($" \"{u.text}\"");
                    // A RawImage with no texture is drawn by Unity with its white default texture,
                    // hence "white".
                    if (c is UnityEngine.UI.RawImage r && r.enabled) sb.Append($" (shows {(r.texture != null ? r.texture.name : "white")})");
                    if (c is PhysGrabCart cart) sb.Append($" (cargo: {cart.itemsInCartCount}{string.Concat(cart.itemsInCart.Where(o => o != null).Select(o => ", " + o.name))})");
                    if (c is PhysGrabObjectImpactDetector d && d.currentCart != null) sb.Append($" (cart: {d.currentCart.name})");
                    // Only sources that are playing are sampled, so the printed level is of
                    // current output.
                    if (c is AudioSource s && s.isPlaying) sb.Append($" (playing, level {Level(s):F3})");
                    if (c is InventorySpot spot && spot.CurrentItem != null) sb.Append($" (holds: {spot.CurrentItem.name})");
                    if (c is HurtCollider h) sb.Append($" (ignores: {string.Join(", ", h.ignoreObjects.Where(o => o != null).Select(o => o.name))})");
                }
                Console.WriteLine(sb.ToString());
            }
        }

        /// <summary>The root mean square of what a source put out last (channel 0).</summary>
        private static float Level(AudioSource source)
        {
            // Silence gives 0, and a signal held at ±0.5 gives 0.5.
            var samples = new float[512];
            source.GetOutputData(samples, 0);
            return Mathf.Sqrt(samples.Sum(x => x * x) / samples.Length);
        }

        /// <summary>
        /// This builds the root-to-object path by recursion, e.g. Level/Cart/Handle.
        /// </summary>
        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>Each [HarmonyPatch] class of the plug-in and whether its target carries its patch.</summary>
        private static void Patches()
        {
            int applied = 0, missing = 0;
            // Every patch method Harmony has applied, gathered once.
            var appliedMethods = new HashSet<System.Reflection.MethodInfo>(Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Select(patch => patch.PatchMethod));
            // Only the plug-in's own assembly is scanned.
            foreach (Type type in typeof(UniversalCartHitch.UniversalCartHitch).Assembly.GetTypes())
            {
                // Only a class-level [HarmonyPatch] counts (inherited attributes are not read), so
                // a class that carries the attribute only on its methods is not listed.
                if (!type.GetCustomAttributes(typeof(HarmonyPatch), false).Any()) continue;
                // A patch method is a static method with a Harmony prefix, postfix, transpiler or
                // finalizer attribute, or one named after Harmony's convention. Only static
                // methods are looked at, since Harmony patch methods are static.
                List<System.Reflection.MethodInfo> done = type.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                    .Where(m => m.GetCustomAttributes(true).Any(x => x is HarmonyPrefix || x is HarmonyPostfix || x is HarmonyTranspiler || x is HarmonyFinalizer)
                                || new[] { "Prefix", "Postfix", "Transpiler", "Finalizer" }.Contains(m.Name)).ToList();
                // A class with no recognisable patch method counts as not applied. So does a class
                // where only one of two patch methods is applied.
                bool ok = done.Count > 0 && done.All(appliedMethods.Contains);
                Console.WriteLine($"patch {type.FullName}: {(ok ? "applied" : "NOT applied")}");
                if (ok) applied++; else missing++;
            }
            Console.WriteLine($"patches: {applied} applied, {missing} not applied");
        }

        /// <summary>
        /// Reads three numbers starting at index i, so Vec(a, 2) takes a[2], a[3] and a[4]. Too few
        /// tokens throw IndexOutOfRangeException, which Main reports.
        /// </summary>
        private static Vector3 Vec(string[] a, int i) => new(Num(a[i]), Num(a[i + 1]), Num(a[i + 2]));

        /// <summary>
        /// Parsing uses the invariant culture with the default styles, which allow group
        /// separators. So 1.5 is one and a half, but 1,5 reads as 15.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Key names are case-insensitive, so space and SPACE both give KeyCode.Space. An unknown
        /// name throws ArgumentException. A number such as 32 is accepted as that KeyCode value.
        /// </summary>
        private static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
    }
}

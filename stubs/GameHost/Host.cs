// Stand-in for the running game: it opens a world as the hosting player, creates the game's
// content and the local player, loads the plugin as BepInEx does, runs frames in real time and
// carries out the player's typed commands, printing what the player sees.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public sealed class Host : IDisposable
    {
        const double FrameSeconds = .02;
        readonly Stopwatch clock = Stopwatch.StartNew();
        double lastFrame;
        BaseUnityPlugin plugin;

        public bool Quitted { get; private set; }
        public Player Player => Player.m_localPlayer;

        public static Host Start(string saveDir, string worldName)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Host host = new Host();
            Paths.ConfigPath = Path.Combine(saveDir, "config");
            ZNet.OpenWorld(saveDir, worldName);
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("MusicMan").AddComponent<MusicMan>();
            new GameObject("Main Camera").AddComponent<Camera>().gameObject.AddComponent<GameCamera>();
            Game game = new GameObject("_GameMain").AddComponent<Game>();
            Content.Create();
            host.plugin = Chainloader.LoadPlugin(typeof(DreadRifts.Plugin));
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // The character is loaded once the mod's items exist, so its saved items are found.
            game.m_playerPrefab = Content.PlayerPrefab;
            game.m_playerProfile = new PlayerProfile(Path.Combine(saveDir, "characters", "Viking.fch"), FileHelpers.FileSource.Local);
            game.m_playerProfile.Load();
            game.SpawnPlayer(new Vector3(0, Ground(0, 0), 0));
            host.Frame();
            return host;
        }

        // Runs one typed command; what it prints also goes to the returned text.
        public string Run(string commandLine)
        {
            TextWriter screen = System.Console.Out;
            StringWriter copy = new StringWriter();
            System.Console.SetOut(new Tee(screen, copy));
            try
            {
                Execute(commandLine);
            }
            catch (Exception error)
            {
                Say("[error] " + error.Message);
            }
            finally
            {
                System.Console.SetOut(screen);
            }
            return copy.ToString();
        }

        // Saves the world and the character, then unloads the plugin.
        public void Quit()
        {
            if (Quitted) return;
            Quitted = true;
            Game.instance.Shutdown();
            if (plugin) UnityEngine.Object.DestroyImmediate(plugin);
            Say("saved the world and the character");
        }

        // Ends the game: every object is destroyed, so the next host starts from nothing.
        public void Dispose()
        {
            Quit();
            Engine.Reset();
            ZNetView.m_initZDO = null;
        }

        void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            // Unlike Unity, which caps a frame's time at Time.maximumDeltaTime (a third of a
            // second by default) and sets no floor, each step here is held between 0.001 and 0.1 s
            // of the real time since the last one, so a 5 s pause between commands still gives a
            // single 0.1 s step.
            Engine.Frame((float)Math.Min(.1, Math.Max(.001, now - lastFrame)));
            lastFrame = now;
        }

        // Runs frames about 50 times a second until the wall-clock time has passed or `done` says so.
        public void Wait(double seconds, Func<bool> done = null)
        {
            double end = clock.Elapsed.TotalSeconds + seconds;
            do
            {
                Frame();
                double rest = lastFrame + FrameSeconds - clock.Elapsed.TotalSeconds;
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            while (clock.Elapsed.TotalSeconds < end && (done == null || !done()));
        }

        void Execute(string line)
        {
            // '#' starts a comment at the line's start or after a space (a label may hold "#2").
            string text = Regex.Replace(line, @"(^|\s)#.*$", "").Trim();
            if (text.Length == 0) return;
            Say("> " + text);
            List<string> args = Split(text);
            string verb = args[0].ToLowerInvariant();
            string rest = text.Substring(args[0].Length).Trim().Trim('"');
            Player player = Player;
            switch (verb)
            {
                case "wait": Wait(Number(args, 1)); return;
                case "setkey":
                    ZoneSystem.instance.SetGlobalKey(args[1]);
                    Say("world key set: " + args[1]);
                    break;
                case "spawn": Spawn(args[1], args.Count > 2 ? (int)Number(args, 2) : 1); break;
                case "build": Build(rest); break;
                case "remove":
                    Piece piece = Nearest<Piece>(rest);
                    Say(!piece ? "no " + rest + " here" : player.RemovePiece(piece) ? "removed " + rest : "you cannot remove " + rest);
                    break;
                case "goto": Goto(args); break;
                case "face":
                    player.transform.rotation = Quaternion.LookRotation(Flat(new Vector3(Number(args, 1), 0, Number(args, 2)) - player.transform.position));
                    Position();
                    break;
                case "pos": Position(); break;
                case "nearby": Nearby(args.Count > 1 ? Number(args, 1) : 20); break;
                case "inspect":
                    Transform found = Nearest<Transform>(rest, t => Clean(t.name) == rest);
                    if (found) Dump(found.gameObject, "");
                    else Say("no " + rest + " here");
                    break;
                case "use":
                    MonoBehaviour usable = Nearest<MonoBehaviour>(rest, b => b is Interactable);
                    if (!usable) Say("nothing named " + rest + " to use");
                    else if (!((Interactable)usable).Interact(player, false, false)) Say("nothing happens");
                    break;
                case "hover":
                    MonoBehaviour hoverable = Nearest<MonoBehaviour>(rest, b => b is Hoverable);
                    Say(hoverable ? Plain(((Hoverable)hoverable).GetHoverText()) : "nothing named " + rest + " here");
                    break;
                case "press": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), args[1], true)); break;
                case "screen": Screen(); break;
                case "click": Click(rest); break;
                case "attack":
                    Character prey = NearestCharacter(args[1]);
                    if (!prey)
                    {
                        Say("no " + args[1] + " here");
                        break;
                    }
                    player.m_attack.DoMeleeAttack(player, prey.gameObject, args.Count > 2 ? Number(args, 2) : player.m_attack.m_damage);
                    Health(prey);
                    break;
                case "hit": Hit(args); break;
                case "shoot": Shoot(args); break;
                case "summon": Summon(args); break;
                case "pickup": Pickup(); break;
                case "die":
                    HitData death = new HitData();
                    death.m_damage.m_damage = player.GetHealth();
                    player.Damage(death);
                    Say(player.IsDead() ? "you died" : "you are still alive");
                    break;
                case "inventory": Inventory(); break;
                case "equip":
                    ItemDrop.ItemData equipped = Item(rest);
                    if (equipped != null) equipped.m_equipped = true;
                    Say(equipped != null ? "equipped " + rest : "no " + rest + " in the inventory");
                    break;
                case "wear":
                    ItemDrop.ItemData worn = Item(args[1]);
                    if (worn != null) worn.m_durability = Math.Max(0, worn.m_durability - Number(args, 2));
                    Say(worn != null ? args[1] + " durability " + worn.m_durability.ToString("0.#") : "no " + args[1] + " in the inventory");
                    break;
                case "config":
                    var entry = plugin.Config[args[1], args[2]];
                    entry.SetSerializedValue(args[3]);
                    Say(args[1] + " / " + args[2] + " = " + entry.GetSerializedValue());
                    break;
                case "quit":
                    Quit();
                    return;
                default: Say("unknown command: " + verb); break;
            }
            Frame();
        }

        static void Say(string text) => System.Console.Out.WriteLine(text);

        // Words split at spaces; quotes hold a word with spaces.
        static List<string> Split(string text)
            => Regex.Matches(text, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();

        static float Number(List<string> args, int index) => float.Parse(args[index], CultureInfo.InvariantCulture);
        static string Clean(string name) => name.Replace("(Clone)", "");
        static string Plain(string text) => Regex.Replace(text ?? "", "</?(color|b|i|size)[^>]*>", "");
        static string P(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z).normalized;

        // The ground's height: the loaded terrain with its edits, else the generated ground.
        static float Ground(float x, float z)
        {
            Vector3 point = new Vector3(x, 0, z);
            Heightmap map = Heightmap.FindHeightmap(point);
            if (map && map.GetWorldHeight(point, out float height)) return height;
            return WorldGenerator.instance.GetHeight(x, z, out _);
        }

        float Distance(Vector3 point) => Vector3.Distance(point, Player.transform.position);

        // An object answers to its own name (without "(Clone)") or one of its parents' names.
        static bool Named(GameObject go, string name)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
                if (string.Equals(Clean(t.gameObject.name), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        T Nearest<T>(string name, Func<T, bool> where = null) where T : Component
            => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Where(c => Named(c.gameObject, name) && (where == null || where(c)))
                .OrderBy(c => Distance(c.transform.position)).FirstOrDefault();

        Character NearestCharacter(string name) => Nearest<Character>(name, c => c != Player);

        // The target of a hit: `me`, `altar` (a static target), a creature, a piece or any object.
        GameObject Target(string name)
        {
            if (name == "me") return Player.gameObject;
            if (name == "altar")
                return UnityEngine.Object.FindObjectsByType<StaticTarget>(FindObjectsSortMode.None).OrderBy(s => Distance(s.transform.position)).FirstOrDefault()?.gameObject;
            Component found = (Component)NearestCharacter(name) ?? (Component)Nearest<Piece>(name) ?? Nearest<Transform>(name);
            return found ? found.gameObject : null;
        }

        void Health(Component target)
        {
            ZNetView view = target.GetComponentInParent<ZNetView>();
            Character character = target.GetComponentInParent<Character>();
            string name = character == Player ? "you" : Clean(target.name);
            if (view && !view.IsValid() || character && character.IsDead()) Say(name + ": dead");
            else if (character) Say(name + ": health " + character.GetHealth().ToString("0") + "/" + character.GetMaxHealth().ToString("0"));
            else if (view && view.GetZDO().GetFloat(ZDOVars.s_health, -1) >= 0) Say(name + ": health " + view.GetZDO().GetFloat(ZDOVars.s_health).ToString("0"));
        }

        void Spawn(string name, int count)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(name);
            if (item)
            {
                ItemDrop.ItemData kind = item.GetComponent<ItemDrop>().m_itemData;
                for (int left = count; left > 0;)
                {
                    ItemDrop.ItemData stack = kind.Clone();
                    stack.m_stack = Math.Min(left, kind.m_shared.m_maxStackSize);
                    left -= stack.m_stack;
                    if (Player.GetInventory().AddItem(stack)) continue;
                    Say("the inventory is full");
                    return;
                }
                Say("added " + name + " ×" + count);
                return;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (!prefab || !prefab.GetComponent<Character>())
            {
                Say("unknown item or creature: " + name);
                return;
            }
            Vector3 forward = Flat(Player.transform.forward);
            Vector3 at = Player.transform.position + forward * 5;
            at.y = Ground(at.x, at.z);
            for (int i = 0; i < count; i++) UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-forward));
            Say("spawned " + name + " ×" + count + " at " + P(at));
        }

        void Build(string name)
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject prefab = table.m_pieces.FirstOrDefault(p => p && (p.name == name || p.GetComponent<Piece>().m_name == name));
            if (!prefab)
            {
                Say("the hammer has no " + name);
                return;
            }
            Vector3 forward = Flat(Player.transform.forward);
            Vector3 at = Player.transform.position + forward * 8;
            at.y = Ground(at.x, at.z);
            if (Player.PlacePiece(prefab.GetComponent<Piece>(), at, Quaternion.LookRotation(-forward))) Say("built " + name + " at " + P(at));
        }

        void Goto(List<string> args)
        {
            bool ground = args.Count < 4;
            Vector3 target = ground ? new Vector3(Number(args, 1), 0, Number(args, 2)) : new Vector3(Number(args, 1), Number(args, 2), Number(args, 3));
            if (ground) target.y = Ground(target.x, target.z);
            Player.TeleportTo(target, Player.transform.rotation, true);
            Wait(15, () => !Player.IsTeleporting());
            // The ground under a far target is known once its zone has loaded.
            if (ground && !Player.IsTeleporting()) Player.transform.position = new Vector3(target.x, Ground(target.x, target.z), target.z);
            Position();
        }

        void Position()
        {
            Transform t = Player.transform;
            double yaw = (Math.Atan2(t.forward.x, t.forward.z) * 180 / Math.PI + 360) % 360;
            Say("pos " + P(t.position) + " facing " + yaw.ToString("0") + "° " + WorldGenerator.instance.GetBiome(t.position)
                + (Player.IsTeleporting() ? " (teleporting)" : "") + (Player.IsDead() ? " (dead)" : ""));
        }

        // Networked objects, creatures, usable things and the mod's own objects around the player.
        void Nearby(float radius)
        {
            Assembly mod = typeof(DreadRifts.Plugin).Assembly;
            var near = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject)
                .Where(go => go != Player.gameObject && Distance(go.transform.position) <= radius)
                .Where(go => go.GetComponent<ZNetView>() || go.GetComponent<Character>()
                    || go.GetComponents<MonoBehaviour>().Any(b => b is Interactable || b is Hoverable || b is StaticTarget || b.GetType().Assembly == mod && !(b is BaseUnityPlugin)))
                .OrderBy(go => Distance(go.transform.position)).ToList();
            foreach (GameObject go in near)
            {
                string line = "  " + Clean(go.name) + " " + P(go.transform.position) + " " + Distance(go.transform.position).ToString("0.0") + " m";
                Character character = go.GetComponent<Character>();
                ZNetView view = go.GetComponent<ZNetView>();
                if (character) line += character.IsDead() ? " dead" : " health " + character.GetHealth().ToString("0") + "/" + character.GetMaxHealth().ToString("0");
                else if (view && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_health, -1) >= 0) line += " health " + view.GetZDO().GetFloat(ZDOVars.s_health).ToString("0");
                MonsterAI ai = go.GetComponent<MonsterAI>();
                if (ai && ai.m_targetCreature) line += " target " + (ai.m_targetCreature is Player p ? p.GetPlayerName() : Clean(ai.m_targetCreature.name));
                else if (ai && ai.m_targetStatic) line += " target " + Clean(ai.m_targetStatic.name);
                Say(line);
            }
            if (near.Count == 0) Say("  nothing within " + radius + " m");
        }

        void Dump(GameObject go, string indent)
        {
            Say(indent + Clean(go.name) + (go.activeSelf ? "" : " (inactive)") + " " + P(go.transform.position));
            foreach (Component c in go.GetComponents<Component>())
                if (!(c is Transform)) Say(indent + "  - " + Describe(c));
            foreach (Transform child in go.transform) Dump(child.gameObject, indent + "  ");
        }

        static string Describe(Component c)
        {
            string text = c.GetType().Name;
            if (c is Behaviour b && !b.enabled || c is Renderer r && !r.enabled || c is Collider col && !col.enabled) text += " (disabled)";
            if (c is Light light) text += " intensity " + light.intensity.ToString("0.##");
            if (c is ParticleSystem ps) text += " rate " + ps.emission.rateOverTimeMultiplier.ToString("0.##") + " cap " + ps.main.maxParticles + (ps.isPlaying ? " playing" : " stopped");
            if (c is Text t) text += " \"" + Plain(t.text) + "\"";
            if (c is TextMesh mesh) text += " \"" + mesh.text + "\"";
            if (c is Animator animator) text += animator.GetCurrentAnimatorStateInfo(0).IsTag("open") ? " open" : " closed";
            return text;
        }

        // The status line (texts straight on the front canvas), the open menu and the music.
        void Screen()
        {
            bool menu = false;
            foreach (Transform child in GUIManager.CustomGUIFront.transform)
            {
                if (!child.gameObject.activeSelf) continue;
                Text line = child.GetComponent<Text>();
                if (line)
                {
                    Say("hud: " + Plain(line.text).Replace("\n", "\n     "));
                    continue;
                }
                Say("menu:");
                menu = true;
                Menu(child, "  ");
            }
            if (!menu) Say("menu: none");
            if (GameObject.Find("LoadingScreen")) Say("screen: black (loading)");
            Say("music: " + (MusicMan.instance.GetCurrentMusic()?.m_name ?? "none"));
        }

        void Menu(Transform node, string indent)
        {
            foreach (Transform child in node)
            {
                if (!child.gameObject.activeSelf) continue;
                Button button = child.GetComponent<Button>();
                Text text = child.GetComponent<Text>();
                if (button) Say(indent + (button.interactable ? "[on] " : "[off] ") + Label(button));
                else if (text) Say(indent + Plain(text.text).Replace("\n", "\n" + indent));
                if (!button) Menu(child, indent);
            }
        }

        static string Label(Button button) => button.GetComponentInChildren<Text>()?.text ?? "";

        static IEnumerable<Button> Buttons(Transform node)
        {
            foreach (Transform child in node)
            {
                if (!child.gameObject.activeSelf) continue;
                Button button = child.GetComponent<Button>();
                if (button) yield return button;
                else foreach (Button inner in Buttons(child)) yield return inner;
            }
        }

        void Click(string label)
        {
            Match numbered = Regex.Match(label, @"^(.*)#(\d+)$");
            int index = numbered.Success ? int.Parse(numbered.Groups[2].Value) - 1 : 0;
            if (numbered.Success) label = numbered.Groups[1].Value;
            Button button = Buttons(GUIManager.CustomGUIFront.transform).Where(b => Label(b) == label).Skip(index).FirstOrDefault();
            if (!button) Say("no button " + label);
            else if (!button.interactable) Say(label + " is off");
            else button.onClick.Invoke();
        }

        void Hit(List<string> args)
        {
            Humanoid attacker = NearestCharacter(args[1]) as Humanoid;
            GameObject target = Target(args[2]);
            if (!attacker || !target)
            {
                Say(!attacker ? "no " + args[1] + " here" : "no " + args[2] + " here");
                return;
            }
            attacker.m_attack.DoMeleeAttack(attacker, target, args.Count > 3 ? Number(args, 3) : attacker.m_attack.m_damage);
            Health(target.transform);
        }

        void Shoot(List<string> args)
        {
            Humanoid attacker = NearestCharacter(args[1]) as Humanoid;
            GameObject target = Target(args[2]);
            if (!attacker || !target || !attacker.m_attack.m_attackProjectile)
            {
                Say(!attacker ? "no " + args[1] + " here" : !target ? "no " + args[2] + " here" : args[1] + " has no projectile");
                return;
            }
            Projectile shot = attacker.m_attack.DoProjectileAttack(attacker, target);
            Wait(10, () => !shot);
            Wait(.2);
            if (target) Health(target.transform);
        }

        void Summon(List<string> args)
        {
            Humanoid attacker = NearestCharacter(args[1]) as Humanoid;
            GameObject prefab = ZNetScene.instance.GetPrefab(args[2]);
            if (!attacker || !prefab)
            {
                Say(!attacker ? "no " + args[1] + " here" : "unknown creature " + args[2]);
                return;
            }
            SpawnAbility ability = new GameObject("SpawnAbility").AddComponent<SpawnAbility>();
            ability.transform.position = attacker.transform.position;
            ability.m_spawnPrefab = new[] { prefab };
            ability.Setup(attacker);
            Wait(5, () => !ability);
            Say(args[1] + " summons " + args[2]);
        }

        void Pickup()
        {
            ItemDrop[] drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Distance(d.transform.position) <= 3).ToArray();
            int seen = 0;
            foreach (ItemDrop drop in drops)
            {
                ZNetView view = drop.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) continue;
                seen++;
                drop.AutoStackItems();
                int stack = drop.m_itemData.m_stack;
                drop.Pickup(Player);
                Say(view.IsValid() ? drop.m_itemData.m_shared.m_name + " stays on the ground" : "picked up " + drop.m_itemData.m_shared.m_name + " ×" + stack);
            }
            if (seen == 0) Say("nothing to pick up");
        }

        ItemDrop.ItemData Item(string name)
            => Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == name || i.m_shared.m_name == name);

        void Inventory()
        {
            var items = Player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
            foreach (ItemDrop.ItemData item in items)
            {
                string data = string.Join(", ", item.m_customData.Select(pair => pair.Key + "=" + pair.Value));
                Say("  (" + item.m_gridPos.x + "," + item.m_gridPos.y + ") " + (item.m_dropPrefab ? item.m_dropPrefab.name : "?") + " \"" + item.m_shared.m_name + "\" ×" + item.m_stack
                    + " durability " + item.m_durability.ToString("0") + "/" + item.GetMaxDurability().ToString("0") + (item.m_equipped ? " equipped" : "") + (data.Length > 0 ? " {" + data + "}" : ""));
            }
            if (items.Count == 0) Say("  (empty)");
        }

        // Writes to the screen and to a command's returned text.
        sealed class Tee : TextWriter
        {
            readonly TextWriter first, second;

            public Tee(TextWriter first, TextWriter second)
            {
                this.first = first;
                this.second = second;
            }

            public override Encoding Encoding => first.Encoding;

            public override void Write(char value)
            {
                first.Write(value);
                second.Write(value);
            }

            public override void Write(string value)
            {
                first.Write(value);
                second.Write(value);
            }

            public override void Flush() => first.Flush();
        }
    }
}

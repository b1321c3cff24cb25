// The start: plays the host's part for the four plug-ins on the stand-ins under stubs/. It sets
// BepInEx's paths, loads the plug-ins from its own folder as BepInEx would, starts the game, then runs
// one frame per line of standard input and prints what the player is shown. README.md lists the words.
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Paths.GameRootPath = Directory.GetCurrentDirectory();
Paths.BepInExRootPath = Path.Combine(Paths.GameRootPath, "BepInEx");
Paths.PluginPath = System.AppContext.BaseDirectory;
Chainloader.LoadPlugins(Paths.PluginPath);
Game.Start();
Player p = Player.m_localPlayer;
float lastJump = 0f;
Flush();

for (string line; (line = System.Console.ReadLine()) != null;) {
    string[] w = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
    bool screen = false;
    Time.deltaTime = 0.02f;
    try {
        for (int i = 0; i < w.Length; i++) {
            switch (w[i].ToLowerInvariant()) {
                case "rmb": Input.HoldButton(1); break;
                case "lmb": Input.ClickButton(0); break;
                case "mouse": Input.mousePosition = new Vector3(F(w[++i]), F(w[++i]), 0f); break;
                case "wheel": Input.scrollWheel = F(w[++i]); break;
                case "wait": Time.deltaTime = F(w[++i]); break;
                case "move": p.GetComponent<Rigidbody>().velocity = V(w, ref i); break;
                case "look": p.m_lookDir = V(w, ref i); break;
                case "jump": // no physics here: the player is back on the ground within the frame
                    Vector3 before = p.GetVelocity();
                    p.Jump();
                    lastJump = p.GetVelocity().y;
                    p.GetComponent<Rigidbody>().velocity = before;
                    break;
                case "attack": p.StartAttack(); break;
                case "spawn":
                    string name = w[++i];
                    Vector3 at = V(w, ref i);
                    bool tamed = i + 1 < w.Length && w[i + 1] == "tamed" && ++i > 0;
                    Game.Spawn(name, at, tamed, i + 1 < w.Length && ObjectDB.instance.GetItemPrefab(w[i + 1]) ? w[++i] : null);
                    break;
                case "setkey": ZoneSystem.instance.SetGlobalKey(w[++i]); break;
                case "raiseskill": p.m_skillLevels[Skills.Find(w[++i])] = F(w[++i]); break;
                case "equip": Game.Give(p, w[++i]); break;
                case "hurt":
                    object damage = new HitData.DamageTypes();
                    typeof(HitData.DamageTypes).GetField("m_" + w[++i]).SetValue(damage, F(w[++i]));
                    p.Damage(new HitData { m_damage = (HitData.DamageTypes)damage });
                    break;
                case "chat": Chat.instance.m_focused = !Chat.instance.m_focused; break;
                case "screen": screen = true; break;
                default: Input.PressKey(System.Enum.Parse<KeyCode>(w[i], true)); break;
            }
        }
    } catch (System.Exception e) { System.Console.WriteLine("? " + line + ": " + e.Message); continue; }
    Engine.RunFrame();
    Flush();
    if (screen) Show();
}

static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
static Vector3 V(string[] w, ref int i) => new Vector3(F(w[++i]), F(w[++i]), F(w[++i]));

static void Flush() {
    foreach (string line in Engine.Output) System.Console.WriteLine(line);
    Engine.Output.Clear();
}

void Show() {
    foreach ((Rect rect, string text, Color color) in GUI.Drawn)
        System.Console.WriteLine(text == null ? $"  box {rect} {color}" : $"  label {rect} {color}: {text.Replace("\n", " / ")}");
    p.GetTotalFoodValue(out float foodHp, out _, out _);
    System.Console.WriteLine($"  player: health {p.GetHealth():0.##}/{p.GetMaxHealth():0.##}, carry {p.GetMaxCarryWeight():0.##}, armor {p.GetBodyArmor():0.##}, food HP {foodHp:0.##}, jog x{p.GetJogSpeedFactor():0.###}, run x{p.GetRunSpeedFactor():0.###}, last jump {lastJump:0.##} m/s");
    ItemDrop.ItemData weapon = p.GetCurrentWeapon();
    if (weapon != null) {
        HitData.DamageTypes d = weapon.GetDamage(weapon.m_quality, 0f);
        System.Console.WriteLine($"  weapon: {weapon.m_shared.m_name}: " + string.Join(", ", typeof(HitData.DamageTypes).GetFields()
            .Select(f => (f.Name.Substring(2), (float)f.GetValue(d))).Where(x => x.Item2 != 0f).Select(x => $"{x.Item1} {x.Item2:0.##}")));
    }
    System.Console.WriteLine("  inventory: " + string.Join(", ", p.GetInventory().GetAllItems().Select(i => $"{i.m_shared.m_name} x{i.m_stack}")));
    Transform hand = Attach(p, "RightHand_Attach"), left = Attach(p, "LeftHand_Attach");
    System.Console.WriteLine($"  model scale {p.transform.localScale.x:0.00}, hands: right {hand.localRotation} left {left.localRotation}");
    if (hand.childCount > 0) System.Console.WriteLine("  in hand: " + Tree(hand.GetChild(0)));
    GameCamera cam = Object.FindObjectsOfType<GameCamera>()[0];
    System.Console.WriteLine($"  camera: {cam.transform.position} looking {cam.transform.rotation}, fov {cam.GetComponent<Camera>().fieldOfView:0.0}, zoom {cam.m_minDistance:0.0#}-{cam.m_maxDistance:0.0#}");
    System.Console.WriteLine("  playing: " + string.Join(", ", Object.FindObjectsOfType<AudioSource>().Where(a => a.isPlaying).Select(a => a.clip.name)));
    System.Console.WriteLine("  skills: " + string.Join(", ", p.m_skillLevels.Select(s => $"{Skills.GetName(s.Key)} {s.Value:0.##}")));
    foreach (Character c in Character.GetAllCharacters().Where(c => c != p)) {
        Transform held = Attach(c, "RightHand_Attach");
        System.Console.WriteLine($"  {c.name}{(c.IsTamed() ? " (tamed)" : "")} at {c.transform.position}: health {c.GetHealth():0.##}, velocity {c.GetVelocity()}, scale {c.transform.localScale.x:0.00}"
            + (held.childCount > 0 ? ", holding " + Tree(held.GetChild(0)) : ""));
    }
    foreach (Destructible o in Object.FindObjectsOfType<Destructible>()) System.Console.WriteLine($"  {o.name}: health {o.m_health:0.##}");
}

static Transform Attach(Component body, string name) => body.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

// The held item and what is built under it: hidden renderers, inactive parts and scaled ones marked.
static string Tree(Transform t) {
    Renderer r = t.GetComponent<Renderer>();
    string marks = (r != null && !r.enabled ? " hidden" : "") + (t.gameObject.activeInHierarchy ? "" : " off") + (t.localScale.y != 1f && t.childCount > 0 ? $" scale {t.localScale.y:0.##}" : "");
    return t.name + marks + (t.childCount == 0 ? "" : " [" + string.Join(", ", Enumerable.Range(0, t.childCount).Select(i => Tree(t.GetChild(i)))) + "]");
}

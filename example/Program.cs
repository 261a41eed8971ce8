// The start: does the host's part of loading the mod the way Everest does, on the stand-ins in stubs/,
// then runs a short scene that shows the mod's jobs, and prints a line for each step.
// Usage: dotnet run --project example -- <settings.yaml> [--celestenet]
using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.AvaliSkin;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Entities;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.CelesteNet.Server;
using Microsoft.Xna.Framework;
using Monocle;

public static class Program {
    public static void Main(string[] args) {
        // Without a settings path there is nothing to load or save, so it prints the usage and
        // returns before anything is booted.
        if (args.Length < 1) {
            Console.WriteLine("Usage: dotnet run --project example -- <settings.yaml> [--celestenet]");
            return;
        }
        // The flag may stand anywhere among the arguments, but the settings path is always the
        // first argument.
        bool celesteNet = args.Contains("--celestenet");
        AvaliSkinModule module = Start(args[0], celesteNet);

        TextMenu menu = new TextMenu();
        // The section is built as from the main menu (inGame false); each item is printed with its
        // hidden or disabled marks, and a submenu's groups are printed one line per label.
        module.CreateModMenuSection(menu, false);
        Console.WriteLine("Mod options menu:");
        foreach (TextMenu.Item item in menu.Items) {
            Console.WriteLine($"  {item}{State(item)}");
            if (item is TextMenuExt.OptionSubMenu submenu)
                foreach ((string label, var items) in submenu.Menus)
                    Console.WriteLine($"    [{label}] " + string.Join(", ", items.Select(i => i + State(i))));
        }

        RunScene(celesteNet);
        // Saving goes back to the path the settings were read from, so a run without that file
        // leaves one holding the current settings.
        Stop(module, args[0]);
    }

    /// <summary>Boots the game, loads the mod folder that holds AvaliSkin.dll, creates the module with its settings, and loads it.</summary>
    public static AvaliSkinModule Start(string settingsPath, bool celesteNet) {
        Console.WriteLine("Booting the game");
        // The engine and GFX must exist before LoadDir, because mounting the mod folder adds its
        // sprites and textures to GFX.SpriteBank and GFX.Game.
        new Engine();
        GFX.Load();
        // Both lists are static, so clearing them keeps a second Start in the same process from
        // listing or mounting the mod folder twice.
        Everest.Loader.Loaded.Clear();
        Everest.Content.Mods.Clear();
        // The mod folder is the one holding the built AvaliSkin assembly; LoadDir reads
        // everest.yaml there and fails if the file is absent.
        EverestModuleMetadata meta = Everest.Loader.LoadDir(Path.GetDirectoryName(typeof(AvaliSkinModule).Assembly.Location));
        Console.WriteLine($"Loaded mod {meta.Name} {meta.Version} ({meta.DLL})");
        if (celesteNet) {
            // The client is only listed, not loaded, so DependencyLoaded accepts any
            // CelesteNet.Client dependency of major version 2 up to 2.3.0, e.g. 2.1.0, while 3.0.0
            // or 2.4.0 would fail.
            Everest.Loader.Loaded.Add(new EverestModuleMetadata { Name = "CelesteNet.Client", Version = new Version(2, 3, 0) });
            Console.WriteLine("Loaded mod CelesteNet.Client 2.3.0");
        }
        AvaliSkinModule module = new AvaliSkinModule();
        // A missing file leaves a new default settings object, which is why the next line only
        // reports which of the two cases happened.
        module.LoadSettings(settingsPath);
        Console.WriteLine(File.Exists(settingsPath) ? $"Settings read from {settingsPath}" : "Settings: defaults");
        module.Load();
        module.LoadContent(true);
        Console.WriteLine("Mod loaded");
        return module;
    }

    public static void Stop(AvaliSkinModule module, string settingsPath) {
        module.SaveSettings(settingsPath);
        Console.WriteLine($"Settings saved to {settingsPath}");
        module.Unload();
        Console.WriteLine("Mod unloaded");
    }

    /// <summary>Loads a level through LevelLoader, with a player in Madeline mode in it.</summary>
    public static Player LoadLevel() {
        // The loader's constructor creates the Level and makes it Engine.Scene at once; the loader
        // itself is not kept, and RunScene reads the level back through Engine.Scene.
        new LevelLoader(new Session(), null);
        Player player = new Player(Vector2.Zero, PlayerSpriteMode.Madeline);
        Engine.Scene.Add(player);
        return player;
    }

    private static string State(TextMenu.Item item) => (item.Visible ? "" : " (hidden)") + (item.Disabled ? " (disabled)" : "");

    /// <summary>
    /// Effect parameters are Vector4 colours, printed as the hex of their first three parts with
    /// the fourth dropped; any other value prints as its own text.
    /// </summary>
    private static string Hex(object value) => value is Vector4 v ? new Color(v.X, v.Y, v.Z).ToHex() : value?.ToString();

    /// <summary>
    /// How many SpriteBatch draws have been printed so far, so that each PrintDraws shows only the
    /// draws made since the previous call.
    /// </summary>
    private static int printed;

    private static void PrintDraws() {
        var lines = Draw.SpriteBatch.Draws.Skip(printed).Select(draw => draw.Technique == null ? $"    draw {draw.What} (no effect)" :
            $"    draw {draw.What} with {draw.Technique}: dash {Hex(draw.Parameters["recolor1_rgb_to"])}, " +
            $"light body {Hex(draw.Parameters["rehue1_rgb_to"])}, dark body {Hex(draw.Parameters["rehue2_rgb_to"])}");
        // Equal lines are merged with a count, e.g. three identical draws print once followed by
        // (x3); GroupBy keeps the order in which each line first appears.
        foreach (var same in lines.GroupBy(line => line))
            Console.WriteLine(same.Key + (same.Count() > 1 ? $" (x{same.Count()})" : ""));
        // Draws only grows, so its count marks where the next call starts.
        printed = Draw.SpriteBatch.Draws.Count;
    }

    private static void RunScene(bool celesteNet) {
        Player player = LoadLevel();
        Level level = (Level)Engine.Scene;
        Console.WriteLine("Level loaded; player in Madeline mode plays walk");
        player.Sprite.Play("walk");
        // The sprite is held on one frame of walk so that every render in the loop draws the same
        // frame.
        player.Sprite.SetAnimationFrame(5);
        // Dashes 0, 1 and 2 cover the player's three dash colours (used, normal, two dashes); each
        // pass prints hair, trail, the render's draws and the particles of one dash.
        for (int dashes = 0; dashes <= 2; dashes++) {
            player.Dashes = dashes;
            player.UpdateHair(true);
            Console.WriteLine($"  {dashes} dashes: hair {player.Hair.Color.ToHex()}, trail {player.GetCurrentTrailColor().ToHex()}");
            player.Render();
            PrintDraws();
            // Cleared first so the printed particles are only the ones this DashUpdate emitted.
            level.ParticlesFG.Emitted.Clear();
            player.DashUpdate();
            Console.WriteLine($"    dash particles: {string.Join(", ", level.ParticlesFG.Emitted.Select(p => p.Color.ToHex()))}");
        }

        Entity cutscene = new Entity();
        level.Add(cutscene);
        // A PlayerSprite on a plain entity rather than on a Player, rendered as a cutscene sprite
        // would be.
        PlayerSprite loose = new PlayerSprite(PlayerSpriteMode.Madeline);
        cutscene.Add(loose);
        loose.Play("idle");
        Console.WriteLine("Cutscene sprite renders");
        loose.Render();
        PrintDraws();

        Console.WriteLine("Payphone and lookout made");
        // Both are made and rendered directly without being added to the level.
        new Payphone(Vector2.Zero).Render();
        new Lookout(new EntityData(), Vector2.Zero).Render();
        PrintDraws();

        if (celesteNet)
            RunCelesteNet(level);

        Console.WriteLine("The player dies");
        // The player leaves the level before the body is made; the body takes the player's sprite
        // away from it, and the death effect uses the hair colour left by the last UpdateHair.
        level.Remove(player);
        PlayerDeadBody body = new PlayerDeadBody(player, Vector2.Zero);
        level.Add(body);
        body.Render();
        DeathEffect.Draw(player.Position, player.Hair.Color, 1f);
        PrintDraws();
    }

    private static void RunCelesteNet(Level level) {
        CelesteNetServer server = new CelesteNetServer();
        // The client goes on CelesteNetClientModule.Instance, and the context attaches itself to
        // it, so only this client passes received data to the game components; the other client's
        // data is read but not handled.
        CelesteNetClient client = CelesteNetClientModule.Instance.Client = new CelesteNetClient("Madeline");
        new CelesteNetClientContext(Engine.Instance, client);
        Console.WriteLine("CelesteNet: this game's client connects");
        // Connecting first gives this client ID 0; the other client gets ID 1, and each is sent
        // the other's player info.
        server.Connect(client);

        Console.WriteLine("CelesteNet: another player's client connects and sends its skin");
        CelesteNetClient other = new CelesteNetClient("Avali friend");
        server.Connect(other);
        // The skin is relayed as bytes to every other connected client, here only this game's,
        // which reads it into its data context bound to the sender's ID.
        other.Send(new DataPlayerAvaliSkin(other.PlayerInfo, new AvaliConfig {
            Enabled = true, LightBody = new Color(230, 230, 240), DarkBody = new Color(40, 60, 120)
        }));
        PrintSkin("this game", client, other);

        Ghost ghost = new Ghost(other.PlayerInfo, PlayerSpriteMode.Madeline);
        ghost.Hair.Color = new Color(250, 200, 40);
        level.Add(ghost);
        ghost.Sprite.Play("idle");
        Console.WriteLine($"CelesteNet: the ghost of {other.PlayerInfo.Name} renders (hair #fac828)");
        ghost.Render();
        PrintDraws();

        Console.WriteLine("A setting changes (Enabled set again), which runs updateOptions");
        // The self-assignment keeps the value as it is but still calls the setter; the next print
        // shows whether the other client now holds this game's skin.
        AvaliSkinModule.Settings.Enabled = AvaliSkinModule.Settings.Enabled;
        PrintSkin("the other player", other, client);
    }

    private static void PrintSkin(string who, CelesteNetClient receiver, CelesteNetClient sender) {
        // Looks up the last DataPlayerAvaliSkin the receiver got that is bound to the sender's
        // player ID; if none is bound, the no-skin line is printed.
        if (receiver.Data.TryGetBoundRef<DataPlayerInfo, DataPlayerAvaliSkin>(sender.PlayerInfo.ID, out DataPlayerAvaliSkin skin))
            Console.WriteLine($"  {who} has {sender.PlayerInfo.Name}'s skin: enabled {skin.Config.Enabled}, " +
                $"light body {skin.Config.LightBody.ToHex()}, dark body {skin.Config.DarkBody.ToHex()}");
        else
            Console.WriteLine($"  {who} has no skin from {sender.PlayerInfo.Name}");
    }
}

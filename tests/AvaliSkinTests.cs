/*
 * Exercises the Avali skin mod through a scripted host: each test starts the module against a
 * fresh temporary settings file, changes settings or builds the mod menu, then renders players,
 * ghosts, dead bodies and props and checks which sprite bank was used and which recolour
 * parameters reached the sprite batch. The ModTest base owns that lifecycle: Start before anything
 * touches the module, and Dispose unloads it and deletes the file. CelesteNet tests connect two
 * clients to an in-process server and read back the skin packet one client bound to the other's
 * player info. Because the module, settings, hooks and component instance are static, tests depend
 * on running one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod.AvaliSkin;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Entities;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.CelesteNet.Server;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.RuntimeDetour;
using Xunit;
using static Celeste.Mod.AvaliSkin.AvaliSkinSettings;

// The module, its settings and the hooks are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the mod as the example's start does (no settings file), and unloads it after the test.</summary>
public abstract class ModTest : IDisposable {
    protected AvaliSkinModule Module;
    /// <summary>
    /// A new GUID per test instance means no test reads a settings file left by another; Dispose
    /// deletes it again.
    /// </summary>
    protected readonly string SettingsPath = Path.Combine(Path.GetTempPath(), $"avaliskin-{Guid.NewGuid()}.yaml");
    protected static AvaliSkinSettings Settings => AvaliSkinModule.Settings;
    /// <summary>
    /// Throws if nothing has been drawn yet, so callers must render before reading it.
    /// </summary>
    protected static SpriteBatch.Drawn LastDraw => Draw.SpriteBatch.Draws.Last();

    protected void Start(bool celesteNet = false) {
        // The component instance is static and would otherwise outlive the test that created it;
        // clearing it first means Instance is only non-null when this Start made one.
        CelesteNetAvaliComponent.Instance = null;
        Module = Program.Start(SettingsPath, celesteNet);
    }

    public void Dispose() {
        // Null-conditional because a test may never call Start, or may unload itself and clear
        // Module so the module is not unloaded twice.
        Module?.Unload();
        File.Delete(SettingsPath);
    }

    protected static (Color dash, Color light, Color dark) Colours(SpriteBatch.Drawn draw) {
        // A missing or non-Vector4 parameter gives default (transparent black); otherwise X, Y, Z
        // become red, green and blue and the alpha is not read.
        Color ToColor(string name) => draw.Parameters[name] is Vector4 v ? new Color(v.X, v.Y, v.Z) : default;
        return (ToColor("recolor1_rgb_to"), ToColor("rehue1_rgb_to"), ToColor("rehue2_rgb_to"));
    }

    protected TextMenu BuildMenu() {
        TextMenu menu = new TextMenu();
        Module.CreateModMenuSection(menu, false);
        return menu;
    }

    /// <summary>
    /// Matches by the item's text prefix, and Single throws if no item or more than one matches, so
    /// each label prefix must be unique among items of that type.
    /// </summary>
    protected static T Item<T>(TextMenu menu, string text) where T : TextMenu.Item => menu.Items.OfType<T>().Single(item => item.ToString().StartsWith(text));
}

public class ColourTests : ModTest {
    [Fact]
    public void PresetsHaveTheirColourAndUnknownChoicesFallBack() {
        // An enum value outside the defined choices, such as 99, does not throw but resolves to
        // the same colour the hex test below parses from "1ad589".
        Assert.Equal(new Color(22, 42, 162), ColorUtil.SettingToColor(ColorChoice.BlueDark));
        Assert.Equal(new Color(26, 213, 137), ColorUtil.SettingToColor((ColorChoice)99));
    }

    [Fact]
    public void HexColoursParse() {
        // Hex pairs map in order: 1a is 26, d5 is 213 and 89 is 137.
        Assert.Equal(new Color(26, 213, 137), "1ad589".HexToColor());
        // Leading spaces and the '#' are skipped, and a seventh digit does not change the result.
        Assert.Equal(new Color(26, 213, 137), "  #1ad5897".HexToColor());
        // alpha from 8 digits multiplies every channel
        Assert.Equal(new Color(128, 64, 0, 128), "#ff800080".HexToColor());
        // Five digits are too few for three channels and fail with an index error rather than a
        // parse error.
        Assert.Throws<IndexOutOfRangeException>(() => "#1ad58".HexToColor());
        Color colour = new Color(12, 34, 56);
        // ToHexA output must read back unchanged, which the settings file relies on.
        Assert.Equal(colour, colour.ToHexA().HexToColor());
    }

    [Fact]
    public void PlayerConfigTakesColoursFromTheActiveModes() {
        Start();
        Settings.DashColorModeOpt = DashColorMode.ManualPreset;
        Settings.DashPreset[1] = ColorChoice.Red;
        // PlayerConfig is read fresh after each change, so it reflects settings without any
        // explicit refresh.
        Assert.Equal(ColorUtil.SettingToColor(ColorChoice.Red), AvaliSkinModule.PlayerConfig.DashColors[1]);
        Settings.DashColorModeOpt = DashColorMode.ManualRGB;
        Settings.DashRGBColor[1] = new Color(1, 2, 3);
        Assert.Equal(new Color(1, 2, 3), AvaliSkinModule.PlayerConfig.DashColors[1]);

        Settings.LightBodyPreset = ColorChoice.White;
        Settings.LightBodyRGBColor = new Color(4, 5, 6);
        // With the body mode still on presets, the RGB value set just above is ignored until the
        // mode switches.
        Assert.Equal(Color.White, AvaliSkinModule.PlayerConfig.LightBody);
        Settings.BodyColorModeOpt = ColorMode.ManualRGB;
        Assert.Equal(new Color(4, 5, 6), AvaliSkinModule.PlayerConfig.LightBody);
    }
}

public class HostTests : ModTest {
    [Fact]
    public void SettingsSurviveASaveAndALoad() {
        Start();
        Settings.DashColorModeOpt = DashColorMode.ManualRGB;
        Settings.BodyColorModeOpt = ColorMode.ManualRGB;
        Settings.DashRGBColor[2] = new Color(1, 2, 3);
        Settings.LightBodyRGBColor = new Color(4, 5, 6);
        Settings.DarkBodyRGBColor = new Color(7, 8, 9);
        Settings.DashPreset[0] = ColorChoice.Orange;
        Settings.CelesteNetSync = SendReceive.Receive;
        // The explicit path keeps saving and loading on this test's temporary file.
        Module.SaveSettings(SettingsPath);
        // RGB colours are written as quoted lowercase hex with the alpha pair, here ff for a
        // colour built from three bytes.
        Assert.Contains("'#010203ff'", File.ReadAllText(SettingsPath));

        Module.LoadSettings(SettingsPath);
        Assert.Equal((DashColorMode.ManualRGB, ColorMode.ManualRGB, SendReceive.Receive), (Settings.DashColorModeOpt, Settings.BodyColorModeOpt, Settings.CelesteNetSync));
        Assert.Equal((new Color(1, 2, 3), new Color(4, 5, 6), new Color(7, 8, 9)), (Settings.DashRGBColor[2], Settings.LightBodyRGBColor, Settings.DarkBodyRGBColor));
        Assert.Equal(ColorChoice.Orange, Settings.DashPreset[0]);
    }

    [Theory]
    [InlineData(false, 10)]
    [InlineData(true, 11)]
    public void LoadAddsAndUnloadRemovesEveryHook(bool celesteNet, int hooks) {
        Start(celesteNet);
        // With CelesteNet the module adds one more hook than without, and that extra hook is a
        // second one on PlayerSprite.Render.
        Assert.Equal(hooks, HookRegistry.Total);
        Assert.Equal(celesteNet ? 2 : 1, HookRegistry.Count(typeof(On.Celeste.PlayerSprite.orig_Render)));
        Module.Unload();
        // Clearing Module keeps Dispose from unloading a second time after the count has been
        // checked.
        Module = null;
        Assert.Equal(0, HookRegistry.Total);
    }
}

public class PlayerSkinTests : ModTest {
    [Fact]
    public void PlayerIsDrawnSkinnedThroughTheRecolourEffect() {
        Start();
        Settings.DashColorModeOpt = DashColorMode.ManualRGB;
        Settings.BodyColorModeOpt = ColorMode.ManualRGB;
        Settings.LightBodyRGBColor = new Color(200, 190, 180);
        // Cleared so the key check below sees only banks registered while this level loads and
        // renders.
        PlayerSprite.FrameMetadata.Clear();
        Player player = Program.LoadLevel();
        player.Dashes = 2;
        player.Render();
        // The batch is ended and restarted with the recolour effect for the single player draw,
        // then ended and restarted plain so later draws are unaffected.
        Assert.Equal(new[] { "End", "Begin Recolor", "Draw player_avali  0", "End", "Begin" }, Draw.SpriteBatch.Calls);
        // With two dashes the dash colour comes from slot 2 of the RGB list.
        Assert.Equal((Settings.DashRGBColor[2], new Color(200, 190, 180), new Color(78, 78, 78)), Colours(LastDraw));
        Assert.Equal(new[] { "player_avali", "player_avali_no_backpack", "player_avali_playback" }, PlayerSprite.FrameMetadata.Keys.Order());
    }

    [Fact]
    public void DashColourTintsHairTrailAndParticlesButNotInExternalDash() {
        Start();
        Player player = Program.LoadLevel();
        var particles = ((Level)Engine.Scene).ParticlesFG.Emitted;
        (ParticleType, ParticleType, ParticleType) stock = (Player.P_DashA, Player.P_DashB, Player.P_DashBadB);
        Settings.DashColorModeOpt = DashColorMode.ManualRGB;
        player.UpdateHair(false);
        // Dashes is not set before this first call, and the assertions below expect slot 1 for
        // hair and for the first emitted particle.
        player.DashUpdate();
        player.Dashes = 2;
        player.DashUpdate();
        Assert.Equal((Settings.DashRGBColor[1], Settings.DashRGBColor[2]), (player.Hair.Color, player.GetCurrentTrailColor()));
        Assert.Equal(new[] { Settings.DashRGBColor[1], Settings.DashRGBColor[2] }, particles.Select(p => p.Color));
        // The tint is applied to emitted particles only; the shared static particle types are left
        // as they were.
        Assert.Equal(stock, (Player.P_DashA, Player.P_DashB, Player.P_DashBadB));

        Settings.DashColorModeOpt = DashColorMode.ExternalDash;
        player.UpdateHair(false);
        player.DashUpdate();
        // In ExternalDash the game's own two-dash colour is used for both hair and trail, and the
        // emitted particle is the stock type itself.
        Assert.Equal((Player.TwoDashesHairColor, Player.TwoDashesHairColor), (player.Hair.Color, player.GetCurrentTrailColor()));
        Assert.Same(Player.P_DashB, particles.Last());
    }

    [Fact]
    public void SpriteSwapKeepsTheAnimationAndLeavesOtherModesAlone() {
        Start();
        Player player = Program.LoadLevel();
        player.Sprite.Play("walk");
        player.Sprite.SetAnimationFrame(7);
        player.Render();
        // The bank swap keeps the current animation and frame, so a render mid-walk does not
        // restart it.
        Assert.Equal(("player_avali", "walk", 7), (player.Sprite.BankID, player.Sprite.CurrentAnimationID, player.Sprite.CurrentAnimationFrame));
        Settings.Enabled = false;
        player.Render();
        Assert.Equal(("player", "walk", 7), (player.Sprite.BankID, player.Sprite.CurrentAnimationID, player.Sprite.CurrentAnimationFrame));
        // A null technique means the plain draw path, with no recolour effect.
        Assert.Null(LastDraw.Technique);

        Settings.Enabled = true;
        player.ResetSprite(PlayerSpriteMode.MadelineAsBadeline);
        player.Render();
        // Sprite modes other than plain Madeline keep their own bank even while enabled.
        Assert.Equal("player_badeline", player.Sprite.BankID);
    }

    [Fact]
    public void TogglingEnabledResetsTheSpriteOnTheNextFrameWhileActive() {
        Start();
        Player player = Program.LoadLevel();
        PlayerSprite sprite = player.Sprite;
        Settings.Enabled = false;
        Assert.Same(sprite, player.Sprite);
        // While the player is active, turning the skin off does not touch the sprite immediately;
        // the replacement happens on the next Update.
        player.Update();
        Assert.NotSame(sprite, player.Sprite);

        player.Active = false;
        sprite = player.Sprite;
        Settings.Enabled = true;
        // An inactive player gets no Update, so here the sprite is replaced at once when the
        // setting changes.
        Assert.NotSame(sprite, player.Sprite);
    }
}

public class OtherSpriteTests : ModTest {
    [Fact]
    public void DeadBodyIsDrawnSkinnedWithThePlayersDashColour() {
        Start();
        Settings.DashColorModeOpt = DashColorMode.ManualPreset;
        Player player = Program.LoadLevel();
        // Zero dashes makes the dead body use preset slot 0, which the colour check below relies
        // on.
        player.Dashes = 0;
        PlayerDeadBody body = new PlayerDeadBody(player, Vector2.Zero);
        Engine.Scene.Add(body);
        body.Render();
        Assert.StartsWith("player_avali ", LastDraw.What);
        Assert.Equal(ColorUtil.SettingToColor(Settings.DashPreset[0]), Colours(LastDraw).dash);
    }

    [Fact]
    public void DeathParticlesUseTheAvaliTextureWhileEnabled() {
        Start();
        DeathEffect.Draw(Vector2.Zero, Color.White, 1f);
        Settings.Enabled = false;
        DeathEffect.Draw(Vector2.Zero, Color.White, 1f);
        // Distinct collapses the many particle draws to one texture per call: the Avali texture
        // while enabled, the stock hair texture after.
        Assert.Equal(new[] { "characters/Avali/death_particle", "characters/player/hair00" }, Draw.SpriteBatch.Draws.Select(draw => draw.What).Distinct());
    }

    [Fact]
    public void LooseSpriteTakesTheLocalPlayersColoursOnlyWithAPlayer() {
        Start();
        Settings.DashColorModeOpt = DashColorMode.ManualRGB;
        new LevelLoader(new Session(), null);
        Entity cutscene = new Entity();
        Engine.Scene.Add(cutscene);
        PlayerSprite loose = new PlayerSprite(PlayerSpriteMode.Madeline);
        cutscene.Add(loose);
        loose.Render();
        // With no Player in the scene there are no local colours to use, so the loose sprite stays
        // on the stock bank and draws without the effect.
        Assert.Equal(("player", null), (loose.BankID, LastDraw.Technique));

        Engine.Scene.Add(new Player(Vector2.Zero, PlayerSpriteMode.Madeline) { Dashes = 0 });
        loose.Render();
        // Once a Player with zero dashes is present, the same sprite swaps banks on its next
        // render and takes that player's slot 0 RGB colour.
        Assert.Equal(("player_avali", Settings.DashRGBColor[0]), (loose.BankID, Colours(LastDraw).dash));
    }

    [Fact]
    public void PayphoneAndLookoutTakeTheAvaliEntriesWhenMadeWhileEnabled() {
        Start();
        new Payphone(Vector2.Zero).Render();
        new Lookout(new EntityData(), Vector2.Zero).Render();
        Settings.Enabled = false;
        new Payphone(Vector2.Zero).Render();
        new Lookout(new EntityData(), Vector2.Zero).Render();
        // The bank is chosen when each prop is constructed, so the two made after disabling use
        // the stock entries.
        Assert.Equal(new[] { "payphone_avali idle 0", "lookout_avali idle 0", "payphone idle 0", "lookout idle 0" }, Draw.SpriteBatch.Draws.Select(draw => draw.What));
    }
}

public class MenuTests : ModTest {
    [Fact]
    public void OnlyTheActiveModesItemsShowAndAllAreDisabledWhileOff() {
        Start();
        Settings.DashColorModeOpt = DashColorMode.ManualRGB;
        TextMenu menu = BuildMenu();
        var dash = Item<TextMenuExt.OptionSubMenu>(menu, "Dash Colours");
        var body = Item<TextMenuExt.OptionSubMenu>(menu, "Body Colours");
        var dashItems = dash.Menus.SelectMany(group => group.Item2).ToList();
        var bodyItems = body.Menus.SelectMany(group => group.Item2).ToList();
        // In ManualRGB only the RGB sliders are visible; the preset choices stay hidden.
        Assert.All(dashItems, item => Assert.Equal(item is TextMenuExt.IntSlider, item.Visible));
        // Body mode is still on presets here, so the visibility is the reverse of the dash
        // submenu.
        Assert.All(bodyItems, item => Assert.Equal(item is not TextMenuExt.IntSlider, item.Visible));

        Item<TextMenu.Option<DashColorMode>>(menu, "Dash Colour Mode").OnValueChange(DashColorMode.ManualPreset);
        Assert.All(dashItems, item => Assert.Equal(item is not TextMenuExt.IntSlider, item.Visible));
        Item<TextMenu.Option<ColorMode>>(menu, "Body Colour Mode").OnValueChange(ColorMode.ManualRGB);
        Assert.All(bodyItems, item => Assert.Equal(item is TextMenuExt.IntSlider, item.Visible));
        Item<TextMenu.Option<DashColorMode>>(menu, "Dash Colour Mode").OnValueChange(DashColorMode.ExternalDash);
        // ExternalDash hides the whole dash submenu and shows a note line in its place.
        Assert.False(dash.Visible);
        Assert.Contains(menu.Items, item => item.ToString() == "-- The game's own hair colours (or another mod's) are used for the dash.");

        Item<TextMenu.OnOff>(menu, "Enabled").OnValueChange(false);
        Assert.False(Settings.Enabled);
        // Turning the skin off disables every colour item and both submenus rather than hiding
        // them.
        Assert.All(dashItems.Concat(bodyItems).Append(dash).Append(body), item => Assert.True(item.Disabled));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CelesteNetItemsAreDisabledWithoutCelesteNet(bool celesteNet) {
        Start(celesteNet);
        TextMenu menu = BuildMenu();
        // All three CelesteNet items are disabled exactly when the module started without
        // CelesteNet.
        Assert.All(new TextMenu.Item[] { Item<TextMenu.OnOff>(menu, "Use CelesteNet"), Item<TextMenu.Item>(menu, "Skin Sync"), Item<TextMenu.OnOff>(menu, "Everyone Has") },
            item => Assert.Equal(!celesteNet, item.Disabled));
    }

    [Fact]
    public void SliderChangesOneChannel() {
        Start();
        TextMenu menu = BuildMenu();
        var oneDash = Item<TextMenuExt.OptionSubMenu>(menu, "Dash Colours").Menus[1].Item2;
        ((TextMenuExt.IntSlider)oneDash[1]).OnValueChange(200);
        // Slider 1 of a slot sets green only; red and blue keep the slot's existing 26 and 137.
        Assert.Equal(new Color(26, 200, 137), Settings.DashRGBColor[1]);
    }
}

public class CelesteNetTests : ModTest {
    /// <summary>
    /// Looks up the skin the receiver bound to the sender's player ID, returning null when none
    /// arrived.
    /// </summary>
    private static DataPlayerAvaliSkin SkinOf(CelesteNetClient sender, CelesteNetClient receiver) =>
        receiver.Data.TryGetBoundRef<DataPlayerInfo, DataPlayerAvaliSkin>(sender.PlayerInfo.ID, out DataPlayerAvaliSkin skin) ? skin : null;

    /// <summary>Another player connects first, then this game's client (whose component sends on DataReady).</summary>
    private static (CelesteNetClient game, CelesteNetClient other) Connect() {
        // Each call makes a fresh server, so repeated calls in one test do not share players.
        CelesteNetServer server = new CelesteNetServer();
        CelesteNetClient game = CelesteNetClientModule.Instance.Client = new CelesteNetClient("game");
        // The context is made before connecting so the game's component exists when its client
        // becomes ready.
        new CelesteNetClientContext(Engine.Instance, game);
        CelesteNetClient other = new CelesteNetClient("other");
        server.Connect(other);
        server.Connect(game);
        return (game, other);
    }

    [Fact]
    public void SkinCrossesTheWireAndIsFoundByThePlayersID() {
        Start(true);
        Settings.DashColorModeOpt = DashColorMode.ManualRGB;
        Settings.BodyColorModeOpt = ColorMode.ManualRGB;
        // The alpha of 40 does not survive: the received light body equals a colour built from the
        // three channels alone.
        Settings.LightBodyRGBColor = new Color(10, 20, 30, 40);
        var (game, other) = Connect();
        DataPlayerAvaliSkin skin = SkinOf(game, other);
        Assert.Same(other.Data.Players[game.PlayerInfo.ID], skin.Player);
        // Although local dash mode is ManualRGB, the sent config carries ExternalDash and no dash
        // colours.
        Assert.Equal((true, DashColorMode.ExternalDash, new Color(10, 20, 30), new Color(78, 78, 78)),
            (skin.Config.Enabled, skin.Config.DashColorMode, skin.Config.LightBody, skin.Config.DarkBody));
        Assert.Empty(skin.Config.DashColors);

        ((TextMenuExt.IntSlider)Item<TextMenuExt.OptionSubMenu>(BuildMenu(), "Body Colours").Menus[0].Item2[0]).OnValueChange(99);
        // A menu slider change sends the skin again, so the receiver's bound copy updates without
        // reconnecting.
        Assert.Equal(99, SkinOf(game, other).Config.LightBody.R);
    }

    [Fact]
    public void NothingIsSentBeforePlayerInfoOrWithoutSendInTheSync() {
        Start(true);
        new CelesteNetClientContext(Engine.Instance, new CelesteNetClient("unconnected"));
        // A client with no player info must not send and must not throw.
        CelesteNetAvaliComponent.Instance.SendAvaliSkin();
        foreach (SendReceive sync in new[] { SendReceive.Receive, SendReceive.None }) {
            Settings.CelesteNetSync = sync;
            var (game, other) = Connect();
            // Receive and None both keep the skin from being sent on connect.
            Assert.Null(SkinOf(game, other));
        }
    }

    [Theory]
    [InlineData(SendReceive.SendReceive, true)]
    [InlineData(SendReceive.Receive, true)]
    [InlineData(SendReceive.Send, false)]
    [InlineData(SendReceive.None, false)]
    public void GhostIsSkinnedWithItsSkinWhenTheSyncReceives(SendReceive sync, bool skinned) {
        Start(true);
        Settings.CelesteNetSync = sync;
        var (game, other) = Connect();
        // The other player sends its own skin with only body colours set, after the game's client
        // is already connected.
        other.Send(new DataPlayerAvaliSkin(other.PlayerInfo, new AvaliConfig { Enabled = true, LightBody = new Color(1, 2, 3), DarkBody = new Color(4, 5, 6) }));
        Program.LoadLevel();
        Ghost ghost = new Ghost(other.PlayerInfo, PlayerSpriteMode.Madeline);
        ghost.Hair.Color = new Color(7, 8, 9);
        Engine.Scene.Add(ghost);
        ghost.Render();
        Assert.Equal(skinned ? "player_avali" : "player", ghost.Sprite.BankID);
        if (skinned)
            Assert.Equal((new Color(7, 8, 9), new Color(1, 2, 3), new Color(4, 5, 6)), Colours(LastDraw));
    }

    [Fact]
    public void EveryoneHasSkinDrawsOtherGhostsInTheLocalBodyColours() {
        Start(true);
        Settings.CelesteNetEveryoneHasSkin = true;
        Settings.LightBodyPreset = ColorChoice.Cyan;
        Connect();
        Program.LoadLevel();
        // ID 42 matches no connected player, so no skin was ever received for this ghost.
        Ghost ghost = new Ghost(new DataPlayerInfo { ID = 42 }, PlayerSpriteMode.Madeline);
        ghost.Hair.Color = new Color(7, 8, 9);
        Engine.Scene.Add(ghost);
        ghost.Render();
        // With the everyone-has setting, a ghost without a received skin is still drawn with the
        // local body colours and its own hair colour as dash.
        Assert.Equal((new Color(7, 8, 9), ColorUtil.SettingToColor(ColorChoice.Cyan), new Color(78, 78, 78)), Colours(LastDraw));
    }
}

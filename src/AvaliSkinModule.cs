/*
 * Swaps the player's sprite bank and recolors it with a shared pixel shader while it renders. This
 * covers the local player, other player sprites, dead bodies and, when CelesteNet is loaded, other
 * players' ghosts. Load attaches the On and IL hooks, Unload removes the same set, and LoadContent
 * builds the FxRecolor effect that every render hook reads. Each render hook follows the same
 * order: trySpriteSwap picks the sprite bank, spriteRecolor writes shader parameters, the
 * SpriteBatch is restarted with the effect, orig draws, and the batch is restarted without it. The
 * dash color also drives the trail, hair and dash particles, while an IL hook swaps the death
 * particle texture and the payphone and lookout constructors swap their sprites.
 */
using System;
using System.Linq;

using YamlDotNet;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Monocle;
using MonoMod.Cil;
using MonoMod.Utils;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;

using Celeste;
using static Celeste.GFX;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.DataTypes;

namespace Celeste.Mod.AvaliSkin {
    public class AvaliSkinModule : EverestModule {

        /// <summary>
        /// Set by the constructor so that the static Settings, PlayerConfig and hook helpers can
        /// reach the module's settings object.
        /// </summary>
        public static AvaliSkinModule Instance;

        public AvaliSkinModule() {
            Instance = this;
        }

        public override Type SettingsType => typeof(AvaliSkinSettings);
        /// <summary>
        /// Casts Everest's settings object, so it is only valid once Everest has created the
        /// module's settings.
        /// </summary>
        public static AvaliSkinSettings Settings => (AvaliSkinSettings)Instance._Settings;
        /// <summary>
        /// Builds a fresh AvaliConfig on every access. With ManualPreset, dash colors are the
        /// chosen presets mapped through ColorUtil.SettingToColor; otherwise they are the
        /// DashRGBColor list. Body colors choose between preset and RGB values by BodyColorModeOpt
        /// in the same way. Hooks that read this property several times therefore rebuild it each
        /// time.
        /// </summary>
        public static AvaliConfig PlayerConfig => new AvaliConfig() { Enabled = Settings.Enabled,
            DashColorMode = Settings.DashColorModeOpt,
            DashColors = (Settings.DashColorModeOpt == AvaliSkinSettings.DashColorMode.ManualPreset)
                ? Settings.DashPreset.Select((AvaliSkinSettings.ColorChoice color) => ColorUtil.SettingToColor(color)).ToList() : (Settings.DashRGBColor),
            LightBody = (Settings.BodyColorModeOpt == AvaliSkinSettings.ColorMode.ManualPreset)
                ? ColorUtil.SettingToColor(Settings.LightBodyPreset) : (Settings.LightBodyRGBColor),
            DarkBody = (Settings.BodyColorModeOpt == AvaliSkinSettings.ColorMode.ManualPreset)
                ? ColorUtil.SettingToColor(Settings.DarkBodyPreset) : (Settings.DarkBodyRGBColor)
            };

        /// <summary>
        /// Config applied to ghosts that send no skin data of their own. It is always enabled and
        /// uses ExternalDash mode, and it borrows the local player's body colors, which it reads
        /// through two separate PlayerConfig builds.
        /// </summary>
        public static AvaliConfig EveryoneHasSkinConfig => new AvaliConfig() { Enabled = true,
            DashColorMode = AvaliSkinSettings.DashColorMode.ExternalDash,
            LightBody = PlayerConfig.LightBody,
            DarkBody = PlayerConfig.DarkBody
            };

        // metadata used to check whether CelesteNet is installed
        public static EverestModuleMetadata CelesteNetMeta = new EverestModuleMetadata() {
            Name = "CelesteNet.Client",
            Version = new Version(2, 0, 0)
        };

        // hooks etc
        public override void Load() {
            Logger.Log(LogLevel.Info, "AvaliSkin", "Hooking stuff...");

            // Registers the frame metadata for the skin's sprite ids on every level load; see
            // onLevelLoaderctor.
            On.Celeste.LevelLoader.ctor += onLevelLoaderctor;
            On.Celeste.Player.Render += onPlayerRender;

            // render player skin for CelesteNet ghosts
            if (Everest.Loader.DependencyLoaded(CelesteNetMeta)) {
                Logger.Log(LogLevel.Info, "AvaliSkin", "Hooking for CelesteNet...");

                // Both CelesteNet hooks go on the same Render event. Each one passes to orig when
                // the sprite is not its case, so ghosts and non-ghost sprites are handled by
                // separate links in the chain.
                On.Celeste.PlayerSprite.Render += onPlayerSpriteRenderCelestenet;
                On.Celeste.PlayerSprite.Render += onPlayerSpriteRenderCelestenetMisc;
            }
            else using (new DetourContext("AvaliSkinModule") { After = { "Hyperline" } }) {
                // Without CelesteNet, only the generic hook is needed. It is ordered against hooks
                // registered under the id Hyperline.
                On.Celeste.PlayerSprite.Render += onPlayerSpriteRenderMisc;
            }

            using (new DetourContext("AvaliSkinModule") { After = { "Hyperline" } }) {
                // Trail, hair and dash hooks are ordered against Hyperline's hooks, since both
                // adjust dash colors.
                On.Celeste.Player.GetCurrentTrailColor += onPlayerGetTrailColor;
                On.Celeste.Player.UpdateHair += onPlayerUpdateHair;
                On.Celeste.Player.DashUpdate += onPlayerDashUpdate;
            }

            using (new DetourContext("AvaliSkinModule") { After = { "FastPlayerDie" } }) {
                On.Celeste.PlayerDeadBody.Render += onPlayerDeadBodyRender;
            }
            // IL hook that rewrites the particle texture path inside DeathEffect.Draw; see
            // DeathEffectDrawHook.
            IL.Celeste.DeathEffect.Draw += DeathEffectDrawHook;
            On.Celeste.Payphone.ctor += onPayphoneConstructor;
            On.Celeste.Lookout.ctor += onLookoutConstructor;
        }

        public override void LoadContent(bool firstLoad) {
            base.LoadContent(firstLoad);

            // The graphics device comes from the content manager's service provider. The effect is
            // built from the raw bytes of the compiled shader asset.
            var gfxDeviceService = Engine.Instance.Content.ServiceProvider.GetService(typeof(IGraphicsDeviceService)) as IGraphicsDeviceService;
            ModAsset effectAsset = Everest.Content.Get("Effects/AvaliRecolor.o", true);
            FxRecolor = new Effect(gfxDeviceService.GraphicsDevice, effectAsset.Data);
        }

        public override void Unload() {
            Logger.Log(LogLevel.Info, "AvaliSkin", "Unhooking stuff...");

            On.Celeste.LevelLoader.ctor -= onLevelLoaderctor;
            On.Celeste.Player.Render -= onPlayerRender;

            // Uses the same dependency check as Load, so exactly the hooks that were attached are
            // removed.
            if (Everest.Loader.DependencyLoaded(CelesteNetMeta)) {
                Logger.Log(LogLevel.Info, "AvaliSkin", "Unhooking hooks for CelesteNet...");
                On.Celeste.PlayerSprite.Render -= onPlayerSpriteRenderCelestenet;
                On.Celeste.PlayerSprite.Render -= onPlayerSpriteRenderCelestenetMisc;
            }
            else On.Celeste.PlayerSprite.Render -= onPlayerSpriteRenderMisc;

            using (new DetourContext("AvaliSkinModule") { After = { "Hyperline" } }) {
                On.Celeste.Player.GetCurrentTrailColor -= onPlayerGetTrailColor;
                On.Celeste.Player.UpdateHair -= onPlayerUpdateHair;
                On.Celeste.Player.DashUpdate -= onPlayerDashUpdate;
            }
            using (new DetourContext("AvaliSkinModule") { After = { "FastPlayerDie" } }) {
                On.Celeste.PlayerDeadBody.Render -= onPlayerDeadBodyRender;
            }
            IL.Celeste.DeathEffect.Draw -= DeathEffectDrawHook;
            On.Celeste.Payphone.ctor -= onPayphoneConstructor;
            On.Celeste.Lookout.ctor -= onLookoutConstructor;

            // The effect is released here, so no render hook may run after Unload.
            FxRecolor.Dispose();
        }

        /// change player sprite itself
        private void trySpriteSwap(PlayerSprite sprite, bool enabled) {
            // The swap state lives on the sprite itself as the dynamic field avaliskin_enabled. A
            // sprite that has never been swapped reads as false. The sprite is rebuilt only when
            // the requested state differs. For example, the first enabled render switches to
            // player_avali, and later enabled renders do nothing.
            var data = DynamicData.For(sprite);

            bool? wasEnabled;
            bool prev = false;

            if (data.TryGet("avaliskin_enabled", out wasEnabled)) {
                prev = wasEnabled.Value;
            }
            if (prev != enabled) {
                string id = String.Empty;
                switch (sprite.Mode) {
                    case PlayerSpriteMode.Madeline:
                        id = enabled ? "player_avali" : "player";
                        break;
                    case PlayerSpriteMode.MadelineNoBackpack:
                        id = enabled ? "player_avali_no_backpack" : "player_no_backpack";
                        break;
                    case PlayerSpriteMode.Playback:
                        id = enabled ? "player_avali_playback" : "player_playback";
                        break;
                    // Sprite modes other than these three are never swapped, and no state is
                    // recorded for them.
                    default:
                        return;
                }

                // The state is recorded before the rebuild, so the next render sees it and skips
                // the rebuild.
                data.Set("avaliskin_enabled", enabled);
                // CreateOn rebuilds the sprite from the bank, so position, color and the current
                // animation frame are saved first and restored afterwards.
                Vector2 spritePos = sprite.Position;
                Color spriteColor = sprite.Color;
                string spriteAnim = sprite.CurrentAnimationID;
                int spriteAnimIndex = sprite.CurrentAnimationFrame;

                GFX.SpriteBank.CreateOn(sprite, id);
                sprite.Position = spritePos;
                sprite.SetColor(spriteColor);

                // A sprite with no current animation is left as the bank created it. Otherwise the
                // same animation resumes at the same frame in the new bank.
                if (spriteAnim != String.Empty) {
                    sprite.Play(spriteAnim, false, false);
                    sprite.SetAnimationFrame(spriteAnimIndex);
                }
            }
        }

        /// change player sprite color
        private void spriteRecolor(Color dashColor, Color ? lightColor = default, Color ? darkColor = default) {
            // When no body colors are given, the light and dark targets fall back to fixed hex
            // colors.
            Color lc = lightColor ?? ColorUtil.HexToColor("a2885c");
            Color dc = darkColor ?? ColorUtil.HexToColor("4e4e4e");

            // The parameter names must match those declared in the compiled AvaliRecolor effect.
            // One recolor group replaces the dash color, and two rehue groups replace the light
            // and dark body tones, each with its own threshold and per-channel threshold
            // multiplier. All values are rewritten on every call because one effect instance
            // serves every sprite, each with different colors.
            FxRecolor.Parameters["recolor1_threshold"].SetValue(0.03f);
            FxRecolor.Parameters["recolor1_rgb_from"].SetValue(new Color(26, 213, 137).ToVector4());  // original dash color
            FxRecolor.Parameters["recolor1_rgb_to"].SetValue(dashColor.ToVector4());  // modded dash color

            FxRecolor.Parameters["rehue1_threshold"].SetValue(0.07f);
            FxRecolor.Parameters["rehue1_threshold_mul"].SetValue(new Vector4(1.0f, 0.1f, 0.1f, 0f));
            FxRecolor.Parameters["rehue1_rgb_from"].SetValue(new Color(162, 136, 92).ToVector4());  // original light skin
            FxRecolor.Parameters["rehue1_rgb_to"].SetValue(lc.ToVector4());  // modded light skin

            FxRecolor.Parameters["rehue2_threshold"].SetValue(0.07f);
            FxRecolor.Parameters["rehue2_threshold_mul"].SetValue(new Vector4(1.0f, 0.8f, 0.8f, 0f));
            FxRecolor.Parameters["rehue2_rgb_from"].SetValue(new Color(78, 78, 78).ToVector4());  // original dark skin
            FxRecolor.Parameters["rehue2_rgb_to"].SetValue(dc.ToVector4());  // modded dark skin

            // Selects the Recolor technique, which the SpriteBatch uses when the effect is passed
            // to Begin.
            FxRecolor.CurrentTechnique = FxRecolor.Techniques["Recolor"];
        }

        // static refs
        private static Effect FxRecolor;

        /// Creates avali skin metadata on level load
        private void onLevelLoaderctor(On.Celeste.LevelLoader.orig_ctor orig, LevelLoader self, Session session, Vector2? startPosition = default(Vector2?)) {
            // Runs after the original constructor and registers frame metadata for the three
            // sprite ids that trySpriteSwap can switch to.
            orig.Invoke(self, session, startPosition);

            PlayerSprite.CreateFramesMetadata("player_avali");
            PlayerSprite.CreateFramesMetadata("player_avali_no_backpack");
            PlayerSprite.CreateFramesMetadata("player_avali_playback");
        }

        /// PLAYER ///
        /// Change player sprite for local player
        private void onPlayerRender(On.Celeste.Player.orig_Render orig, Player self) {
            // Has three cases: an enabled skin in a scene is recolored, a disabled skin in a scene
            // is swapped back, and a player outside any scene draws unchanged.
            PlayerSprite sprite = self.Sprite;

            if (sprite.Scene != null && PlayerConfig.IsEnabled(self)) {
                trySpriteSwap(sprite, true);
                // The config is captured once, so the color and both body tones come from a single
                // snapshot.
                var config = PlayerConfig;
                spriteRecolor(config.GetColor(self), config.LightBody, config.DarkBody);

                // Ending the batch flushes everything queued before the player with the normal
                // state. The player alone is then drawn through the shader in Deferred mode, with
                // the gameplay camera matrix. This assumes the scene is a Level.
                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(
                    rasterizerState: RasterizerState.CullNone,
                    samplerState: SamplerState.PointWrap, effect: FxRecolor,
                    blendState: BlendState.AlphaBlend, sortMode: SpriteSortMode.Deferred,
                    depthStencilState: DepthStencilState.None,
                    transformMatrix: (self.Scene as Level).GameplayRenderer.Camera.Matrix
                );

                orig.Invoke(self);

                // Restarts the batch without the effect so that entities drawn after the player
                // are not recolored.
                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(
                    rasterizerState: RasterizerState.CullNone,
                    samplerState: SamplerState.PointWrap, effect: null,
                    blendState: BlendState.AlphaBlend, sortMode: SpriteSortMode.Deferred,
                    depthStencilState: DepthStencilState.None,
                    transformMatrix: (self.Scene as Level).GameplayRenderer.Camera.Matrix
                );
            }
            else if (self.Scene != null) {
                trySpriteSwap(sprite, false);
                orig.Invoke(self);
            }
            else orig.Invoke(self);
        }

        private void onPlayerSpriteRenderMisc(On.Celeste.PlayerSprite.orig_Render orig, PlayerSprite self) {
            // Uses the scene's tracked Player as the color source for player sprites owned by
            // other entities or by none. If no player is tracked, the sprite draws unchanged.
            Player player = Engine.Scene.Tracker.GetEntity<Player>();

            if (player == null) {
                orig.Invoke(self);
                return;
            }
            if (self.Scene != null) {
                // Player and PlayerDeadBody sprites are skipped here because their own Render
                // hooks already handle them.
                if (self.Entity == null || !(self.Entity is Player || self.Entity is PlayerDeadBody)) {
                    if (PlayerConfig.IsEnabled(player)) {
                        trySpriteSwap(self, true);
                        spriteRecolor(PlayerConfig.GetColor(player), PlayerConfig.LightBody, PlayerConfig.DarkBody);

                        Draw.SpriteBatch.End();
                        Draw.SpriteBatch.Begin(
                                rasterizerState: RasterizerState.CullNone,
                                samplerState: SamplerState.PointWrap, effect: FxRecolor,
                                blendState: BlendState.AlphaBlend, sortMode: SpriteSortMode.Deferred,
                                depthStencilState: DepthStencilState.None,
                                transformMatrix: (self.Scene as Level).GameplayRenderer.Camera.Matrix
                            );

                        orig.Invoke(self);

                        Draw.SpriteBatch.End();
                        Draw.SpriteBatch.Begin(
                                rasterizerState: RasterizerState.CullNone,
                                samplerState: SamplerState.PointWrap, effect: null,
                                blendState: BlendState.AlphaBlend, sortMode: SpriteSortMode.Deferred,
                                depthStencilState: DepthStencilState.None,
                                transformMatrix: (self.Scene as Level).GameplayRenderer.Camera.Matrix
                            );
                    }
                    else {
                        trySpriteSwap(self, false);
                        orig.Invoke(self);
                    }

                    return;
                }
            }

            orig.Invoke(self);
        }

        private void onPlayerSpriteRenderCelestenetMisc(On.Celeste.PlayerSprite.orig_Render orig, PlayerSprite self) {
            if (self.Scene != null) {
                // Also excludes CelesteNet ghosts, which onPlayerSpriteRenderCelestenet handles.
                // Every other sprite is passed to the generic hook with the same orig.
                if (self.Entity == null || !(self.Entity is Player || self.Entity is PlayerDeadBody || self.Entity is Celeste.Mod.CelesteNet.Client.Entities.Ghost)) {
                    onPlayerSpriteRenderMisc(orig, self);
                    return;
                }
            }
            orig.Invoke(self);
        }

        /// alter sprites of CelesteNet ghosts
        private void onPlayerSpriteRenderCelestenet(On.Celeste.PlayerSprite.orig_Render orig, PlayerSprite self) {
            // Chooses a config for a ghost in two steps, first the skin data that the ghost's
            // client sent, then the everyone-has-skin setting.
            CelesteNetClient client = CelesteNetClientModule.Instance.Client;

            Celeste.Mod.CelesteNet.Client.Entities.Ghost ghost = null;
            AvaliConfig config = default(AvaliConfig);

            bool ghostIsActive = false;
            // centralized
            if (self.Scene != null && self.Entity is Celeste.Mod.CelesteNet.Client.Entities.Ghost aGhost) {
                if (aGhost.PlayerInfo != null && client != null) {
                    // Skin data is looked up through the client's data bound to the ghost's player
                    // info ID. Missing or disabled data leaves the ghost inactive here.
                    if (client.Data.TryGetBoundRef<DataPlayerInfo, DataPlayerAvaliSkin>(aGhost.PlayerInfo.ID, out DataPlayerAvaliSkin info) && info != null) {
                        if (info.Config.IsEnabled(aGhost)) {
                            ghost = aGhost; config = info.Config; ghostIsActive = true;
                        }
                    }
                }
            }
            // decentralized
            if (Settings.CelesteNetEveryoneHasSkin && self.Scene != null && self.Entity is Celeste.Mod.CelesteNet.Client.Entities.Ghost aGhost2) {
                // Applies only when the first step found nothing. It gives the ghost the local
                // body colors with ExternalDash mode.
                if (!ghostIsActive && EveryoneHasSkinConfig.IsEnabled(aGhost2)) {
                    ghost = aGhost2; config = EveryoneHasSkinConfig; ghostIsActive = true;
                }
            }

            // Non-ghost sprites pass straight to orig. A ghost with no active config is swapped
            // back to the normal bank before drawing.
            if (self.Scene != null && self.Entity is Celeste.Mod.CelesteNet.Client.Entities.Ghost) {
                if (!ghostIsActive) {
                    trySpriteSwap(self, false);
                    orig.Invoke(self);
                    return;
                }
            }
            else {
                orig.Invoke(self);
                return;
            }

            trySpriteSwap(self, true);
            spriteRecolor(config.GetColor(ghost), config.LightBody, config.DarkBody);

            Draw.SpriteBatch.End();
            Draw.SpriteBatch.Begin(
                rasterizerState: RasterizerState.CullNone,
                samplerState: SamplerState.PointWrap, effect: FxRecolor,
                blendState: BlendState.AlphaBlend, sortMode: SpriteSortMode.Deferred,
                depthStencilState: DepthStencilState.None,
                transformMatrix: (self.Scene as Level).GameplayRenderer.Camera.Matrix
            );

            orig.Invoke(self);

            Draw.SpriteBatch.End();
            Draw.SpriteBatch.Begin(
                rasterizerState: RasterizerState.CullNone,
                samplerState: SamplerState.PointWrap, effect: null,
                blendState: BlendState.AlphaBlend, sortMode: SpriteSortMode.Deferred,
                depthStencilState: DepthStencilState.None,
                transformMatrix: (self.Scene as Level).GameplayRenderer.Camera.Matrix
            );
        }

        /// PLAYER DEAD BODY
        /// change sprite and very dash color of player dead body (i.e. after you die or make level complete)
        public void onPlayerDeadBodyRender(On.Celeste.PlayerDeadBody.orig_Render orig, PlayerDeadBody self) {
            // The player and sprite are read from the dead body's private fields through
            // DynamicData. The player's config decides the colors, as in onPlayerRender.
            var data = DynamicData.For(self);
            Player player = data.Get<Player>("player");
            PlayerSprite sprite = data.Get<PlayerSprite>("sprite");

            // Checks the sprite's scene before enabling the skin, while the fallback branch checks
            // the dead body's own scene.
            if (sprite.Scene != null && PlayerConfig.IsEnabled(player)) {
                trySpriteSwap(sprite, true);
                var config = PlayerConfig;
                spriteRecolor(config.GetColor(player), config.LightBody, config.DarkBody);

                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(
                    rasterizerState: RasterizerState.CullNone,
                    samplerState: SamplerState.PointWrap, effect: FxRecolor,
                    blendState: BlendState.AlphaBlend, sortMode: SpriteSortMode.Deferred,
                    depthStencilState: DepthStencilState.None,
                    transformMatrix: (self.Scene as Level).GameplayRenderer.Camera.Matrix
                );

                orig.Invoke(self);

                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(
                    rasterizerState: RasterizerState.CullNone,
                    samplerState: SamplerState.PointWrap, effect: null,
                    blendState: BlendState.AlphaBlend, sortMode: SpriteSortMode.Deferred,
                    depthStencilState: DepthStencilState.None,
                    transformMatrix: (self.Scene as Level).GameplayRenderer.Camera.Matrix
                );
            }
            else if (self.Scene != null) {
                trySpriteSwap(sprite, false);
                orig.Invoke(self);
            } else orig.Invoke(self);
        }

        /// DEATH PARTICLES
        private void DeathEffectDrawHook(ILContext il) {
            // MoveType.After leaves the cursor just past each load of the hair texture path. The
            // emitted delegate takes that string off the stack and pushes its replacement, and the
            // loop covers every occurrence in the method.
            ILCursor cursor = new ILCursor(il);

            while (cursor.TryGotoNext(MoveType.After, (instr) => instr.MatchLdstr("characters/player/hair00"))) {
                cursor.EmitDelegate<Func<string, string>>(ReplaceDeathParticle);
            }
        }

        private static string ReplaceDeathParticle(string deathParticle) {
            // Checks only the Enabled flag, because no player is passed in here.
            if (PlayerConfig.Enabled) {
                return "characters/Avali/death_particle";
            }
            else return deathParticle;
        }

        /// DASH COLOR
        /// Change trail color
        private Color onPlayerGetTrailColor(On.Celeste.Player.orig_GetCurrentTrailColor orig, Player self) {
            // In ExternalDash mode the trail keeps whatever color orig and any earlier hooks
            // produce.
            if (PlayerConfig.IsEnabled(self) && (PlayerConfig.DashColorMode != AvaliSkinSettings.DashColorMode.ExternalDash))
                return PlayerConfig.GetColor(self);

            return orig.Invoke(self);
        }

        /// Change hair color
        private void onPlayerUpdateHair(On.Celeste.Player.orig_UpdateHair orig, Player self, bool applyGravity) {
            // Orig runs first so that its hair color is overwritten afterwards.
            orig.Invoke(self, applyGravity);

            if (PlayerConfig.IsEnabled(self) && (PlayerConfig.DashColorMode != AvaliSkinSettings.DashColorMode.ExternalDash)) {
                self.Hair.Color = PlayerConfig.GetColor(self);
            }
        }

        /// Trick the game into thinking madeline has more dashes for spawning purple dust
        private int onPlayerDashUpdate(On.Celeste.Player.orig_DashUpdate orig, Player self) {
            // Leaves the dash untouched when the skin is off or dash colors come from elsewhere.
            if (!(PlayerConfig.IsEnabled(self)) || PlayerConfig.DashColorMode == AvaliSkinSettings.DashColorMode.ExternalDash)
                return orig.Invoke(self);

            // For the duration of the orig call, the static dash particle types are replaced with
            // copies in the config color.
            var trickColor = PlayerConfig.GetColor(self);

            // get props
            var origA = Player.P_DashA;
            var origB = Player.P_DashB;
            var origBad = Player.P_DashBadB;

            // tweak props
            Player.P_DashA = new ParticleType(Player.P_DashA) { Color = trickColor, Color2 = trickColor, };
            // B and BadB are copied from the already recolored A, so all three dash particle types
            // emit the same color whichever one orig picks.
            Player.P_DashB = new ParticleType(Player.P_DashA);
            Player.P_DashBadB = new ParticleType(Player.P_DashA);

            // play the dash function
            int returnInt = orig.Invoke(self);

            // restore props
            Player.P_DashA = origA;
            // Restores the originals, so particles outside this call keep the game's colors.
            Player.P_DashB = origB;
            Player.P_DashBadB = origBad;

            return returnInt;
        }

        /// Other stuff that needs changing
        private void onPayphoneConstructor(On.Celeste.Payphone.orig_ctor orig, Payphone self, Vector2 pos) {
            orig.Invoke(self, pos);

            // Depends only on the Enabled setting. The payphone's Sprite component is replaced and
            // set to idle, because a freshly created sprite plays nothing.
            if (Settings.Enabled) {
                self.Remove(self.Sprite);
                self.Add(self.Sprite = GFX.SpriteBank.Create("payphone_avali"));
                self.Sprite.Play("idle");
            }
        }

        private void onLookoutConstructor(On.Celeste.Lookout.orig_ctor orig, Lookout self, EntityData data, Vector2 pos) {
            orig.Invoke(self, data, pos);

            if (Settings.Enabled) {
                // The lookout keeps its sprite in a private field, read here through DynamicData.
                // CreateOn rebuilds that same Sprite object in place, so existing references to it
                // stay valid.
                var selfData = new DynamicData(self);
                Sprite sprite = selfData.Get<Sprite>("sprite");

                GFX.SpriteBank.CreateOn(sprite, "lookout_avali");
            }
        }

    }
}

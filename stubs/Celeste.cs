// Stand-in for the game Celeste: the level loader and level, the player with its sprite, hair, dash
// colours and dash particles, the dead body and death effect, payphone, lookout, save data, graphics
// (GFX, with the game's sprite entries kept in stubs/Celeste/Sprites.xml), dialog and text menus.
// Methods that the mod hooks run through the hooks added for them (see Hooks.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;

namespace Celeste {
    public enum PlayerSpriteMode { Madeline, MadelineNoBackpack, MadelineAsBadeline, Playback }

    public class Session { }

    public class EntityData { }

    public struct Assists {
        public bool PlayAsBadeline;
    }

    public class SaveData {
        public static SaveData Instance = new SaveData();
        public Assists Assists;
    }

    public static class GFX {
        public static Atlas Game;
        public static SpriteBank SpriteBank;

        /// <summary>Loads the game's own textures and sprite entries; Everest adds the mods' to them.</summary>
        public static void Load() {
            // Only the hair00 texture is added here, unlike the game, which loads its whole
            // Gameplay atlas.
            Game = new Atlas { Textures = { "characters/player/hair00" } };
            SpriteBank = new SpriteBank(Path.Combine(Path.GetDirectoryName(typeof(GFX).Assembly.Location), "Celeste", "Sprites.xml"));
        }
    }

    public class GameplayRenderer {
        public Camera Camera = new Camera();
    }

    public class Level : Scene {
        public Session Session;
        public GameplayRenderer GameplayRenderer = new GameplayRenderer();
        public ParticleSystem ParticlesFG = new ParticleSystem();
    }

    public class LevelLoader : Scene {
        public Level Level;

        public LevelLoader(Session session, Vector2? startPosition = null) =>
            HookRegistry.Chain<On.Celeste.LevelLoader.orig_ctor>((self, s, start) => Engine.Scene = self.Level = new Level { Session = s })(this, session, startPosition);
    }

    public class PlayerHair : Component {
        public Color Color;

        public Color GetHairColor(int index) => Color;
    }

    public class PlayerSprite : Sprite {
        /// <summary>The sprite entries whose frame metadata has been made.</summary>
        public static Dictionary<string, XmlElement> FrameMetadata = new Dictionary<string, XmlElement>();

        public PlayerSpriteMode Mode;
        public int HairCount = 4;

        public PlayerSprite(PlayerSpriteMode mode) {
            Mode = mode;
            GFX.SpriteBank.CreateOn(this, mode switch {
                PlayerSpriteMode.MadelineNoBackpack => "player_no_backpack",
                PlayerSpriteMode.MadelineAsBadeline => "player_badeline",
                PlayerSpriteMode.Playback => "player_playback",
                _ => "player"
            });
        }

        /// <summary>
        /// Only the sprite's XML entry is recorded; no frame data such as hair offsets is built
        /// from it.
        /// </summary>
        public static void CreateFramesMetadata(string sprite) => FrameMetadata[sprite] = GFX.SpriteBank.SpriteData[sprite];

        public override void Render() => HookRegistry.Chain<On.Celeste.PlayerSprite.orig_Render>(self => base.Render())(this);
    }

    public class Player : Entity {
        public static readonly Color NormalHairColor = new Color(172, 50, 50);
        public static readonly Color UsedHairColor = new Color(68, 183, 255);
        public static readonly Color TwoDashesHairColor = new Color(255, 109, 239);
        public static ParticleType P_DashA = new ParticleType { Color = new Color(172, 50, 50), Color2 = new Color(224, 90, 80) };
        public static ParticleType P_DashB = new ParticleType { Color = new Color(255, 109, 239), Color2 = new Color(255, 160, 245) };
        public static ParticleType P_DashBadB = new ParticleType { Color = new Color(156, 62, 212), Color2 = new Color(200, 110, 240) };
        public const int StDash = 2;

        public PlayerSprite Sprite;
        public PlayerHair Hair;
        public int Dashes = 1;
        public PlayerSpriteMode DefaultSpriteMode;
        private PlayerSpriteMode? nextSpriteMode;

        public Player(Vector2 position, PlayerSpriteMode spriteMode) {
            Position = position;
            DefaultSpriteMode = spriteMode;
            Add(Hair = new PlayerHair());
            ResetSprite(spriteMode);
        }

        public void ResetSprite(PlayerSpriteMode mode) {
            if (Sprite != null)
                Remove(Sprite);
            Add(Sprite = new PlayerSprite(mode));
        }

        public void ResetSpriteNextFrame(PlayerSpriteMode mode) => nextSpriteMode = mode;

        public override void Update() {
            if (nextSpriteMode is PlayerSpriteMode mode) {
                nextSpriteMode = null;
                ResetSprite(mode);
            }
        }

        private Color DashColor => Dashes == 0 ? UsedHairColor : Dashes >= 2 ? TwoDashesHairColor : NormalHairColor;

        public override void Render() => HookRegistry.Chain<On.Celeste.Player.orig_Render>(self => base.Render())(this);

        public void UpdateHair(bool applyGravity) =>
            HookRegistry.Chain<On.Celeste.Player.orig_UpdateHair>((self, gravity) => self.Hair.Color = self.DashColor)(this, applyGravity);

        public Color GetCurrentTrailColor() => HookRegistry.Chain<On.Celeste.Player.orig_GetCurrentTrailColor>(self => self.DashColor)(this);

        public int DashUpdate() => HookRegistry.Chain<On.Celeste.Player.orig_DashUpdate>(self => {
            ParticleType type = self.Dashes < 2 ? P_DashA : self.Sprite.Mode == PlayerSpriteMode.MadelineAsBadeline ? P_DashBadB : P_DashB;
            (self.Scene as Level).ParticlesFG.Emit(type, self.Position);
            return StDash;
        })(this);
    }

    public class PlayerDeadBody : Entity {
        private Player player;
        private PlayerSprite sprite;

        public PlayerDeadBody(Player player, Vector2 direction) {
            this.player = player;
            Position = player.Position;
            player.Remove(sprite = player.Sprite);
            Add(sprite);
        }

        public override void Render() => HookRegistry.Chain<On.Celeste.PlayerDeadBody.orig_Render>(self => base.Render())(this);
    }

    public class DeathEffect {
        /// <summary>Draws the eight death particles; IL hooks on it take effect on entry (see IL.Celeste.DeathEffect).</summary>
        public static void Draw(Vector2 position, Color color, float ease) {
            if (IL.Celeste.DeathEffect.Detour(position, color, ease))
                return;
            MTexture texture = GFX.Game["characters/player/hair00"];
            for (int i = 0; i < 8; i++)
                texture.DrawCentered(position, color * ease);
        }
    }

    public class Payphone : Entity {
        public Sprite Sprite;

        public Payphone(Vector2 pos) => HookRegistry.Chain<On.Celeste.Payphone.orig_ctor>((self, position) => {
            self.Position = position;
            self.Add(self.Sprite = GFX.SpriteBank.Create("payphone"));
            self.Sprite.Play("idle");
        })(this, pos);
    }

    public class Lookout : Entity {
        private Sprite sprite;

        public Lookout(EntityData data, Vector2 offset) => HookRegistry.Chain<On.Celeste.Lookout.orig_ctor>((self, entityData, position) => {
            self.Position = position;
            self.Add(self.sprite = GFX.SpriteBank.Create("lookout"));
        })(this, data, offset);
    }

    public class Language {
        public Dictionary<string, string> Dialog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public static class Dialog {
        public static Language Language = new Language();
    }

    public class TextMenu {
        public List<Item> Items = new List<Item>();

        public TextMenu Add(Item item) {
            Items.Add(item);
            return this;
        }

        public TextMenu Insert(int index, Item item) {
            Items.Insert(index, item);
            return this;
        }

        public List<Item> GetItems() => Items;

        public abstract class Item {
            public bool Visible = true;
            public bool Disabled;

            /// <summary>Everest's: a note shown right under the item.</summary>
            public Item AddDescription(TextMenu containingMenu, string description) {
                // A plain SubHeader that always shows, unlike Everest's description, which appears
                // only while its item is selected.
                containingMenu.Insert(containingMenu.Items.IndexOf(this) + 1, new SubHeader(description, false));
                return this;
            }
        }

        public class SubHeader : Item {
            public string Title;

            public SubHeader(string title, bool topPadding = true) {
                Title = title;
            }

            public override string ToString() => $"-- {Title}";
        }

        public class Option<T> : Item {
            public string Label;
            public List<Tuple<string, T>> Values = new List<Tuple<string, T>>();
            public int Index;
            public Action<T> OnValueChange;

            public Option(string label) {
                Label = label;
            }

            public Option<T> Add(string label, T value, bool selected = false) {
                Values.Add(Tuple.Create(label, value));
                if (selected)
                    Index = Values.Count - 1;
                return this;
            }

            public Option<T> Change(Action<T> action) {
                OnValueChange = action;
                return this;
            }

            public override string ToString() => $"{Label}: {Values[Index].Item1}";
        }

        public class OnOff : Option<bool> {
            public OnOff(string label, bool on) : base(label) {
                Add("Off", false, !on);
                Add("On", true, on);
            }
        }
    }
}

/*
 * Holds the Avali skin's saved options and builds the mod-options menu entries that edit them. The
 * colour properties are kept as XNA Colors and saved through hex-string properties, and the enums
 * pick which colour source applies. Each Create...Entry method builds menu items and stores them
 * in fields. updateOptions then reads those fields to enable, disable, show or hide items from
 * Enabled and the chosen modes, and resends the skin through CelesteNetAvaliComponent when
 * CelesteNet is loaded. It does nothing to the menu until DashColorModeOptItem exists, and once it
 * does, it needs every other entry built as well.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Celeste.Mod.CelesteNet;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Components;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.Meta;
using Celeste.Mod;
using Celeste;
using Monocle;
using Microsoft.Xna.Framework;
using YamlDotNet.Serialization;

namespace Celeste.Mod.AvaliSkin {

    /// <summary>
    /// The Color properties are YamlIgnore and are saved only through the DashRGB, LightBodyRGB and
    /// DarkBodyRGB strings, while the presets and modes are saved as they are.
    /// </summary>
    [SettingName("AVALI_SKIN_TITLE")]
    public class AvaliSkinSettings : EverestModuleSettings {

        /// <summary>
        /// In updateOptions, ExternalDash hides the whole dash colour submenu, and the other two
        /// values show only the preset or only the RGB sliders inside it. Each value's name also
        /// forms the dialog key "modoptions_avaliskin_colormodeopt_{name}", so renaming a value
        /// changes its menu label key.
        /// </summary>
        public enum DashColorMode {
            ExternalDash,
            ManualPreset,
            ManualRGB
        }

        /// <summary>
        /// These stay null until the matching Create...Entry method runs, and updateOptions treats
        /// a null DashColorModeOptItem as "menu not built yet".
        /// </summary>
        private TextMenu.Item DashColorModeOptItem;
        private TextMenu.SubHeader DashColorModeOptNote;
        private TextMenu.Item BodyColorModeOptItem;
        private TextMenu.SubHeader BodyColorModeOptNote;

        /// <summary>
        /// [hidden] The 6 base RGB values for the Avali's dash colour.
        /// 
        /// </summary>
        [SettingIgnore, YamlIgnore]
        public List<Color> DashRGBColor { get; set; } = new List<Color>() {
            ColorUtil.SettingToColor(ColorChoice.BlueLight),
            ColorUtil.SettingToColor(ColorChoice.Turquoise),
            ColorUtil.SettingToColor(ColorChoice.Pink),
            ColorUtil.SettingToColor(ColorChoice.BlueDark),
            ColorUtil.SettingToColor(ColorChoice.Yellow),
            ColorUtil.SettingToColor(ColorChoice.Red)
        };

        /// <summary>
        /// The same enum is used for DashPreset entries, the body presets and the EnumSlider
        /// choices, and ColorUtil.SettingToColor turns its values into the default DashRGBColor
        /// list.
        /// </summary>
        public enum ColorChoice {
            Beige,
            Black,
            BlueDark,
            BlueLight,
            Brown,
            Cyan,
            GreenDark,
            GreenLight,
            GreyDark,
            GreyLight,
            Magenta,
            Orange,
            Pink,
            Purple,
            Red,
            Turquoise,
            White,
            Yellow
        }
        /// <summary>
        /// [hidden] RGB value for the light body colour
        /// </summary>
        [SettingIgnore, YamlIgnore]
        public Color LightBodyRGBColor { get; set; } = ColorUtil.HexToColor("a2885c");
        /// <summary>
        /// [hidden] RGB value for the dark body colour
        /// </summary>
        [SettingIgnore, YamlIgnore]
        public Color DarkBodyRGBColor { get; set; } = ColorUtil.HexToColor("4e4e4e");

        /// <summary>
        /// [hidden] Preset for the 6 base dash colours.
        /// 
        /// This needs to be kept in the same order as in <see cref="DashRGBColor"/>!
        /// </summary>
        [SettingIgnore]
        public List<ColorChoice> DashPreset { get; set; } = new List<ColorChoice>() {
            ColorChoice.BlueLight,
            ColorChoice.Turquoise,
            ColorChoice.Pink,
            ColorChoice.BlueDark,
            ColorChoice.Yellow,
            ColorChoice.Red
        };

        /// <summary>
        /// [hidden] Preset for the darkbody colour
        /// </summary>
        [SettingIgnore]
        public ColorChoice DarkBodyPreset { get; set; } = ColorChoice.GreyDark;

        /// <summary>
        /// The body modes have no external option, and they share the
        /// "modoptions_avaliskin_colormodeopt_" label keys with DashColorMode's matching names.
        /// </summary>
        public enum ColorMode {
            ManualPreset,
            ManualRGB
        }

        /// <summary>
        /// Whether to use celestenet
        /// </summary>
        public bool EnableCelesteNet { get; set; } = true;
        /// <summary>
        /// CelesteNetAvaliComponent.SendAvaliSkin only sends for SendReceive or Send. Each name
        /// also forms a "modoptions_avaliskin_celestenetsync_{name}" label key.
        /// </summary>
        public enum SendReceive {
            SendReceive,
            Send,
            Receive,
            None
        }

        public AvaliSkinSettings() : base() { }

        [YamlIgnore]
        private TextMenu.Item EnableCelesteNetItem;
        [YamlIgnore]
        private TextMenu.Item CelesteNetSyncItem;
        [YamlIgnore]
        private TextMenu.Item CelesteNetEveryoneHasSkinItem;

        /// <summary>
        /// Backing field for Enabled, which starts as true, so that the setter can run its side
        /// effects on every assignment.
        /// </summary>
        private bool enabled = true;

        /// <summary>
        /// Called from the menu change handlers and from the Enabled setter. It first resends the
        /// skin, then syncs every stored menu item's Disabled and Visible state with the current
        /// settings.
        /// </summary>
        private void updateOptions() {
            bool celesteNetAvailable = Everest.Loader.DependencyLoaded(AvaliSkinModule.CelesteNetMeta);

            // The resend happens on every call, even when the menu has not been built yet.
            if (celesteNetAvailable) {
                updateSkinCelestenet();
            }

            // some settings were not initialized yet
            if (DashColorModeOptItem == null) {
                // This covers Enabled being assigned before any menu exists, for example outside
                // the options screen.
                return;
            }

            DashColorModeOptItem.Disabled = !Enabled;
            DashColorSubmenuItem.Disabled = !Enabled;
            BodyColorModeOptItem.Disabled = !Enabled;
            BodyColorSubmenuItem.Disabled = !Enabled;

            string configdesc = String.Empty;
            // Each dash mode maps to its own note key, and the note shown under the mode slider is
            // retitled with it.
            switch (DashColorModeOpt) {
                case DashColorMode.ExternalDash:
                    configdesc = "modoptions_avaliskin_dashcolormodeopt_ExternalDash_note"; break;
                case DashColorMode.ManualPreset:
                    configdesc = "modoptions_avaliskin_dashcolormodeopt_ManualPreset_note"; break;
                case DashColorMode.ManualRGB:
                    configdesc = "modoptions_avaliskin_dashcolormodeopt_ManualRGB_note"; break;
            }
            DashColorModeOptNote.Title = Misc.DialogOrKey(configdesc);

            // configdesc is reused here, and both ColorMode values overwrite it.
            switch(BodyColorModeOpt) {
                case ColorMode.ManualPreset:
                    configdesc = "modoptions_avaliskin_bodycolormodeopt_ManualPreset_note"; break;
                case ColorMode.ManualRGB:
                    configdesc = "modoptions_avaliskin_bodycolormodeopt_ManualRGB_note"; break;
            }
            BodyColorModeOptNote.Title = Misc.DialogOrKey(configdesc);

            // Hiding the submenu for ExternalDash still leaves the per-slider visibility below
            // set, so switching back to a manual mode shows the right sliders at once.
            DashColorSubmenuItem.Visible = DashColorModeOpt != DashColorMode.ExternalDash;
            // Each dash sub-entry holds RGB and preset sliders together, and only those matching
            // the mode stay visible, so ManualRGB shows the three channel sliders and ManualPreset
            // shows the single colour slider.
            foreach (var item in RGBDashColorItems) {
                item.Disabled = !Enabled;
                item.Visible = DashColorModeOpt == DashColorMode.ManualRGB;
            }
            foreach (var item in PresetDashColorItems) {
                item.Disabled = !Enabled;
                item.Visible = DashColorModeOpt == DashColorMode.ManualPreset;
            }

            foreach (var item in RGBBodyColorItems) {
                item.Disabled = !Enabled;
                item.Visible = BodyColorModeOpt == ColorMode.ManualRGB;
            }
            foreach (var item in PresetBodyColorItems) {
                item.Disabled = !Enabled;
                item.Visible = BodyColorModeOpt == ColorMode.ManualPreset;
            }

            // The CelesteNet toggle only needs CelesteNet to be loaded, while the sync and
            // everyone-has-skin items also need EnableCelesteNet to be on.
            EnableCelesteNetItem.Disabled = !(celesteNetAvailable);
            CelesteNetSyncItem.Disabled = !(EnableCelesteNet && celesteNetAvailable);
            CelesteNetEveryoneHasSkinItem.Disabled = !(EnableCelesteNet && celesteNetAvailable);
        }

        /// <summary>
        /// Instance is set by the CelesteNetAvaliComponent constructor, so before that component
        /// exists no send is attempted.
        /// </summary>
        private void updateSkinCelestenet() {
            if (CelesteNetAvaliComponent.Instance != null) {
                CelesteNetAvaliComponent.Instance.SendAvaliSkin();
            }
        }

        /// <summary>
        /// Every assignment resets the current player's sprite so the change shows at once, then
        /// refreshes the menu state.
        /// </summary>
        public bool Enabled {
            get {
                return enabled;
            }
            set {
                enabled = value;
                // The sprite reset only applies while a Level is the active scene and the tracker
                // holds a Player.
                if (Engine.Scene is Level level) {
                    Player player = level.Tracker.GetEntity<Player>();
                    if (player != null) {
                        // With the Badeline assist on, the sprite mode is MadelineAsBadeline, and
                        // otherwise it is the player's default mode.
                        PlayerSpriteMode spriteMode = SaveData.Instance.Assists.PlayAsBadeline ? PlayerSpriteMode.MadelineAsBadeline : player.DefaultSpriteMode;
                        // An active player gets its reset on the next frame, while an inactive one
                        // is reset right away.
                        if (player.Active) {
                            player.ResetSpriteNextFrame(spriteMode);
                        } else {
                            player.ResetSprite(spriteMode);
                        }
                    }

                }
                updateOptions();
            }
        }

        /// <summary>
        /// Whether the dash color should match body, follow preset, or be custom RGB values. This is so we can have the custom mode as a seperate menu.
        /// 
        /// This determines the value of the DashColor property.
        /// 
        /// 0 == HairColor/BodyColor (ExternalDash), 1 == Preset (ManualPreset), 2 == CustomRGB (ManualRGB)
        /// </summary>
        public DashColorMode DashColorModeOpt { get; set; }
        /// <summary>
        /// Builds a slider over every DashColorMode value, and a change stores the choice and calls
        /// updateOptions to swap which dash sliders are visible.
        /// </summary>
        public void CreateDashColorModeOptEntry(TextMenu menu, bool inGame) {
            // Using this as the base UI style for all Avali Skin UI menus, since it made the most sense to me for my more complicated configuration options.
            DashColorModeOptItem = new TextMenuExt.EnumerableSlider<DashColorMode>(Misc.DialogOrKey("modoptions_avaliskin_dashcolormodeopt"),
                ((DashColorMode[])Enum.GetValues(typeof(DashColorMode))).Select(variant => new KeyValuePair<DashColorMode, string>(variant, Misc.DialogOrKey($"modoptions_avaliskin_colormodeopt_{variant.ToString()}"))),
                DashColorModeOpt).Change(opt => {
                    DashColorModeOpt = opt;
                    updateOptions();
                });
            menu.Add(DashColorModeOptItem);
            DashColorModeOptItem.AddDescription(menu, Misc.DialogOrKey("modoptions_avaliskin_dashcolormodeopt_note"));
            // The note added by AddDescription is taken to be the item right after the slider and
            // is cast to SubHeader, so updateOptions can retitle it for each mode, and anything
            // inserted between them would break the cast.
            List<TextMenu.Item> items = menu.GetItems();
            DashColorModeOptNote = (TextMenu.SubHeader) items[items.IndexOf(DashColorModeOptItem) + 1];
        }

        /// <summary>
        /// After CreateDashColorSubmenuEntry these hold three IntSliders and one preset slider per
        /// dash colour, so the default six colours give 18 and 6 items.
        /// </summary>
        List<TextMenuExt.IntSlider> RGBDashColorItems = new List<TextMenuExt.IntSlider>();
        List<TextMenu.Option<ColorChoice>> PresetDashColorItems = new List<TextMenu.Option<ColorChoice>>();
        [YamlIgnore]
        public TextMenu DashColorSubmenu { get; set; }
        TextMenuExt.OptionSubMenu DashColorSubmenuItem;
        /// <summary>
        /// Both lists are cleared first so that a rebuilt menu does not leave updateOptions
        /// toggling items from an earlier menu.
        /// </summary>
        public void CreateDashColorSubmenuEntry(TextMenu menu, bool inGame) {
            RGBDashColorItems.Clear();
            PresetDashColorItems.Clear();
            DashColorSubmenuItem = new TextMenuExt.OptionSubMenu(Misc.DialogOrKey("AVALI_SKIN_COLORS"));

            // There is one sub-entry per DashRGBColor element, labelled AVALI_SKIN_DASH{i}.
            // DashPreset is indexed by the same i, so it needs at least as many entries as
            // DashRGBColor or this loop throws.
            for (int k = 0; k < DashRGBColor.Count; k++) {
                // In a C# for loop the variable k is shared by all iterations, so lambdas
                // capturing k would all see its final value, 6 with the default list, and index
                // past the end.
                int i = k; // thanks separate scope per iteration
                // Color is a struct, so each slider writes a new Color with one channel replaced
                // and the other two read back from the list. The slider range of 0 to 255 keeps
                // the byte cast from wrapping.
                var red = new TextMenuExt.IntSlider(Misc.DialogOrKey("AVALI_SKIN_RED"), 0, 255, DashRGBColor[i].R).Change((c) => DashRGBColor[i] = new Color((byte)(c), DashRGBColor[i].G, DashRGBColor[i].B));
                var green = new TextMenuExt.IntSlider(Misc.DialogOrKey("AVALI_SKIN_GREEN"), 0, 255, DashRGBColor[i].G).Change((c) => DashRGBColor[i] = new Color(DashRGBColor[i].R, (byte)(c), DashRGBColor[i].B));
                var blue = new TextMenuExt.IntSlider(Misc.DialogOrKey("AVALI_SKIN_BLUE"), 0, 255, DashRGBColor[i].B).Change((c) => DashRGBColor[i] = new Color(DashRGBColor[i].R, DashRGBColor[i].G, (byte)(c)));
                // The preset slider writes only to DashPreset[i] and leaves the RGB list alone.
                var color = new TextMenuExt.EnumSlider<ColorChoice>(Misc.DialogOrKey("AVALI_SKIN_COLOR"), DashPreset[i])
                    .Change((ColorChoice c) => DashPreset[i] = c);
                DashColorSubmenuItem.Add(Misc.DialogOrKey($"AVALI_SKIN_DASH{i}"), new List<TextMenu.Item>() {
                    red, green, blue, color
                });
                RGBDashColorItems.Add(red);
                RGBDashColorItems.Add(green);
                RGBDashColorItems.Add(blue);
                PresetDashColorItems.Add(color);
            }

            menu.Add(DashColorSubmenuItem);
        }


        /// <summary>
        /// Whether the body colours follow a preset, or should use custom RGB values. This is so we can have the custom mode as a seperate menu.
        /// 
        /// This determines the value of the LightBodyColor and DarkBodyColor properties.
        /// 
        /// 0 == canonical preset defaults (ManualPreset), 1 == CustomRGB (ManualRGB)
        /// </summary>
        public ColorMode BodyColorModeOpt { get; set; }
        /// <summary>
        /// Works the same way as CreateDashColorModeOptEntry, but for the body colour mode and its
        /// note subheader.
        /// </summary>
        public void CreateBodyColorModeOptEntry(TextMenu menu, bool inGame) {
            // Using this as the base UI style for all Avali Skin UI menus, since it made the most sense to me for my more complicated configuration options.
            BodyColorModeOptItem = new TextMenuExt.EnumerableSlider<ColorMode>(Misc.DialogOrKey("modoptions_avaliskin_bodycolormodeopt"),
                ((ColorMode[])Enum.GetValues(typeof(ColorMode))).Select(variant => new KeyValuePair<ColorMode, string>(variant, Misc.DialogOrKey($"modoptions_avaliskin_colormodeopt_{variant.ToString()}"))),
                BodyColorModeOpt).Change(opt => {
                    BodyColorModeOpt = opt;
                    updateOptions();
                });
            menu.Add(BodyColorModeOptItem);
            BodyColorModeOptItem.AddDescription(menu, Misc.DialogOrKey("modoptions_avaliskin_bodycolormodeopt_note"));
            // This relies on the same rule that the description subheader comes right after the
            // slider.
            List<TextMenu.Item> items = menu.GetItems();
            BodyColorModeOptNote = (TextMenu.SubHeader)items[items.IndexOf(BodyColorModeOptItem) + 1];
        }

        /// <summary>
        /// After CreateBodyColorSubmenuEntry these hold six IntSliders and two preset sliders, one
        /// RGB group and one preset slider each for the light and dark body.
        /// </summary>
        List<TextMenuExt.IntSlider> RGBBodyColorItems = new List<TextMenuExt.IntSlider>();
        List<TextMenu.Option<ColorChoice>> PresetBodyColorItems = new List<TextMenu.Option<ColorChoice>>();
        [YamlIgnore]
        public TextMenu BodyColorSubmenu { get; set; }
        TextMenuExt.OptionSubMenu BodyColorSubmenuItem;
        /// <summary>
        /// Builds two sub-entries, light body and dark body, each holding channel sliders and a
        /// preset slider. Every change handler here ends with updateOptions.
        /// </summary>
        public void CreateBodyColorSubmenuEntry(TextMenu menu, bool inGame) {
            RGBBodyColorItems.Clear();
            PresetBodyColorItems.Clear();
            BodyColorSubmenuItem = new TextMenuExt.OptionSubMenu(Misc.DialogOrKey("AVALI_SKIN_BODY"));

            // These light-body sliders rebuild LightBodyRGBColor one channel at a time, in the
            // same way as the dash sliders.
            var red = new TextMenuExt.IntSlider(Misc.DialogOrKey("AVALI_SKIN_RED"), 0, 255, LightBodyRGBColor.R).Change((c) => { LightBodyRGBColor = new Color((byte)(c), LightBodyRGBColor.G, LightBodyRGBColor.B); updateOptions(); });
            var green = new TextMenuExt.IntSlider(Misc.DialogOrKey("AVALI_SKIN_GREEN"), 0, 255, LightBodyRGBColor.G).Change((c) => { LightBodyRGBColor = new Color(LightBodyRGBColor.R, (byte)(c), LightBodyRGBColor.B); updateOptions(); });
            var blue = new TextMenuExt.IntSlider(Misc.DialogOrKey("AVALI_SKIN_BLUE"), 0, 255, LightBodyRGBColor.B).Change((c) => { LightBodyRGBColor = new Color(LightBodyRGBColor.R, LightBodyRGBColor.G, (byte)(c)); updateOptions(); });
            // The light preset starts from LightBodyPreset, which is Beige unless a saved value
            // says otherwise.
            var color = new TextMenuExt.EnumSlider<ColorChoice>(Misc.DialogOrKey("AVALI_SKIN_COLOR"), LightBodyPreset)
                .Change((ColorChoice c) => { LightBodyPreset = c; updateOptions(); });

            BodyColorSubmenuItem.Add(Misc.DialogOrKey("AVALI_SKIN_LIGHTBODY"), new List<TextMenu.Item>() {
                red, green, blue, color
            });
            RGBBodyColorItems.Add(red);
            RGBBodyColorItems.Add(green);
            RGBBodyColorItems.Add(blue);
            PresetBodyColorItems.Add(color);

            // Light and dark body changes call updateOptions, which also resends the skin over
            // CelesteNet when it is loaded.
            red = new TextMenuExt.IntSlider(Misc.DialogOrKey("AVALI_SKIN_RED"), 0, 255, DarkBodyRGBColor.R).Change((c) => { DarkBodyRGBColor = new Color((byte)(c), DarkBodyRGBColor.G, DarkBodyRGBColor.B); updateOptions(); });
            green = new TextMenuExt.IntSlider(Misc.DialogOrKey("AVALI_SKIN_GREEN"), 0, 255, DarkBodyRGBColor.G).Change((c) => { DarkBodyRGBColor = new Color(DarkBodyRGBColor.R, (byte)(c), DarkBodyRGBColor.B); updateOptions(); });
            blue = new TextMenuExt.IntSlider(Misc.DialogOrKey("AVALI_SKIN_BLUE"), 0, 255, DarkBodyRGBColor.B).Change((c) => { DarkBodyRGBColor = new Color(DarkBodyRGBColor.R, DarkBodyRGBColor.G, (byte)(c)); updateOptions(); });
            color = new TextMenuExt.EnumSlider<ColorChoice>(Misc.DialogOrKey("AVALI_SKIN_COLOR"), DarkBodyPreset)
                .Change((ColorChoice c) => { DarkBodyPreset = c; updateOptions(); } );

            BodyColorSubmenuItem.Add(Misc.DialogOrKey("AVALI_SKIN_DARKBODY"), new List<TextMenu.Item>() {
                red, green, blue, color
            });
            RGBBodyColorItems.Add(red);
            RGBBodyColorItems.Add(green);
            RGBBodyColorItems.Add(blue);
            PresetBodyColorItems.Add(color);

            menu.Add(BodyColorSubmenuItem);
        }

        /// <summary>
        /// This is the saved form of DashRGBColor. The setter replaces the whole list, so the
        /// number of loaded strings sets how many dash sub-entries get built, and that number must
        /// not exceed DashPreset's count.
        /// </summary>
        [SettingIgnore]
        public IEnumerable<String> DashRGB { get { return DashRGBColor.Select(ColorUtil.ToHexA); } set { DashRGBColor = value.Select(ColorUtil.HexToColor).ToList(); }  }
        /// <summary>
        /// These are the saved hex-string forms of the two body colours, converted by ColorUtil in
        /// each direction.
        /// </summary>
        [SettingIgnore]
        public String LightBodyRGB { get { return ColorUtil.ToHexA(LightBodyRGBColor); } set { LightBodyRGBColor = ColorUtil.HexToColor(value); } }
        [SettingIgnore]
        public String DarkBodyRGB { get { return ColorUtil.ToHexA(DarkBodyRGBColor); } set { DarkBodyRGBColor = ColorUtil.HexToColor(value); }  }

        /// <summary>
        /// With no initializer, this defaults to the first ColorChoice, Beige, while DarkBodyPreset
        /// defaults to GreyDark.
        /// </summary>
        [SettingIgnore]
        public ColorChoice LightBodyPreset { get; set; }

        /// <summary>
        /// Adds a section header and the CelesteNet toggle, and if CelesteNet is not loaded it also
        /// adds a note under the toggle. Changing the toggle calls updateOptions, which enables or
        /// disables the two items that depend on it.
        /// </summary>
        public void CreateEnableCelesteNetEntry(TextMenu menu, bool inGame) {
            menu.Add(new TextMenu.SubHeader(Misc.DialogOrKey("modoptions_avaliskin_celestenet_header"), false));

            EnableCelesteNetItem = new TextMenu.OnOff(Misc.DialogOrKey("modoptions_avaliskin_celestenet"), EnableCelesteNet).Change(
                (bool enabled) => { EnableCelesteNet = enabled; updateOptions(); }
            );

            menu.Add(EnableCelesteNetItem);

            if (!Everest.Loader.DependencyLoaded(AvaliSkinModule.CelesteNetMeta)) {
                menu.Add(new TextMenu.SubHeader(Misc.DialogOrKey("modoptions_avaliskin_celestenet_nocelestenet"), false));
            }
        }

        /// <summary>
        /// With no initializer, this defaults to SendReceive, the first enum value.
        /// </summary>
        public SendReceive CelesteNetSync { get; set; }

        /// <summary>
        /// A change here only stores the value, and SendAvaliSkin reads it on its next call.
        /// </summary>
        public void CreateCelesteNetSyncEntry(TextMenu menu, bool inGame) {
            // Using this as the base UI style for all Avali Skin UI menus, since it made the most sense to me for my more complicated configuration options.
            CelesteNetSyncItem = new TextMenuExt.EnumerableSlider<SendReceive>(Misc.DialogOrKey("modoptions_avaliskin_celestenetsync"),
                ((SendReceive[])Enum.GetValues(typeof(SendReceive))).Select(variant => new KeyValuePair<SendReceive, string>(variant, Misc.DialogOrKey($"modoptions_avaliskin_celestenetsync_{variant.ToString()}"))),
                CelesteNetSync).Change(opt => {
                    CelesteNetSync = opt;
                });
            menu.Add(CelesteNetSyncItem);
            CelesteNetSyncItem.AddDescription(menu, Misc.DialogOrKey("modoptions_avaliskin_celestenetsync_note"));
        }

        /// <summary>
        /// With no initializer, this defaults to false.
        /// </summary>
        public bool CelesteNetEveryoneHasSkin { get; set; }

        /// <summary>
        /// This is the only Create...Entry method that calls updateOptions directly.
        /// </summary>
        public void CreateCelesteNetEveryoneHasSkinEntry(TextMenu menu, bool inGame) {
            CelesteNetEveryoneHasSkinItem = new TextMenu.OnOff(Misc.DialogOrKey("modoptions_avaliskin_celesteneteveryonehasskin"), CelesteNetEveryoneHasSkin).Change(
                (bool enabled) => { CelesteNetEveryoneHasSkin = enabled; }
            );

            menu.Add(CelesteNetEveryoneHasSkinItem);
            CelesteNetEveryoneHasSkinItem.AddDescription(menu, Misc.DialogOrKey("modoptions_avaliskin_celesteneteveryonehasskin_note"));

            // This first refresh dereferences every item stored by the other Create...Entry
            // methods, so this entry has to be built after all of them.
            updateOptions();
        }
    }
}

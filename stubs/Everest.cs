// Stand-in for Everest, the mod loader (Celeste.Mod): the module and settings bases with their attributes,
// the loader's list of loaded mods, the mods' content (mounted from a mod folder into the game's sprites,
// textures and dialog), the logger, settings loaded and saved as YAML, the mod options menu section built
// from the settings type, and Everest's text menu items (TextMenuExt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using YamlDotNet.Serialization;

namespace Celeste.Mod {
    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger {
        public static void Log(LogLevel level, string tag, string str) => Console.WriteLine($"({level}) [{tag}] {str}");
    }

    public class EverestModuleMetadata {
        public string Name;
        public Version Version;
        public string DLL;
    }

    public abstract class EverestModuleSettings { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class SettingNameAttribute : Attribute {
        public string Name;

        public SettingNameAttribute(string name) {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SettingIgnoreAttribute : Attribute { }

    public class ModAsset {
        public byte[] Data;
    }

    public abstract class EverestModule {
        public EverestModuleSettings _Settings;

        public virtual Type SettingsType => null;

        public abstract void Load();
        public abstract void Unload();
        public virtual void LoadContent(bool firstLoad) { }

        /// <summary>Creates the settings, then reads them from the YAML file when there is one.</summary>
        public void LoadSettings(string path) {
            _Settings = File.Exists(path)
                ? (EverestModuleSettings)new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize(File.ReadAllText(path), SettingsType)
                : null;
            _Settings ??= (EverestModuleSettings)Activator.CreateInstance(SettingsType);
        }

        public void SaveSettings(string path) => File.WriteAllText(path, new SerializerBuilder().Build().Serialize(_Settings));

        /// <summary>
        /// A header from [SettingName], then for each public settings property without [SettingIgnore], in
        /// declaration order: the settings' Create{Name}Entry(TextMenu, bool), else an OnOff for a bool.
        /// </summary>
        public void CreateModMenuSection(TextMenu menu, bool inGame) {
            string name = SettingsType.GetCustomAttribute<SettingNameAttribute>()?.Name ?? GetType().Name;
            menu.Add(new TextMenu.SubHeader(name.DialogCleanOrNull() ?? name));
            string prefix = $"modoptions_{GetType().Name.Replace("Module", "").ToLowerInvariant()}_";
            foreach (PropertyInfo prop in SettingsType.GetProperties()) {
                if (prop.GetCustomAttribute<SettingIgnoreAttribute>() != null)
                    continue;
                MethodInfo create = SettingsType.GetMethod($"Create{prop.Name}Entry", new[] { typeof(TextMenu), typeof(bool) });
                if (create != null) {
                    create.Invoke(_Settings, new object[] { menu, inGame });
                } else if (prop.PropertyType == typeof(bool)) {
                    string key = prefix + prop.Name.ToLowerInvariant();
                    menu.Add(new TextMenu.OnOff(key.DialogCleanOrNull() ?? key, (bool)prop.GetValue(_Settings)).Change(value => prop.SetValue(_Settings, value)));
                }
            }
        }
    }

    public static class Everest {
        public static class Loader {
            public static List<EverestModuleMetadata> Loaded = new List<EverestModuleMetadata>();

            /// <summary>Loads a mod folder: its everest.yaml marks it loaded, and its content is mounted.</summary>
            public static EverestModuleMetadata LoadDir(string dir) {
                EverestModuleMetadata meta = new DeserializerBuilder().IgnoreUnmatchedProperties().Build()
                    .Deserialize<List<EverestModuleMetadata>>(File.ReadAllText(Path.Combine(dir, "everest.yaml")))[0];
                Loaded.Add(meta);
                Content.Mount(dir);
                return meta;
            }

            /// <summary>A loaded mod of the same name and major version, not older, satisfies the dependency.</summary>
            public static bool DependencyLoaded(EverestModuleMetadata dep) =>
                Loaded.Any(mod => mod.Name == dep.Name && mod.Version.Major == dep.Version.Major && mod.Version >= dep.Version);
        }

        public static class Content {
            public static List<string> Mods = new List<string>();

            public static void Mount(string dir) {
                Mods.Add(dir);
                string sprites = Path.Combine(dir, "Graphics", "Sprites.xml");
                if (File.Exists(sprites))
                    GFX.SpriteBank.Add(sprites);
                string gameplay = Path.Combine(dir, "Graphics", "Atlases", "Gameplay");
                if (Directory.Exists(gameplay))
                    foreach (string file in Directory.EnumerateFiles(gameplay, "*.png", SearchOption.AllDirectories))
                        GFX.Game.Textures.Add(Path.ChangeExtension(Path.GetRelativePath(gameplay, file), null).Replace('\\', '/'));
                string english = Path.Combine(dir, "Dialog", "English.txt");
                if (File.Exists(english))
                    foreach (string line in File.ReadAllLines(english))
                        if (!line.StartsWith('#') && line.IndexOf('=') is int split && split > 0)
                            Dialog.Language.Dialog[line[..split].Trim()] = line[(split + 1)..].Trim();
            }

            /// <summary>The asset at a path of a mounted mod folder, or null when no mod has that file.</summary>
            public static ModAsset Get(string path, bool forceLoad = false) {
                foreach (string dir in Mods)
                    if (File.Exists(Path.Combine(dir, path)))
                        return new ModAsset { Data = File.ReadAllBytes(Path.Combine(dir, path)) };
                return null;
            }
        }
    }

    public static class Extensions {
        /// <summary>The loaded dialog text for a key, or null when the language lacks it.</summary>
        public static string DialogCleanOrNull(this string key, Language language = null) =>
            (language ?? Dialog.Language).Dialog.TryGetValue(key, out string text) ? text : null;
    }
}

namespace Celeste.Mod.Meta {
    // Everest's map metadata lives in this namespace; src/ imports it and uses none of it.
    internal static class MetaNamespace { }
}

namespace Celeste {
    public static class TextMenuExt {
        public class EnumerableSlider<T> : TextMenu.Option<T> {
            public EnumerableSlider(string label, IEnumerable<KeyValuePair<T, string>> options, T startValue) : base(label) {
                foreach (KeyValuePair<T, string> option in options)
                    Add(option.Value, option.Key, option.Key.Equals(startValue));
            }
        }

        public class EnumSlider<T> : TextMenu.Option<T> where T : struct, Enum {
            public EnumSlider(string label, T startValue) : base(label) {
                foreach (T value in Enum.GetValues<T>())
                    Add(value.ToString(), value, value.Equals(startValue));
            }
        }

        public class IntSlider : TextMenu.Item {
            public string Label;
            public int Min, Max, Value;
            public Action<int> OnValueChange;

            public IntSlider(string label, int min, int max, int value = 0) {
                Label = label;
                Min = min;
                Max = max;
                Value = value;
            }

            public IntSlider Change(Action<int> action) {
                OnValueChange = action;
                return this;
            }

            public override string ToString() => $"{Label}: {Value}";
        }

        /// <summary>An item that shows one of its labelled groups of items at a time.</summary>
        public class OptionSubMenu : TextMenu.Item {
            public string Label;
            public List<Tuple<string, List<TextMenu.Item>>> Menus = new List<Tuple<string, List<TextMenu.Item>>>();

            public OptionSubMenu(string label) {
                Label = label;
            }

            public OptionSubMenu Add(string label, List<TextMenu.Item> items) {
                Menus.Add(Tuple.Create(label, items));
                return this;
            }

            public override string ToString() => Label;
        }
    }
}

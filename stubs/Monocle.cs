// Stand-in for Monocle, the game's engine: the engine and its current scene, entities and components, the
// tracker, sprites with animations read from sprite bank XML, textures and atlases, particles, and the
// shared SpriteBatch. Drawing goes to the FNA stand-in's recording SpriteBatch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    public class Engine : Game {
        public static Engine Instance;
        public static Scene Scene;
        public GraphicsDeviceManager Graphics;

        public Engine() {
            Instance = this;
            Scene = null;
            Graphics = new GraphicsDeviceManager(this);
            Draw.SpriteBatch = new SpriteBatch();
        }
    }

    public static class Draw {
        public static SpriteBatch SpriteBatch;
    }

    public static class Calc {
        public static byte HexToByte(char c) => (byte)"0123456789abcdef".IndexOf(char.ToLowerInvariant(c));
    }

    public class Scene {
        public List<Entity> Entities = new List<Entity>();
        public Tracker Tracker;

        public Scene() {
            Tracker = new Tracker(this);
        }

        /// <summary>
        /// Entities join the list at once here, while Monocle's Scene.Add queues them until the
        /// entity list is next updated.
        /// </summary>
        public void Add(Entity entity) {
            Entities.Add(entity);
            entity.Scene = this;
        }

        public void Remove(Entity entity) {
            Entities.Remove(entity);
            entity.Scene = null;
        }
    }

    public class Tracker {
        private readonly Scene scene;

        public Tracker(Scene scene) {
            this.scene = scene;
        }

        /// <summary>
        /// Any entity of type T or a subclass is found by scanning the scene; Monocle's Tracker
        /// throws unless the type was registered as tracked.
        /// </summary>
        public T GetEntity<T>() where T : Entity => scene.Entities.OfType<T>().FirstOrDefault();
    }

    public class Entity {
        public Scene Scene;
        public Vector2 Position;
        public bool Active = true;
        public List<Component> Components = new List<Component>();

        public void Add(Component component) {
            Components.Add(component);
            component.Entity = this;
        }

        public void Remove(Component component) {
            Components.Remove(component);
            component.Entity = null;
        }

        public virtual void Update() { }

        public virtual void Render() {
            foreach (Component component in Components.ToArray())
                if (component.Visible)
                    component.Render();
        }
    }

    public class Component {
        public Entity Entity;
        public bool Visible = true;
        public Scene Scene => Entity?.Scene;

        public virtual void Render() { }
    }

    public class Camera {
        public Matrix Matrix;
    }

    public class Sprite : Component {
        public Vector2 Position;
        public Color Color = Color.White;
        /// <summary>The sprite bank entry this sprite was last built from.</summary>
        public string BankID;
        public string CurrentAnimationID = "";
        public int CurrentAnimationFrame;
        internal Dictionary<string, int> Animations = new Dictionary<string, int>();

        /// <summary>
        /// The randomizeFrame argument is ignored here, so a new animation always starts at frame
        /// 0, where Monocle starts it at a random frame.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false) {
            if (!Animations.ContainsKey(id))
                throw new Exception($"No Animation defined for ID: {id} in {BankID}");
            if (restart || CurrentAnimationID != id) {
                CurrentAnimationID = id;
                CurrentAnimationFrame = 0;
            }
        }

        public void SetAnimationFrame(int frame) => CurrentAnimationFrame = frame % Animations[CurrentAnimationID];

        public void SetColor(Color color) => Color = color;

        public override void Render() => Draw.SpriteBatch.Draw($"{BankID} {CurrentAnimationID} {CurrentAnimationFrame}", Position, Color);
    }

    public class SpriteBank {
        public Dictionary<string, XmlElement> SpriteData = new Dictionary<string, XmlElement>();

        public SpriteBank(string xmlPath) {
            Add(xmlPath);
        }

        /// <summary>Reads the entries of a sprites XML file; an entry of the same id replaces the older one.</summary>
        public void Add(string xmlPath) {
            XmlDocument xml = new XmlDocument();
            xml.Load(xmlPath);
            foreach (XmlElement entry in xml.DocumentElement.ChildNodes.OfType<XmlElement>())
                SpriteData[entry.Name] = entry;
        }

        public Sprite Create(string id) => CreateOn(new Sprite(), id);

        public Sprite CreateOn(Sprite sprite, string id) {
            if (!SpriteData.TryGetValue(id, out XmlElement entry))
                throw new Exception($"Missing animation name in SpriteData: '{id}'");
            sprite.BankID = id;
            sprite.Position = Vector2.Zero;
            sprite.Color = Color.White;
            sprite.CurrentAnimationID = "";
            sprite.CurrentAnimationFrame = 0;
            // frames="0-8" or "0,1,4-6": the number of frames of each animation
            sprite.Animations = entry.ChildNodes.OfType<XmlElement>().ToDictionary(anim => anim.GetAttribute("id"),
                anim => anim.GetAttribute("frames").Split(',').Sum(part => part.Contains('-') ? int.Parse(part.Split('-')[1]) - int.Parse(part.Split('-')[0]) + 1 : 1));
            if (entry.HasAttribute("start"))
                sprite.Play(entry.GetAttribute("start"));
            return sprite;
        }
    }

    public class MTexture {
        public string AtlasPath;

        public void DrawCentered(Vector2 position, Color color) => Draw.SpriteBatch.Draw(AtlasPath, position, color);
    }

    public class Atlas {
        public HashSet<string> Textures = new HashSet<string>();

        public MTexture this[string id] => Textures.Contains(id) ? new MTexture { AtlasPath = id } : throw new KeyNotFoundException($"No texture '{id}' in the atlas");
    }

    public class ParticleType {
        public Color Color;
        public Color Color2;

        public ParticleType() { }

        public ParticleType(ParticleType copy) {
            Color = copy.Color;
            Color2 = copy.Color2;
        }
    }

    public class ParticleSystem : Entity {
        public List<ParticleType> Emitted = new List<ParticleType>();

        /// <summary>
        /// The type is only recorded and the position ignored; no particle is created, unlike
        /// Monocle, which spawns and simulates one.
        /// </summary>
        public void Emit(ParticleType type, Vector2 position) => Emitted.Add(type);
    }
}

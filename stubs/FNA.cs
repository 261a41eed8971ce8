// Stand-in for FNA (Microsoft.Xna.Framework): colour and vector types with their real arithmetic, the
// game shell with its services, and a renderer that draws no pixels but records each Begin, End and
// draw, with the effect technique and parameter values in force.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework {
    public record struct Color(byte R, byte G, byte B, byte A) {
        public static Color White => new Color(255, 255, 255);

        public Color(int r, int g, int b) : this((byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(b, 0, 255), 255) { }
        public Color(float r, float g, float b) : this(ToByte(r), ToByte(g), ToByte(b), 255) { }

        private static byte ToByte(float value) => (byte)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);
        private static byte Scale(byte value, float scale) => (byte)Math.Clamp(MathF.Round(value * scale), 0, 255);

        public static Color operator *(Color value, float scale) =>
            new Color(Scale(value.R, scale), Scale(value.G, scale), Scale(value.B, scale), Scale(value.A, scale));

        public Vector4 ToVector4() => new Vector4(R / 255f, G / 255f, B / 255f, A / 255f);
    }

    public record struct Vector2(float X, float Y) {
        public static Vector2 Zero => default;
    }

    public record struct Vector4(float X, float Y, float Z, float W);

    public struct Matrix { }

    public class Game {
        public ServiceContainer Services = new ServiceContainer();
        public ContentManager Content;

        public Game() {
            Content = new ContentManager(Services);
        }
    }

    public class GraphicsDeviceManager : IGraphicsDeviceService {
        public GraphicsDevice GraphicsDevice { get; } = new GraphicsDevice();

        public GraphicsDeviceManager(Game game) {
            game.Services.AddService(typeof(IGraphicsDeviceService), this);
        }
    }
}

namespace Microsoft.Xna.Framework.Content {
    public class ContentManager {
        public IServiceProvider ServiceProvider;

        public ContentManager(IServiceProvider serviceProvider) {
            ServiceProvider = serviceProvider;
        }
    }
}

namespace Microsoft.Xna.Framework.Graphics {
    public interface IGraphicsDeviceService {
        GraphicsDevice GraphicsDevice { get; }
    }

    public class GraphicsDevice { }

    public class Effect : IDisposable {
        public byte[] Bytecode;
        public EffectParameterCollection Parameters = new EffectParameterCollection();
        public EffectTechniqueCollection Techniques = new EffectTechniqueCollection();
        public EffectTechnique CurrentTechnique;
        public bool IsDisposed;

        public Effect(GraphicsDevice graphicsDevice, byte[] effectCode) {
            Bytecode = effectCode;
        }

        public void Dispose() => IsDisposed = true;
    }

    public class EffectParameter {
        public object Value;

        public void SetValue(float value) => Value = value;
        public void SetValue(Vector4 value) => Value = value;
    }

    public class EffectParameterCollection : Dictionary<string, EffectParameter> {
        /// <summary>
        /// An unknown name here adds and returns a new empty parameter, unlike FNA, whose
        /// collection gives null for a name the effect does not define.
        /// </summary>
        public new EffectParameter this[string name] => TryGetValue(name, out EffectParameter parameter) ? parameter : base[name] = new EffectParameter();
    }

    public record EffectTechnique(string Name);

    public class EffectTechniqueCollection {
        /// <summary>
        /// Any name gives a new technique of that name in this stub, whereas FNA gives null for a
        /// technique the effect does not contain.
        /// </summary>
        public EffectTechnique this[string name] => new EffectTechnique(name);
    }

    public enum SpriteSortMode { Deferred }

    public class BlendState { public static readonly BlendState AlphaBlend = new BlendState(); }
    public class SamplerState { public static readonly SamplerState PointWrap = new SamplerState(); }
    public class DepthStencilState { public static readonly DepthStencilState None = new DepthStencilState(); }
    public class RasterizerState { public static readonly RasterizerState CullNone = new RasterizerState(); }

    public class SpriteBatch {
        /// <summary>One draw: what was drawn, its colour, and the effect technique and parameter values in force.</summary>
        public record Drawn(string What, Color Color, string Technique, Dictionary<string, object> Parameters);

        public List<string> Calls = new List<string>();
        public List<Drawn> Draws = new List<Drawn>();
        private Effect effect;

        /// <summary>
        /// Begin and End here keep no state beyond the effect and never throw; FNA throws
        /// InvalidOperationException on a second Begin before End, or on Draw or End without Begin.
        /// </summary>
        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState,
            RasterizerState rasterizerState, Effect effect, Matrix transformMatrix) {
            this.effect = effect;
            Calls.Add(effect == null ? "Begin" : $"Begin {effect.CurrentTechnique?.Name}");
        }

        public void End() => Calls.Add("End");

        public void Draw(string what, Vector2 position, Color color) {
            Calls.Add($"Draw {what}");
            Draws.Add(new Drawn(what, color, effect?.CurrentTechnique?.Name, effect?.Parameters.ToDictionary(p => p.Key, p => p.Value.Value)));
        }
    }
}

// Stand-in for CelesteNet, the multiplayer mod (its client mod and its server): data types with their
// metas written and read around each type's own Write and Read, a data context that keeps the last data
// bound to each player, binary reader and writer, the client, the client context that creates the game
// components and calls their Handle methods, ghosts of the other players, and a plain in-process server
// that relays the bytes one client sends to the others.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Components;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.CelesteNet.Server;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteNet {
    public class CelesteNetBinaryWriter : BinaryWriter {
        public CelesteNetBinaryWriter(Stream output) : base(output) { }

        public void WriteNoA(Color color) {
            Write(color.R);
            Write(color.G);
            Write(color.B);
        }
    }

    public class CelesteNetBinaryReader : BinaryReader {
        public CelesteNetBinaryReader(Stream input) : base(input) { }

        public Color ReadColorNoA() => new Color(ReadByte(), ReadByte(), ReadByte());
    }

    /// <summary>A client's link to the server.</summary>
    public class CelesteNetConnection {
        public CelesteNetServer Server;
    }

    public abstract class DataType {
        public MetaType[] Meta = new MetaType[0];

        public abstract string GetTypeID(DataContext ctx);
        public virtual MetaType[] GenerateMeta(DataContext ctx) => new MetaType[0];
        public virtual void FixupMeta(DataContext ctx) { }
        protected virtual void Read(CelesteNetBinaryReader reader) { }
        protected virtual void Write(CelesteNetBinaryWriter writer) { }
        internal void ReadAll(CelesteNetBinaryReader reader) => Read(reader);
        internal void WriteAll(CelesteNetBinaryWriter writer) => Write(writer);

        public T Get<T>(DataContext ctx) where T : MetaType => (T)Meta.First(meta => meta is T);
    }

    public abstract class DataType<T> : DataType where T : DataType<T> {
        public static string DataID;

        public override string GetTypeID(DataContext ctx) => DataID;
    }

    public class DataContext {
        private static Dictionary<string, Type> dataTypes;
        private static Dictionary<string, Type> metaTypes;
        public Dictionary<uint, DataPlayerInfo> Players = new Dictionary<uint, DataPlayerInfo>();
        private readonly Dictionary<(string, uint, Type), DataType> boundRefs = new Dictionary<(string, uint, Type), DataType>();

        /// <summary>The non-abstract subclasses of a type in the loaded assemblies that know this one.</summary>
        internal static IEnumerable<Type> LoadedTypes(Type baseType) => AppDomain.CurrentDomain.GetAssemblies()
            .Where(asm => asm == baseType.Assembly || asm.GetReferencedAssemblies().Any(name => name.Name == baseType.Assembly.GetName().Name))
            .SelectMany(asm => asm.GetTypes()).Where(type => type.IsSubclassOf(baseType) && !type.IsAbstract);

        private static void FindTypes() {
            if (dataTypes != null)
                return;
            dataTypes = LoadedTypes(typeof(DataType)).ToDictionary(type => {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                return ((DataType)Activator.CreateInstance(type)).GetTypeID(null);
            });
            metaTypes = LoadedTypes(typeof(MetaType)).ToDictionary(type => type.FullName);
        }

        public bool TryGetBoundRef<TBoundTo, TData>(uint id, out TData data) where TBoundTo : DataType<TBoundTo> where TData : DataType<TData> {
            data = boundRefs.TryGetValue((DataType<TBoundTo>.DataID, id, typeof(TData)), out DataType found) ? (TData)found : null;
            return data != null;
        }

        /// <summary>The wire form: type ID, the metas (each by its type name), then the type's own data.</summary>
        public byte[] ToBytes(DataType data) {
            FindTypes();
            MemoryStream stream = new MemoryStream();
            CelesteNetBinaryWriter writer = new CelesteNetBinaryWriter(stream);
            writer.Write(data.GetTypeID(this));
            data.Meta = data.GenerateMeta(this);
            writer.Write((byte)data.Meta.Length);
            foreach (MetaType meta in data.Meta) {
                writer.Write(meta.GetType().FullName);
                meta.Write(writer);
            }
            data.WriteAll(writer);
            return stream.ToArray();
        }

        public DataType FromBytes(byte[] bytes) {
            FindTypes();
            CelesteNetBinaryReader reader = new CelesteNetBinaryReader(new MemoryStream(bytes));
            DataType data = (DataType)Activator.CreateInstance(dataTypes[reader.ReadString()]);
            data.Meta = new MetaType[reader.ReadByte()];
            for (int i = 0; i < data.Meta.Length; i++) {
                data.Meta[i] = (MetaType)Activator.CreateInstance(metaTypes[reader.ReadString()]);
                data.Meta[i].Read(reader, this);
            }
            data.ReadAll(reader);
            data.FixupMeta(this);
            if (data is DataPlayerInfo player)
                Players[player.ID] = player;
            foreach (MetaBoundRef bound in data.Meta.OfType<MetaBoundRef>())
                boundRefs[(bound.TypeBoundTo, bound.ID, data.GetType())] = data;
            return data;
        }
    }
}

namespace Celeste.Mod.CelesteNet.DataTypes {
    public abstract class MetaType {
        public abstract void Write(CelesteNetBinaryWriter writer);
        public abstract void Read(CelesteNetBinaryReader reader, DataContext ctx);
    }

    /// <summary>The player the data is about, sent by ID and resolved on the other side.</summary>
    public class MetaPlayerPrivateState : MetaType {
        public DataPlayerInfo Player;

        public MetaPlayerPrivateState() { }

        public MetaPlayerPrivateState(DataPlayerInfo player) {
            Player = player;
        }

        public override void Write(CelesteNetBinaryWriter writer) => writer.Write(Player?.ID ?? uint.MaxValue);
        public override void Read(CelesteNetBinaryReader reader, DataContext ctx) => ctx.Players.TryGetValue(reader.ReadUInt32(), out Player);

        public static implicit operator DataPlayerInfo(MetaPlayerPrivateState meta) => meta.Player;
    }

    /// <summary>Binds the data to an instance of another data type (by its ID), so the last one sent can be looked up.</summary>
    public class MetaBoundRef : MetaType {
        public string TypeBoundTo;
        public uint ID;
        public bool IsAlive;

        public MetaBoundRef() { }

        public MetaBoundRef(string typeBoundTo, uint id, bool isAlive) {
            TypeBoundTo = typeBoundTo;
            ID = id;
            IsAlive = isAlive;
        }

        public override void Write(CelesteNetBinaryWriter writer) {
            writer.Write(TypeBoundTo);
            writer.Write(ID);
            writer.Write(IsAlive);
        }

        public override void Read(CelesteNetBinaryReader reader, DataContext ctx) {
            TypeBoundTo = reader.ReadString();
            ID = reader.ReadUInt32();
            IsAlive = reader.ReadBoolean();
        }
    }

    public class DataPlayerInfo : DataType<DataPlayerInfo> {
        static DataPlayerInfo() {
            DataID = "playerInfo";
        }

        public uint ID;
        /// <summary>
        /// Only ID and Name are carried; the real type also has fuller name fields.
        /// </summary>
        public string Name;

        protected override void Read(CelesteNetBinaryReader reader) {
            ID = reader.ReadUInt32();
            Name = reader.ReadString();
        }

        protected override void Write(CelesteNetBinaryWriter writer) {
            writer.Write(ID);
            writer.Write(Name);
        }
    }

    public class DataReady : DataType<DataReady> {
        static DataReady() {
            DataID = "ready";
        }
    }
}

namespace Celeste.Mod.CelesteNet.Client {
    public class CelesteNetClientModule {
        public static CelesteNetClientModule Instance = new CelesteNetClientModule();
        public CelesteNetClient Client;
    }

    public class CelesteNetClient {
        public string Name;
        public DataPlayerInfo PlayerInfo;
        public DataContext Data = new DataContext();
        public CelesteNetConnection Con;
        /// <summary>Null for a client of another game, whose components are not this one's.</summary>
        public CelesteNetClientContext Context;

        public CelesteNetClient(string name) {
            Name = name;
        }

        public void Send(DataType data) {
            Logger.Log(LogLevel.Info, "CelesteNet", $"{Name} sends {data.GetTypeID(Data)}");
            // Delivery is synchronous: every other client has read, and in this game handled, the
            // data before Send returns, unlike the real client, which sends over a network
            // connection.
            Con.Server.Relay(this, Data.ToBytes(data));
        }

        public void Receive(byte[] bytes) {
            DataType data = Data.FromBytes(bytes);
            Logger.Log(LogLevel.Info, "CelesteNet", $"{Name} receives {data.GetTypeID(Data)}");
            Context?.Handle(Con, data);
        }
    }

    public class CelesteNetClientContext {
        public CelesteNetClient Client;
        public List<CelesteNetGameComponent> Components;
        private readonly List<(object component, MethodInfo handler, Type data)> handlers;

        /// <summary>Creates every game component of the loaded mods and registers their Handle(CelesteNetConnection, T) methods.</summary>
        public CelesteNetClientContext(Game game, CelesteNetClient client) {
            Client = client;
            client.Context = this;
            Components = DataContext.LoadedTypes(typeof(CelesteNetGameComponent))
                .Select(type => (CelesteNetGameComponent)Activator.CreateInstance(type, this, game)).ToList();
            handlers = Components.SelectMany(component => component.GetType().GetMethods()
                .Where(method => method.Name == "Handle" && method.GetParameters().Length == 2 && method.GetParameters()[0].ParameterType == typeof(CelesteNetConnection))
                .Select(method => ((object)component, method, method.GetParameters()[1].ParameterType))).ToList();
        }

        internal void Handle(CelesteNetConnection con, DataType data) {
            foreach ((object component, MethodInfo handler, Type type) in handlers)
                if (type.IsInstanceOfType(data))
                    handler.Invoke(component, new object[] { con, data });
        }
    }
}

namespace Celeste.Mod.CelesteNet.Client.Components {
    public abstract class CelesteNetGameComponent {
        public CelesteNetClientContext Context;
        public Game Game;

        protected CelesteNetGameComponent(CelesteNetClientContext context, Game game) {
            Context = context;
            Game = game;
        }
    }
}

namespace Celeste.Mod.CelesteNet.Client.Entities {
    /// <summary>Another player in the level, drawn with its PlayerSprite.</summary>
    public class Ghost : Entity {
        public DataPlayerInfo PlayerInfo;
        public PlayerSprite Sprite;
        public PlayerHair Hair;

        public Ghost(DataPlayerInfo playerInfo, PlayerSpriteMode mode) {
            PlayerInfo = playerInfo;
            Add(Hair = new PlayerHair());
            Add(Sprite = new PlayerSprite(mode));
        }
    }
}

namespace Celeste.Mod.CelesteNet.Server {
    /// <summary>A plain in-process stand-in for the game's server.</summary>
    public class CelesteNetServer {
        public List<CelesteNetClient> Clients = new List<CelesteNetClient>();
        private readonly DataContext data = new DataContext();
        private uint nextID;

        /// <summary>Gives the client its player info, tells it and the others of each other, then sends it DataReady.</summary>
        public void Connect(CelesteNetClient client) {
            // IDs start at 0 and count up per server; a client connecting again gets a new ID, and
            // earlier clients still hold its old player info.
            client.Con = new CelesteNetConnection { Server = this };
            client.PlayerInfo = new DataPlayerInfo { ID = nextID++, Name = client.Name };
            foreach (CelesteNetClient other in Clients) {
                other.Receive(data.ToBytes(client.PlayerInfo));
                client.Receive(data.ToBytes(other.PlayerInfo));
            }
            Clients.Add(client);
            client.Receive(data.ToBytes(new DataReady()));
        }

        public void Relay(CelesteNetClient from, byte[] bytes) {
            // Every other client gets every piece of data, whatever its type, and the sender never
            // gets its own.
            foreach (CelesteNetClient client in Clients.Where(client => client != from))
                client.Receive(bytes);
        }
    }
}

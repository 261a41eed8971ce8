/*
 * Defines the CelesteNet packet that carries a player's skin settings, plus the config that
 * decides whether the skin applies to a local player or a remote ghost and which dash color to
 * use. The packet is bound to its sender's player info through metadata, and FixupMeta restores
 * Player from that metadata when the packet is received. Only the enabled flag and the two body
 * colors are sent, so a received config takes its colors from hair.
 */
using Celeste.Mod.CelesteNet;
using Celeste.Mod.CelesteNet.DataTypes;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace Celeste.Mod.AvaliSkin
{
    public class DataPlayerAvaliSkin : DataType<DataPlayerAvaliSkin>
    {
        static DataPlayerAvaliSkin()
        {
            // CelesteNet uses this identifier to tell this packet type apart.
            DataID = "avaliskin_skinconfig";
        }

        public DataPlayerAvaliSkin() { }

        public DataPlayerAvaliSkin(DataPlayerInfo player, AvaliConfig config)
        {
            Player = player;
            Config = config;
        }

        public AvaliConfig Config;
        public DataPlayerInfo Player;

        public override MetaType[] GenerateMeta(DataContext ctx)
        {
            // Binds the packet to the sending player's info entry, and a null Player is sent with
            // uint.MaxValue as its ID.
            return new MetaType[] {
                new MetaPlayerPrivateState(Player),
                new MetaBoundRef(DataType<DataPlayerInfo>.DataID, Player?.ID ?? uint.MaxValue, true)
            };
        }

        public override void FixupMeta(DataContext ctx)
        {
            Player = Get<MetaPlayerPrivateState>(ctx);
            Get<MetaBoundRef>(ctx).ID = Player?.ID ?? uint.MaxValue;
        }

        /// <summary>
        /// Fields are read in the same order Write sends them, with no alpha. DashColorMode is not
        /// sent, so it is set to ExternalDash here, and DashColors stays empty.
        /// </summary>
        protected override void Read(CelesteNetBinaryReader reader)
        {
            Config = new AvaliConfig
            {
                Enabled = reader.ReadBoolean(),
                DashColorMode = AvaliSkinSettings.DashColorMode.ExternalDash,
                LightBody = reader.ReadColorNoA(),
                DarkBody = reader.ReadColorNoA()
            };
        }

        protected override void Write(CelesteNetBinaryWriter writer)
        {
            writer.Write(Config.Enabled);
            writer.WriteNoA(Config.LightBody);
            writer.WriteNoA(Config.DarkBody);
        }
    }

    public class AvaliConfig
    {
        public bool Enabled;
        public AvaliSkinSettings.DashColorMode DashColorMode;
        public Color LightBody;
        public Color DarkBody;

        public List<Color> DashColors = new List<Color>();

        private static AvaliSkinSettings Settings => AvaliSkinModule.Settings;

        public bool IsEnabled(Player player)
        {
            return Enabled;
        }

        public bool IsEnabled(Mod.CelesteNet.Client.Entities.Ghost ghost)
        {
            // Needs CelesteNet to be enabled. Then either the sender enabled the skin and the
            // local sync mode allows receiving, or the everyone-has-skin option turns it on.
            return Settings.EnableCelesteNet && 
                (Enabled && 
                    (Settings.CelesteNetSync == AvaliSkinSettings.SendReceive.SendReceive ||
                     Settings.CelesteNetSync == AvaliSkinSettings.SendReceive.Receive) ||
                 Settings.CelesteNetEveryoneHasSkin);
        }

        public Color GetColor(Player player)
        {
            int dashCount = player.Dashes;

            switch (DashColorMode)
            {
                // Uses the color of the first hair segment when there is one, and otherwise logs a
                // warning and falls back to the manual list.
                case AvaliSkinSettings.DashColorMode.ExternalDash:
                    if (player.Hair != null && player.Sprite.HairCount > 0)
                        return player.Hair.GetHairColor(0);
                    Logger.Log(LogLevel.Warn, "AvaliSkin", "Player hair is missing!");
                    return DashColors[System.Math.Min(dashCount, DashColors.Count - 1)];
                case AvaliSkinSettings.DashColorMode.ManualRGB:
                default:
                    // The dash count is clamped to the last entry, so with three dashes and two
                    // colors, index 1 is used.
                    return DashColors[System.Math.Min(dashCount, DashColors.Count - 1)];
            }
        }

        public Color GetColor(Mod.CelesteNet.Client.Entities.Ghost ghost)
        {
            // A ghost without hair segments is drawn with black.
            return ghost.Hair != null && ghost.Sprite.HairCount > 0 ? ghost.Hair.GetHairColor(0) : new Color(0, 0, 0);
        }
    }
}

/*
 * Sends the player's Avali skin configuration to other CelesteNet clients as a
 * DataPlayerAvaliSkin. The constructor stores itself in the static Instance so that settings
 * changes can trigger a resend, and a DataReady message sends the skin once the connection is
 * ready.
 */
using Microsoft.Xna.Framework;
using Celeste.Mod.CelesteNet;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Components;
using Celeste.Mod.CelesteNet.DataTypes;
using Monocle;

namespace Celeste.Mod.AvaliSkin {
    public class CelesteNetAvaliComponent : CelesteNetGameComponent {

        public static CelesteNetAvaliComponent Instance;

        private CelesteNetClientContext Ctx;

        public CelesteNetAvaliComponent(CelesteNetClientContext context, Game game)
            : base(context, game) {
            Instance = this;
            Ctx = context;
        }

        private static AvaliSkinSettings ModuleSettings => AvaliSkinModule.Settings;

        /// <summary>
        /// Sends the skin as soon as the connection reports it is ready.
        /// </summary>
        public void Handle(CelesteNetConnection con, DataReady ready)
        {
            SendAvaliSkin();
        }

        public void SendAvaliSkin() {
            // Calls made before the client or its player info exist, including those triggered by
            // settings changes, are ignored.
            if (Ctx.Client == null || Ctx.Client.PlayerInfo == null) {
                return;
            }

            // dont send if config doesnt say send
            if (ModuleSettings.CelesteNetSync != AvaliSkinSettings.SendReceive.Send && ModuleSettings.CelesteNetSync != AvaliSkinSettings.SendReceive.SendReceive) {
                return;
            }

            Logger.Log(LogLevel.Info, "AvaliSkin", "Sending updated DataPlayerAvaliSkin!");

            // convert AvaliSkinModule.PlayerConfig into the object to actually send
            Ctx.Client.Send(new DataPlayerAvaliSkin(Ctx.Client.PlayerInfo, AvaliSkinModule.PlayerConfig));
        }
    }

}

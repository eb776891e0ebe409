/*
 * Delivers a player's web shop purchases. It fetches the unclaimed orders for the player's steam
 * ID and posts a claim for them. It then pays each line either as money through
 * Util.MoneyRewardPlayer or as items through Util.AddToInventories, and messages the player. Both
 * HTTP calls block the calling thread until they finish.
 */
using System;
using System.Globalization;
using System.Net.Http;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Torch.Session;
using Torch.Views;
using NLog;
using Sandbox.Common.ObjectBuilders.Definitions;
using Sandbox.Definitions;
using Sandbox.Game.Multiplayer;
using VRage.Game;
using VRage.ObjectBuilders;

namespace Garsadex
{
	public class SEWA
	{
		/// <summary>
		/// Delivers the player's unclaimed web shop orders, one line an item: TypeId SubtypeId Amount
		/// </summary>
		public void CheckOrdersFromShop(Util.MsgInfo MsgInfo)
		{
			if (!RewardsPlugin.Instance.Config.EShopEnabled) return;
			ulong steamid = MsgInfo.SteamId;

			var player = Sync.Players.TryGetPlayerBySteamId(steamid);
			// Items go into the character's inventories, so a player without a body gets nothing
			// and the orders stay unclaimed.
			if (player?.Character == null)
			{
				RewardsPlugin.SomeLog("Web shop Player has no body. Maybe he are dead." + steamid.ToString(), 4);
				return;
			}

			var response = Util.client.GetStringAsync(RewardsPlugin.Instance.Config.EShopUrl + "?object=orders&element=unclaimed&key=" + RewardsPlugin.Instance.Config.EShopKey + "&steamid=" + steamid.ToString());
			response.Wait();
			var orders = response.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			// An empty reply sends SpellDictionary entry 9 and posts no claim.
			if (orders.Length == 0)
			{
				Util.SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[9].Value, steamid);
				return;
			}

			Util.client.GetStringAsync(RewardsPlugin.Instance.Config.EShopUrl + "?action=post&object=orders&element=claim&key=" + RewardsPlugin.Instance.Config.EShopKey + "&steamid=" + steamid.ToString()).Wait();
			foreach (var order in orders)
			{
				var item = order.Split(' ');
				// Invariant culture makes "1.5" parse the same on any server locale.
				decimal amount = decimal.Parse(item[2], CultureInfo.InvariantCulture);
				if (item[0] == "KeenVirtualCash")
				{
					Util.MoneyRewardPlayer(player.Identity.IdentityId, amount, steamid);
					continue;
				}

				MyDefinitionBase definition = null;
				// Shop type names lack the builder prefix: "Ore Iron 10" resolves to
				// MyObjectBuilder_Ore with subtype Iron.
				if (MyObjectBuilderType.TryParse("MyObjectBuilder_" + item[0], out var definitionType))
					MyDefinitionManager.Static.TryGetDefinition(new MyDefinitionId(definitionType, item[1]), out definition);
				if (definition == null)
				{
					RewardsPlugin.SomeLog("Cant find web shop item definition: " + order, 1);
					continue;
				}
				Util.AddToInventories(player, amount, definition.Id, RewardsPlugin.Instance.Config.ForceInvPush);
			}

			Util.SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[8].Value, steamid);
		}
	}
}

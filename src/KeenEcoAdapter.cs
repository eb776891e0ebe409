/*
 * Wraps the game's banking system for the plugin. Each method first looks the wallet up by
 * identity ID. A missing wallet is logged through RewardsPlugin.SomeLog and gives 0 or false
 * rather than an exception.
 */
using System.Net.Http;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Torch.Session;
using Torch.Views;

using NLog;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using Garsadex;

namespace Garsadex
{
	public static class KeenEcoAdapter
	{


		public static long GetBalance(long walletID)
		{
			if (Sandbox.Game.GameSystems.BankingAndCurrency.MyBankingSystem.Static.TryGetAccountInfo(walletID, out MyAccountInfo acc))
			{
				return acc.Balance;
			}
			else
			{
				RewardsPlugin.SomeLog("(GetBalance) - wallet not found for walletID: " + walletID);
				// A missing wallet reads as 0, so callers cannot tell it apart from an empty one.
				return 0;
			}
		}



		public static bool CanPay(long walletID, long amount)
		{
			if (Sandbox.Game.GameSystems.BankingAndCurrency.MyBankingSystem.Static.TryGetAccountInfo(walletID, out MyAccountInfo acc))
			{
				// For an existing wallet, any amount of 0 or less passes.
				if (acc.Balance >= amount)
					return true;
				else
					return false;
			}
			else
			{
				RewardsPlugin.SomeLog("(CanPay) - wallet not found for walletID: " + walletID);
				return false;
			}
		}


		public static bool ChangeWalletBalance(long walletID, long amount)
		{
			if (Sandbox.Game.GameSystems.BankingAndCurrency.MyBankingSystem.Static.TryGetAccountInfo(walletID, out MyAccountInfo acc))
			{
				if (amount > 0)
				{
					if (Sandbox.Game.GameSystems.BankingAndCurrency.MyBankingSystem.ChangeBalance(walletID, amount))
					{
						return true;
					}
				}
				else
				{
					// Here amount is 0 or negative. For example, balance -10 with amount -5 takes
					// this branch and adds 10, leaving 0.
					if (acc.Balance < amount)
					{//если на аккаунте меньше нуля, обнуляет
						return Sandbox.Game.GameSystems.BankingAndCurrency.MyBankingSystem.ChangeBalance(walletID, -acc.Balance);
					}
					else //иначе снимает красиво
					if (Sandbox.Game.GameSystems.BankingAndCurrency.MyBankingSystem.ChangeBalance(walletID, amount))
					{
						return true;
					}
				}
			}
			{
				// Also reached when the wallet exists but ChangeBalance returns false.
				RewardsPlugin.SomeLog("(ChangeWalletBalance) - wallet not found for walletID :" + walletID);
				return false;
			}
		}
	}
}

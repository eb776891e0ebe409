/*
 * Holds the plugin's settings as a Torch view model: scalar options plus three XML-serialised
 * reward rule lists for play time, votes and NPC block destruction. Nested rule types turn their
 * type and subtype strings into game definition IDs and build dropdown option lists from the
 * loaded definitions. BuildNpcBlockDefinitions turns the NPC rules into the NpcBlockDefinitions
 * lookup, which is not saved and holds whatever the last call built. EconControlPanel picks a
 * player from "name | id | balance" strings, keeps the steam and identity IDs in step, and shows
 * the balance through KeenEcoAdapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml;
using System.Xml.Serialization;
using Torch;
using Torch.API;
using Torch.Collections;
using VRage;
using System.Reflection;

namespace Garsadex
{
	[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
	public class PelviNorConfig : ViewModel
	{

		public void MySaveHack()
		{
			OnPropertyChanged(nameof(MySaveHack));
			RefreshModel();
		}


		/// <summary>
		/// Not written to XML, so the 5-second value comes back on every load.
		/// </summary>
		[XmlIgnore]
		public int CommandSpamCooldownSeconds = 5;

		/// <summary>
		/// Runtime lookup from NPC entity ID to the cube block definitions its rules cover. It is
		/// excluded from XML and filled only by BuildNpcBlockDefinitions.
		/// </summary>
		[XmlIgnore]
		public Dictionary<long, HashSet<VRage.Game.MyDefinitionId>> NpcBlockDefinitions = new Dictionary<long, HashSet<VRage.Game.MyDefinitionId>>();

		private bool _enable = false;
		public bool Enabled { get => _enable; set => SetValue(ref _enable, value); }

		private int _logLevel;
		public int LogLevel { get => _logLevel; set => SetValue(ref _logLevel, value); }

		private bool _logcolorful;
		public bool LogColorful { get => _logcolorful; set => SetValue(ref _logcolorful, value); }



		private string _apikey;
		public string ApiKey { get => _apikey; set => SetValue(ref _apikey, value); }

		private string _voteApiUrl = "https://space-engineers.com/api/";
		public string VoteApiUrl { get => _voteApiUrl; set => SetValue(ref _voteApiUrl, value); }


		private bool _rewardForPlayTimeEnabled = false;
		public bool RewardForPlayTimeEnabled { get => _rewardForPlayTimeEnabled; set => SetValue(ref _rewardForPlayTimeEnabled, value); }


		private bool _rewardForVoteEnabled = false;
		public bool RewardForVotesEnabled { get => _rewardForVoteEnabled; set => SetValue(ref _rewardForVoteEnabled, value); }


		private int _playtime_pointtimer = 60;
		public int Playtime_PointTimer { get => _playtime_pointtimer; set => SetValue(ref _playtime_pointtimer, value); }


		private bool _forceInvPush = false;
		/// <summary>
		/// Включено ли принудительное заполнение инвентаря
		/// </summary>
		public bool ForceInvPush { get => _forceInvPush; set => SetValue(ref _forceInvPush, value); }


		private bool _rewardfordestroyblocks = false;
		public bool RewardforDestroyBlocks { get => _rewardfordestroyblocks; set => SetValue(ref _rewardfordestroyblocks, value); }




		private bool _EShopEnabled = false;

		public bool EShopEnabled { get => _EShopEnabled; set => SetValue(ref _EShopEnabled, value); }

		private string _EShopKey;

		public string EShopKey { get => _EShopKey; set => SetValue(ref _EShopKey, value); }

		private string _EShopUrl;

		public string EShopUrl { get => _EShopUrl; set => SetValue(ref _EShopUrl, value); }



		/// <summary>
		/// Message texts are read by list position, for example entries 8 and 9 in SEWA, so the
		/// saved list's order and length matter.
		/// </summary>
		private List<Translate> _SpellDictionary;

		public List<Translate> SpellDictionary { get => _SpellDictionary; set => SetValue(ref _SpellDictionary, value); }


		public void BuildNpcBlockDefinitions()
		{
			// Clearing first makes a rebuild replace the previous lookup instead of merging with
			// it.
			NpcBlockDefinitions.Clear();
			foreach (var npcRule in RewardRules_DestroyNPC)
			{
				var definitions = new HashSet<VRage.Game.MyDefinitionId>();
				foreach (var blockRule in npcRule.DropRules)
				{
					var typeId = blockRule.TargetCubeBlockTypeId;
					// A drop rule whose type string parses neither as given nor with the
					// MyObjectBuilder_ prefix adds nothing.
					if (typeId.HasValue)
					{
						// This takes every cube block subtype of the type from the loaded
						// definitions, not the rule's single TargetCubeBlockSubtypeId. A Reactor
						// rule, for example, covers all reactor subtypes, and with no definitions
						// loaded it adds none.
						var subtypes = blockRule.TargetCubeBlockSubtypeIdOptions;
						foreach (var subtype in subtypes)
						{
							definitions.Add(new VRage.Game.MyDefinitionId(typeId.Value, subtype));
						}
					}
				}
				// Enabled flags are not checked here. When two rules share an NPC entity ID, only
				// the first rule's set is kept.
				if (!NpcBlockDefinitions.ContainsKey(npcRule.NPC_EntityID))
					NpcBlockDefinitions.Add(npcRule.NPC_EntityID, definitions);
			}
		}


		//	时长奖励的奖励规则组，具体见RewardRule类型
		[XmlArrayItem("RewardRule")]
		[XmlArray("PlayTimeRules")]
		public MtObservableList<RewardRule> RewardRules_PlayTime { get; } = new MtObservableList<RewardRule>();


		//	投票奖励的奖励规则组，具体见RewardRule类型
		[XmlArrayItem("RewardRule")]
		[XmlArray("VoteRules")]
		public MtObservableList<RewardRule> RewardRules_Votes { get; } = new MtObservableList<RewardRule>();


		//获取指定NPC击杀奖励
		[XmlArrayItem("NPCRule")]
		[XmlArray("NPCRules")]
		public MtObservableList<DestroyNPC_Rule> RewardRules_DestroyNPC { get; } = new MtObservableList<DestroyNPC_Rule>();


		/// <summary>
		/// Backs the economy panel. Choosing a player by steam ID or identity ID string fills
		/// TargetIdentityId, Nick and Balance, and both choice lists are rebuilt from the game's
		/// identities on each read.
		/// </summary>
		[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
		public class EconControlPanel : ViewModel
		{
			private int _selectedEconTabIndex;
			public int SelectedEconTabIndex { get => _selectedEconTabIndex; set => SetValue(ref _selectedEconTabIndex, value); }


			public void SwitchTab()
			{

			}



			private string nick;
			public string Nick { get => nick; set => SetValue(ref nick, value); }


			private string balance;
			public string Balance { get => balance; set => SetValue(ref balance, value); }


			private ulong _steamid;
			public ulong TargetSteamid { get => _steamid; set => SetValue(ref _steamid, value); }


			/// <summary>
			/// Backing field of TargetIdentityId. The string setters write it directly and
			/// RefreshBalance reads it, so all of them act on the same player.
			/// </summary>
			private long _identityID;

			/// <summary>
			/// 刷新选定玩家的余额
			/// </summary>
			public void RefreshBalance()
			{
				// An identity without a wallet shows as 0, because GetBalance reports missing
				// wallets that way.
				Balance = KeenEcoAdapter.GetBalance(_identityID).ToString();
				OnPropertyChanged(nameof(Balance));
			}
			/// <summary>
			/// 刷新用户名
			/// </summary>
			private void RefreshNick(long identityID = 0)
			{
				// If no identity matches, Nick becomes null through the null-conditional access.
				Nick = Sandbox.Game.Multiplayer.Sync.Players.TryGetIdentity(identityID)?.DisplayName;
				OnPropertyChanged(nameof(Nick));
			}


			public string TargetSteamidString { get => _steamid.ToString(); set {
					try
					{
						// Takes the middle field of a list entry after removing spaces: "Ann | 42
						// | 100" becomes "Ann|42|100" and yields 42. Text without a numeric second
						// field throws and is caught.
						_steamid = ulong.Parse(value.Trim().Replace(" ", "").Split('|')[1]);
					}
					catch { return; }
					finally
					{
						// The finally block runs even after the catch returns. A failed parse
						// therefore still re-resolves the identity from the previous steam ID and
						// refreshes the panel.
						this._identityID = TargetIdentityId = 0;
						this._identityID = TargetIdentityId = Sandbox.Game.Multiplayer.Sync.Players.TryGetIdentityId(_steamid);
						RefreshBalance();
						RefreshNick(TargetIdentityId);
						// Every dependent property is re-announced so bound lists rebuild, notably
						// TargetIdentityIds, which is filtered by the new steam ID.
						OnPropertyChanged(nameof(TargetIdentityIds));
						OnPropertyChanged(nameof(TargetIdentityId));
						OnPropertyChanged(nameof(TargetIdentityIdString));
						OnPropertyChanged(nameof(TargetSteamIDs));
						OnPropertyChanged(nameof(TargetSteamidString));
					}
				}
			}
			[XmlIgnore]
			public ICollection<string> TargetSteamIDs { get => ConstructSteamIds(); }
			/// <summary>
			/// Lists only identities with a nonzero steam ID, as "name | steamid | balance" entries
			/// that the TargetSteamidString setter parses back. Sorting the whole strings orders
			/// them by display name first.
			/// </summary>
			private List<string> ConstructSteamIds()
			{
				var IDs = Sandbox.Game.Multiplayer.Sync.Players.GetAllIdentities();
				var list = new List<string>();
				foreach (var id in IDs)
				{
					var steamid = Sandbox.Game.Multiplayer.Sync.Players.TryGetSteamId(id.IdentityId);
					if (steamid != 0)
					{
						list.Add(id.DisplayName + " | " + steamid + " | " + KeenEcoAdapter.GetBalance(id.IdentityId));
					}
				}
				list.Sort();
				return list;
			}




			public long TargetIdentityId { get => _identityID; set => SetValue(ref _identityID, value); }



			public string TargetIdentityIdString { get => _identityID.ToString(); set {
					try
					{
						// Same parsing as the steam ID setter, but the middle field is the
						// identity ID and the steam ID is left unchanged.
						_identityID = long.Parse(value.Trim().Replace(" ", "").Split('|')[1]);
					}
					catch { return; }
					finally
					{
						// Also runs after a failed parse, refreshing the previously chosen
						// identity.
						RefreshBalance();
						RefreshNick(_identityID);
						OnPropertyChanged(nameof(TargetIdentityIdString));
						OnPropertyChanged(nameof(TargetIdentityIds));
					}
				}
			}
			[XmlIgnore]
			public ICollection<string> TargetIdentityIds { get => ConstructIdentityIds(); }
			private List<string> ConstructIdentityIds()
			{
				var IDs = Sandbox.Game.Multiplayer.Sync.Players.GetAllIdentities();
				var list = new List<string>();
				foreach (var id in IDs)
				{
					var steamid = Sandbox.Game.Multiplayer.Sync.Players.TryGetSteamId(id.IdentityId);
					if (steamid != 0)
					{
						// With no steam ID chosen, every identity that has a steam ID is listed;
						// otherwise only identities mapped to that steam ID.
						if (_steamid == 0)
						{
							list.Add(id.DisplayName + " | " + id.IdentityId + " | " + KeenEcoAdapter.GetBalance(id.IdentityId));

						}
						else if (steamid == this._steamid)
						{
							list.Add(id.DisplayName + " | " + id.IdentityId + " | " + KeenEcoAdapter.GetBalance(id.IdentityId));
						}

					}
				}
				list.Sort();
				return list;
			}
		}

		/// <summary>
		/// Maps one message key to its text, stored as the Original and Translated XML attributes.
		/// </summary>
		[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
		[XmlType("Translate")]
		public class Translate
		{
			[XmlAttribute("Original")]
			public string Key { get; set; }
			[XmlAttribute("Translated")]
			public string Value { get; set; }
		}

		/// <summary>
		/// One NPC destruction rule: an NPC entity ID, a wallet ID, an enabled flag and a list of
		/// block drop rules, each with its own rewards.
		/// </summary>
		[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
		[XmlType("DestroyNPC_Rule")]
		public class DestroyNPC_Rule : ViewModel
		{
			private string m_ruleName;
			private long m_entityID;
			private long m_walletID;
			private bool m_enabled;



			/// <summary>
			/// XmlSerializer leaves the attribute out when the value equals the DefaultValue, here
			/// 0.
			/// </summary>
			[XmlAttribute("NPC_EntityID")]
			[System.ComponentModel.DefaultValue(0)]
			public long NPC_EntityID { get => m_entityID; set => SetValue(ref m_entityID, value); }

			[XmlAttribute("WalletID")]
			[System.ComponentModel.DefaultValue(0)]
			public long WalletID { get => m_walletID; set => SetValue(ref m_walletID, value); }

			[XmlAttribute("RuleName")]
			[System.ComponentModel.DefaultValue("Unnamed Rule")]
			public string RuleName { get => m_ruleName; set => SetValue(ref m_ruleName, value); }

			[XmlAttribute("Enabled")]
			public bool Enabled { get => m_enabled; set => SetValue(ref m_enabled, value); }

			private MtObservableList<DestroyBlocksRule> m_rules = new MtObservableList<DestroyBlocksRule>();

			[XmlArrayItem("BlockDrop")]
			[XmlArray("BlocksDrop")]
			public MtObservableList<DestroyBlocksRule> DropRules { get => m_rules; set => SetValue(ref m_rules, value); }
		}
		/// <summary>
		/// Describes one target block type and subtype with a maximum distance, an enabled flag and
		/// the rewards it grants.
		/// </summary>
		[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
		[XmlType("DestroyBlocksRule")]
		public class DestroyBlocksRule : ViewModel
		{

			private string _typeId = "nope";
			private string _subtypeId = "nope";
			private MtObservableList<RewardRule> _rewardRules = new MtObservableList<RewardRule>();
			private int _distance;
			private bool _enabled;






			[XmlArrayItem("RewardRule")]
			[XmlArray("Rewards")]
			public MtObservableList<RewardRule> RewardRules { get => _rewardRules; set { _rewardRules = value; OnPropertyChanged(nameof(RewardRules)); } }
			/// <summary>
			/// Tries the stored text as a full type name, then with MyObjectBuilder_ prepended. For
			/// example, "Reactor" fails the first parse and resolves as MyObjectBuilder_Reactor.
			/// The result is null when neither parses.
			/// </summary>
			[XmlIgnore]
			public VRage.ObjectBuilders.MyObjectBuilderType? TargetCubeBlockTypeId
			{
				get
				{
					VRage.ObjectBuilders.MyObjectBuilderType tid;
					if (VRage.ObjectBuilders.MyObjectBuilderType.TryParse(this._typeId, out tid))
					{
						return tid;
					}
					if (VRage.ObjectBuilders.MyObjectBuilderType.TryParse("MyObjectBuilder_" + this._typeId, out tid))
					{
						return tid;
					}
					return null;
				}
			}
			[XmlAttribute("TargetSubtype")]
			[System.ComponentModel.DefaultValue("nope")]
			public string TargetCubeBlockSubtypeId { get => _subtypeId; set { _subtypeId = value; OnPropertyChanged(nameof(TargetCubeBlockSubtypeId)); } }

			/// <summary>
			/// The getter strips the MyObjectBuilder_ prefix, so both spellings show alike. The
			/// setter trims its input and re-announces the subtype options, which depend on the
			/// type.
			/// </summary>
			[XmlAttribute("TargetType")]
			[System.ComponentModel.DefaultValue("nope")]
			public string TargetCubeBlockTypeIdString { get => this._typeId?.Replace("MyObjectBuilder_", "") ?? "null"; set { _typeId = value.Trim(); OnPropertyChanged(nameof(TargetCubeBlockTypeIdString)); OnPropertyChanged(nameof(TargetCubeBlockSubtypeIdOptions)); } }


			/// <summary>
			/// Distinct type IDs of all cube block definitions, with the prefix stripped. It is an
			/// empty list while the definition manager is unavailable.
			/// </summary>
			[XmlIgnore]
			public ICollection<string> TargetCubeBlockTypeIdOptions { get => Sandbox.Definitions.MyDefinitionManager.Static?.GetAllDefinitions().OfType<Sandbox.Definitions.MyCubeBlockDefinition>().Select(x => x.Id.TypeId).Distinct().Select(x => x.ToString().Replace("MyObjectBuilder_", ""))?.ToList() ?? (new List<string>()); }
			/// <summary>
			/// Cube block subtypes of the chosen type, with null subtype names given as empty
			/// strings. It is empty when the type does not parse or definitions are unavailable.
			/// </summary>
			[XmlIgnore]
			public ICollection<string> TargetCubeBlockSubtypeIdOptions { get => Sandbox.Definitions.MyDefinitionManager.Static?.GetAllDefinitions().OfType<Sandbox.Definitions.MyCubeBlockDefinition>().Where(x => TargetCubeBlockTypeId.HasValue && x.Id.TypeId == TargetCubeBlockTypeId.Value).Select(x => x.Id.SubtypeName ?? "")?.ToList() ?? (new List<string>()); }



			[XmlAttribute("MaxDistance")]
			public int MaxDistance { get => _distance; set => SetValue(ref _distance, value); }
			[XmlAttribute("RuleEnabled")]
			public bool RuleEnabled { get => _enabled; set { _enabled = value; OnPropertyChanged(nameof(RuleEnabled)); } }
		}


		/// <summary>
		/// One reward item: an item type and subtype, an amount and a chance, edited through option
		/// lists of spawnable items.
		/// </summary>
		[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
		[XmlType("RewardRule")]
		public class RewardRule : ViewModel
		{


			private string _typeId;

			[XmlAttribute("TargetType")]
			public string TargetTypeIdString { get => _typeId; set { _typeId = value.Trim(); OnPropertyChanged(nameof(TargetTypeIdString)); OnPropertyChanged(nameof(TargetSubtypeIdOptions)); } }

			[XmlIgnore]
			public ICollection<string> TargetTypeIdOptions => ConstructTypeIdOptions();

			/// <summary>
			/// Collects distinct type IDs of public physical items that can be spawned from the
			/// screen. It then adds the KeenVirtualCash entry and reverses the list, which puts
			/// that entry first.
			/// </summary>
			private ICollection<string> ConstructTypeIdOptions()
			{
				var l = new List<Sandbox.Definitions.MyPhysicalItemDefinition>();

				foreach (var dif in Sandbox.Definitions.MyDefinitionManager.Static.GetAllDefinitions())
				{
					if (dif.Public && dif is Sandbox.Definitions.MyPhysicalItemDefinition el && el.CanSpawnFromScreen)
					{
						l.Add(el);
					}
				}
				var list = l.Select(x => x.Id.TypeId).Distinct().Select(x => x.ToString().Replace("MyObjectBuilder_", ""))?.ToList() ?? (new List<string>());
				list.Add("KeenVirtualCash");
				list.Reverse();

				return list;

			}



			/// <summary>
			/// Same two-step parse as the block rule: the text as given, then with MyObjectBuilder_
			/// prepended, else null.
			/// </summary>
			[XmlIgnore]
			public VRage.ObjectBuilders.MyObjectBuilderType? TargetTypeId
			{
				get
				{
					VRage.ObjectBuilders.MyObjectBuilderType tid;
					if (VRage.ObjectBuilders.MyObjectBuilderType.TryParse(this._typeId, out tid))
					{
						return tid;
					}
					if (VRage.ObjectBuilders.MyObjectBuilderType.TryParse("MyObjectBuilder_" + this._typeId, out tid))
					{
						return tid;
					}
					return null;
				}
			}



			private string _subtypeId;
			[XmlAttribute("TargetSubtype")]
			public string TargetSubtypeId { get => _subtypeId; set { _subtypeId = value; OnPropertyChanged(nameof(TargetSubtypeId)); } }


			private float _amount;
			[XmlAttribute("Amount")]
			public float Amount { get => _amount; set { SetValue(ref _amount, value); OnPropertyChanged(nameof(Amount)); } }



			private float _chance;
			/// <summary>
			/// Only values above 0 and at most 1 are stored, for example 0.25. Values such as 0 or
			/// 1.5 leave the old value, and the change notification makes bound controls show it
			/// again.
			/// </summary>
			[XmlAttribute("Chance")]
			public float Chance { get => _chance; set { if (value <= 1 & value > 0) { SetValue(ref _chance, value); OnPropertyChanged(nameof(Chance)); return; } if (Chance != _chance) Chance = _chance; OnPropertyChanged(nameof(Chance)); } }

			[XmlIgnore]
			public ICollection<string> TargetSubtypeIdOptions { get => TargetOptions(); }

			/// <summary>
			/// Lists subtypes of public, screen-spawnable items of the chosen type, then adds
			/// KeenVirtualCash, drops empty names and sorts. With an unparsable type, only
			/// KeenVirtualCash remains.
			/// </summary>
			private ICollection<string> ConstructSubtypeIdOptions()
			{
				var l = new List<Sandbox.Definitions.MyPhysicalItemDefinition>();

				foreach (var dif in Sandbox.Definitions.MyDefinitionManager.Static.GetAllDefinitions())
				{
					if (dif.Public && dif is Sandbox.Definitions.MyPhysicalItemDefinition el && el.CanSpawnFromScreen)
					{
						l.Add(el);
					}
				}
				var list = l.Where(x => TargetTypeId.HasValue && x.Id.TypeId == TargetTypeId.Value).Select(x => x.Id.SubtypeName ?? "")?.ToList() ?? (new List<string>());
				list.Add("KeenVirtualCash");
				list.RemoveAll(x => x == "");
				list.Sort();

				return list;

			}

			private ICollection<string> TargetOptions()
			{
				return this.ConstructSubtypeIdOptions();
			}
		}
	}
}

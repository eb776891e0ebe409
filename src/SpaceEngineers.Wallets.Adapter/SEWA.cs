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

namespace Garsadex
{
	public class SEWA
	{

	}
}

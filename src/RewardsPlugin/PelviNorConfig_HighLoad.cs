/*
 * Holds three runtime caches keyed by ulong (time info, timestamps and positions) as a Torch
 * ViewModel. Every field and property carries XmlIgnore, so none of them is written when the
 * object is serialized to XML. Init assigns each dictionary a fresh, empty instance.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using static Garsadex.Util;
using Sandbox.Common.ObjectBuilders;
using Sandbox.Engine.Platform;
using Torch;
using VRage.Serialization;
using VRageMath;

namespace Garsadex
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PelviNorConfig_HighLoad : ViewModel
    {
        public PelviNorConfig_HighLoad()
        {
        }

        [XmlIgnore] private Dictionary<ulong, TimeInfo> _timeCache;

        [XmlIgnore]
        public Dictionary<ulong, TimeInfo> TimeCache
        {
            get => _timeCache;
            // Only replacing the whole dictionary goes through ViewModel.SetValue; adding to or
            // changing its contents does not pass through this setter.
            set => SetValue(ref _timeCache, value);
        }

        [XmlIgnore] private Dictionary<ulong, double> _timeStamps = null;

        [XmlIgnore]
        public Dictionary<ulong, double> TimeStamps
        {
            get => _timeStamps;
            set => SetValue(ref _timeStamps, value);
        }

        [XmlIgnore] private Dictionary<ulong, Vector3D> _posCache = null;

        [XmlIgnore]
        public Dictionary<ulong, Vector3D> PosCache
        {
            get => _posCache;
            set => SetValue(ref _posCache, value);
        }
    }
}

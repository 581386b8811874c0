// Stand-in for the engine's asset pack distribution: which module or asset pack each data file goes to.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Android.Types;

namespace Unity.Android.Gradle
{
    public class AssetPacksDistribution
    {
        public enum AssetType
        {
            Default,
            Base,
            InstallTime,
            FastFollow,
            OnDemand
        }

        public class AssetInformation
        {
            public string SourceFile;
            public AssetType AssetType;
        }

        public class AssetPacksOutputInformation
        {
            public AssetInformation[] Assets;
            public AndroidAssetPackDeliveryType CoreAssetDeliveryType;
            public AndroidAssetPackDeliveryType StreamingAssetDeliveryType;

            public bool IsCoreAssetPackAvailable() => Assets.Any(a => a.AssetType == AssetType.FastFollow);
            public bool IsStreamingAssetPackAvailable() => Assets.Any(a => a.AssetType == AssetType.OnDemand);
        }

        readonly List<(string SourceFile, AssetType Type)> m_Assets = new List<(string, AssetType)>();

        public void RegisterAsset(string sourceFile, AssetType type)
        {
            m_Assets.Add((sourceFile, type));
        }

        /// <summary>
        /// The first scene stays in the base module, other game data goes to the core data pack and
        /// StreamingAssets to the streaming assets pack; each pack is delivered as its assets were
        /// registered.
        /// </summary>
        public AssetPacksOutputInformation GetOutputInformation()
        {
            AssetType Placement(AssetType registered) => registered == AssetType.OnDemand ? AssetType.FastFollow
                : registered == AssetType.InstallTime ? AssetType.OnDemand
                : AssetType.Default;
            AndroidAssetPackDeliveryType Delivery(AssetType placement, AndroidAssetPackDeliveryType none) =>
                m_Assets.Where(a => Placement(a.Type) == placement).Select(a => Enum.Parse<AndroidAssetPackDeliveryType>(a.Type.ToString())).DefaultIfEmpty(none).First();

            return new AssetPacksOutputInformation
            {
                Assets = m_Assets.Select(a => new AssetInformation { SourceFile = a.SourceFile, AssetType = Placement(a.Type) }).ToArray(),
                CoreAssetDeliveryType = Delivery(AssetType.FastFollow, AndroidAssetPackDeliveryType.OnDemand),
                StreamingAssetDeliveryType = Delivery(AssetType.OnDemand, AndroidAssetPackDeliveryType.InstallTime)
            };
        }
    }
}

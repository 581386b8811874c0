/*
 * Customizes IL2CPP's Android build logic so that baselib libraries are looked up in a per-ABI
 * subfolder.
 */
using Bee.Core;
using Bee.NativeProgramSupport;
using Unity.IL2CPP.Api;
using NiceIO;
using Bee.Toolchain.Android;
using Unity.Android.Types;
using Bee.Tools;
using Unity.IL2CPP;
using Unity.IL2CPP.Bee;
using Unity.IL2CPP.Bee.BuildLogic.Android;

namespace AndroidPlayerBuildProgram
{
    class CustomAndroidBuildLogic : AndroidBuildLogic
    {
        public CustomAndroidBuildLogic(EnvironmentData data) : base(data)
        {
        }
        
        protected override PrecompiledLibrary[] GetBaseLibLibrariesForBaselibDirPath(
            NPath baseLibDir,
            NativeProgramConfiguration configuration)
        {
            var toolChain = configuration.ToolChain;
            var deviceType = AndroidUtils.GetAndroidTargetDeviceType(toolChain);
            var baseLibABI = deviceType.ABI;

            // The ABI comes from the device type matched to the toolchain, which throws for
            // unsupported architectures. The base lookup then runs unchanged on baseLibDir/<ABI>.
            return base.GetBaseLibLibrariesForBaselibDirPath(baseLibDir + "/" + baseLibABI, configuration);
        }
    }
}

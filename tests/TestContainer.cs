using System;
using System.ComponentModel.Composition.Hosting;
using Common;
using Common.Interfaces;
using WindowsCommon;

namespace Tests
{
    /// <summary>
    /// The program's container for the tests: MefDI over a TypeCatalog of the program's own
    /// non-WPF parts (an AssemblyCatalog over a WPF assembly does not load under Mono).
    /// DILocator is set once per process, so every test shares this one.
    /// </summary>
    public static class TestContainer
    {
        public static readonly IDI DI = MefDI.Initialize(new CompositionContainer(new TypeCatalog(
            typeof(BasicLog),
            typeof(CurrentApplicationDispatcherAsyncStub),
            typeof(IxravoCloudSession),
            typeof(refselector<>),
            Type.GetType("WindowsCommon.EventBlockingSignaller, WindowsCommon", true),
            Type.GetType("WindowsCommon.AppConfigSettingsReaderAndWriter, WindowsCommon", true),
            typeof(Devices.Communication.Protocol.GuiPacketParser),
            typeof(Devices.Communication.Selsania.Protocol.BootLoaderPacketParser),
            Type.GetType("Devices.Communication.Selsania.Protocol.Parser.SerialPacketParser, Devices.Communication.Selsania", true),
            Type.GetType("Devices.Communication.Selsania.Protocol.SelsaniaMessageCollector, Devices.Communication.Selsania", true),
            Type.GetType("Devices.Communication.Selsania.Protocol.SelsaniaCommandStreamWriter, Devices.Communication.Selsania", true),
            typeof(Devices.Communication.Selsania.Protocol.ToolkitLogging),
            typeof(Devices.Communication.PC.Devices.USB.USBDeviceManager),
            typeof(Common.ContainerTests.Circle),
            typeof(Common.ContainerTests.Square)), isThreadSafe: true));
    }
}

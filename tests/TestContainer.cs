using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Common;
using Common.Interfaces;
using WindowsCommon;

// The tests share one container, one device driver session and the program's saved settings:
// they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The program's container for the tests: MefDI over a TypeCatalog of the program's own
    /// non-WPF parts (an AssemblyCatalog over a WPF assembly does not load under Mono).
    /// DILocator is set once per process, so every test shares this one.
    /// </summary>
    public static class TestContainer
    {
        public static readonly IDI DI = MefDI.Initialize(WithItself(new CompositionContainer(new TypeCatalog(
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
            typeof(ServiceCrypto.ServiceCryptFactory),
            typeof(Devices.Communication.PC.Devices.USB.USBDeviceManager),
            typeof(Common.ContainerTests.Circle),
            typeof(Common.ContainerTests.Square),
            typeof(global::Infrastructure.SettingsManager.SettingsManager),
            typeof(global::Infrastructure.FileManager.NotifyingStream),
            typeof(Microsoft.Practices.Prism.MefExtensions.MefEventAggregator),
            typeof(Microsoft.Practices.Prism.MefExtensions.MefServiceLocatorAdapter),
            typeof(WindowsCommon.ApplicationProcess),
            typeof(DevicesModule.DeviceWrapper)), isThreadSafe: true)));

        /// <summary>The container exports itself, for the service locator over it.</summary>
        private static CompositionContainer WithItself(CompositionContainer container)
        {
            container.ComposeExportedValue(container);
            return container;
        }
    }
}

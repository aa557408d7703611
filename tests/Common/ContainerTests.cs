/*
 * Checks the lifetimes the test container gives. One returns a shared instance, New returns a
 * fresh one, and Many returns every export of a contract. A refselector picks one export by class
 * name.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Common;
using Common.Interfaces;
using Xunit;

namespace Tests.Common
{
    public class ContainerTests
    {
        public interface IShape { }
        [IOCBinder(typeof(IShape))] public class Circle : IShape { }
        /// <summary>
        /// Two exports of one contract, so Many finds both and One must throw.
        /// </summary>
        [IOCBinder(typeof(IShape))] public class Square : IShape { }

        [Fact]
        public void OneIsSharedNewIsFreshManyIsEveryExport()
        {
            var di = TestContainer.DI;
            // DILocator.Instance is the same container, so code that resolves through it sees the
            // test setup.
            Assert.Same(di, DILocator.Instance);
            Assert.Same(di.One<IAsyncStub>(), di.One<IAsyncStub>());
            Assert.NotSame(di.New<IBlockingSignaller>(), di.New<IBlockingSignaller>());
            Assert.Equal(new[] { "Circle", "Square" }, di.Many<IShape>().Select(s => s.GetType().Name).OrderBy(n => n));
            // One object serves both the settings reader and the settings writer contracts.
            Assert.Same(di.One<IApplicationSettingsReader>(), di.One<IApplicationSettingsWriter>());
        }

        [Fact]
        public void OneThrowsWhenAContractHasNoneOrSeveralExports()
        {
            Assert.ThrowsAny<Exception>(() => TestContainer.DI.One<IFormattable>());
            Assert.ThrowsAny<Exception>(() => TestContainer.DI.One<IShape>());
            Assert.ThrowsAny<Exception>(() => TestContainer.DI.New<IFormattable>());
        }

        [Fact]
        public void RefselectorIsSharedAndPicksTheNamedClass()
        {
            var selector = TestContainer.DI.One<refselector<IShape>>();
            Assert.Same(selector, TestContainer.DI.One<refselector<IShape>>());
            selector.Selector = "Square";
            // Unary + gives an instance of the export whose class name equals Selector; an unknown
            // name throws.
            Assert.IsType<Square>(+selector);
            selector.Selector = "Circle";
            Assert.IsType<Circle>(+selector);
            selector.Selector = "Triangle";
            Assert.Throws<InvalidOperationException>(() => +selector);
        }
    }
}

using System.Threading;
using ValteMex.PelvaRen.Common;
using Xunit;

namespace ValteMex.Tests
{
    public class CommonTests
    {
        [Fact]
        public void HighResTimeGrowsBetweenTwoReads()
        {
            double first = HighResTime.GetTime();
            Thread.Sleep(20);
            Assert.True(HighResTime.GetTime() > first);
        }
    }
}
